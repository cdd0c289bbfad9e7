[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HookshotBuilder.Tests;

/// <summary>A made home and state folder for one test: HOME and XDG_DATA_HOME point into it, so
/// Storage.Base, the user's folders and Tools.Find see only what the test puts there.</summary>
sealed class Sandbox : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("hookshot-test-").FullName;
    readonly string? home = Environment.GetEnvironmentVariable("HOME"), data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public Sandbox()
    {
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        Directory.CreateDirectory(Path.Combine(Dir, "home"));
        Directory.CreateDirectory(Path.Combine(Dir, "data"));
        Storage.MoveWork(null);
    }

    public string In(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

    /// <summary>The stand-in tools as the version the updater unpacked last.</summary>
    public Tools WithTools()
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "tools", "nx2"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        var versions = Path.Combine(Storage.Base, "versions");
        Directory.CreateDirectory(Path.Combine(versions, "test"));
        Directory.CreateSymbolicLink(Path.Combine(versions, "test", "tools"), Path.Combine(stubs, "stubs", "tools"));
        File.WriteAllText(Path.Combine(versions, "current.txt"), "test");
        return Tools.Find()!;
    }

    /// <summary>A romfs and exefs pair with a main module of the given build id.</summary>
    public (string Romfs, string Exefs) Source(int romfsFiles = 1, string buildId = "AB")
    {
        var romfs = Directory.CreateDirectory(In("src", "romfs")).FullName;
        var exefs = Directory.CreateDirectory(In("src", "exefs")).FullName;
        for (var i = 0; i < romfsFiles; i++) File.WriteAllText(Path.Combine(romfs, $"file{i}.bin"), "data " + i);
        var main = new byte[0x100];
        "NSO0"u8.CopyTo(main);
        Convert.FromHexString(string.Concat(Enumerable.Repeat(buildId, 32))).CopyTo(main, 0x40);
        File.WriteAllBytes(Path.Combine(exefs, "main"), main);
        return (romfs, exefs);
    }

    public void Dispose()
    {
        Storage.MoveWork(null);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
