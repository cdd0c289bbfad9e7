/*
 * Drives the sandbox's tools through Tools.Find, Runner, Runner.Check and CodeMods.List. The tests
 * cover which folder is found, the @@ lines a build prints, failures and cancellation, the file
 * check, the message when the interpreter is gone, and how the mods folder is listed. The Build
 * helper starts a Runner with a count of 2 and gathers every line under a lock. It then waits for
 * Finished, whose value is null on success or the failure text otherwise.
 */
namespace HookshotBuilder.Tests;

public class ToolsRunnerTests
{
    /// <summary>Runs the tools as MainWindow.Run does, collecting the lines until Finished.</summary>
    static (List<string> Lines, string? Failure) Build(Tools tools, List<string> args, Action<Runner, string>? onLine = null)
    {
        var lines = new List<string>();
        // TrySetResult means a second Finished call cannot throw.
        var end = new TaskCompletionSource<string?>();
        var runner = new Runner(tools, args, 2, null, null);
        runner.Line += l => { lock (lines) lines.Add(l); onLine?.Invoke(runner, l); };
        runner.Finished += f => end.TrySetResult(f);
        runner.Start();
        // The minute's limit turns a hung build into a failed assert rather than a stalled run.
        Assert.True(end.Task.Wait(TimeSpan.FromSeconds(60)));
        return (lines, end.Task.Result);
    }

    [Fact]
    public void Find_takes_the_unpacked_version_and_is_null_without_tools()
    {
        using var box = new Sandbox();
        // Before WithTools neither the state folder nor the folder beside the binary holds nx2, so
        // Find returns null.
        Assert.Null(Tools.Find());
        var tools = box.WithTools();
        Assert.EndsWith(Path.Combine("versions", "test", "tools"), tools.Root);
        // No local build profile applies here, so the interpreter is the python/python.exe under
        // the root.
        Assert.Equal(Path.Combine(tools.Root, "python", "python.exe"), tools.Python);
        Assert.Equal("0.0.0-stand-in", tools.Version);
        // A named version without nx2 does not count.
        File.WriteAllText(Path.Combine(Storage.Base, "versions", "current.txt"), "gone");
        // current.txt now names a version without nx2 and nothing else qualifies, so Find is null
        // rather than falling back to the earlier version.
        Assert.Null(Tools.Find());
    }

    [Fact]
    public void A_build_reports_its_stages_and_the_game_folder()
    {
        using var box = new Sandbox();
        var tools = box.WithTools();
        var (romfs, exefs) = box.Source();
        var outFolder = box.In("game");
        var (lines, failure) = Build(tools, new() { "--romfs", romfs, "--exefs", exefs, "--out", outFolder,
            "--language", "en-US", "--code-mods", "off", "--work", box.In("work") });
        Assert.Null(failure);
        // Each stage is announced by an @@stage line in this order; shaders runs because
        // --no-prepare-shaders was not given.
        Assert.Equal(new[] { "read", "lift", "compile", "finish", "shaders" },
                     lines.Where(l => l.StartsWith("@@stage ")).Select(l => l[8..]));
        Assert.Contains("@@plan 2 2", lines);
        Assert.Contains("2 compilers at once", lines);
        Assert.Equal("@@done " + outFolder, lines.Last());
        Assert.True(File.Exists(Path.Combine(outFolder, "bin", Finder.GameExeNames[0])));
        // The version= line is copied from the tools' own hookshot_version.txt.
        Assert.Contains("version=0.0.0-stand-in", File.ReadAllLines(Path.Combine(outFolder, "hookshot_version.txt")));

        // The same files again: nothing to compile.
        (lines, failure) = Build(tools, new() { "--update", outFolder, "--no-prepare-shaders", "--work", box.In("work") });
        Assert.Null(failure);
        // --update with the same work folder finds nothing to compile, so the first @@plan number
        // drops from 2 to 0, and the flag leaves out the shaders stage.
        Assert.Contains("@@plan 0 2", lines);
        Assert.DoesNotContain("@@stage shaders", lines);
    }

    [Fact]
    public void A_failed_build_ends_with_the_tools_own_text()
    {
        using var box = new Sandbox();
        var tools = box.WithTools();
        // The failure passed to Finished is the tools' own message for the missing romfs folder.
        var (_, failure) = Build(tools, new() { "--romfs", box.In("nowhere"), "--exefs", box.In("nowhere"), "--out", box.In("game") });
        Assert.Equal($"The romfs folder {box.In("nowhere")} is missing.", failure);
    }

    [Fact]
    public void Cancel_stops_the_build_and_reports_cancelled()
    {
        using var box = new Sandbox();
        var tools = box.WithTools();
        // Cancel is called from the Line handler as soon as the compile stage starts; Finished
        // then reports cancelled, no @@done line appears and no hookshot_version.txt is written.
        var (romfs, exefs) = box.Source(romfsFiles: 30);
        var (lines, failure) = Build(tools, new() { "--romfs", romfs, "--exefs", exefs, "--out", box.In("game") },
            (runner, line) => { if (line == "@@stage compile") runner.Cancel(); });
        Assert.Equal("cancelled", failure);
        Assert.DoesNotContain(lines, l => l.StartsWith("@@done"));
        Assert.False(File.Exists(box.In("game", "hookshot_version.txt")));
    }

    [Fact]
    public async Task Check_passes_a_readable_file_and_refuses_an_empty_one()
    {
        using var box = new Sandbox();
        var tools = box.WithTools();
        File.WriteAllText(box.In("good.nup"), "game");
        File.WriteAllText(box.In("empty.nup"), "");
        // Check returns the success flag with the tools' message, and an empty file is refused
        // with its own text.
        Assert.Equal((true, "This is the version KAIROS supports."),
            await Runner.Check(tools, new[] { "--check", "--nup", box.In("good.nup"), "--work", Storage.Work }));
        Assert.Equal((false, "The file is empty."),
            await Runner.Check(tools, new[] { "--check", "--nup", box.In("empty.nup"), "--work", Storage.Work }));
    }

    [Fact]
    public async Task A_missing_interpreter_names_the_antivirus()
    {
        using var box = new Sandbox();
        // The interpreter path points at a file that does not exist; both Check and a build then
        // give a reason naming the antivirus.
        var tools = box.WithTools() with { Python = box.In("python", "python.exe") };
        var (ok, reason) = await Runner.Check(tools, new[] { "--check", "--nup", box.In("a.nup") });
        Assert.False(ok);
        Assert.Contains("antivirus", reason);
        var (_, failure) = Build(tools, new() { "--nup", box.In("a.nup"), "--out", box.In("game") });
        Assert.Contains("antivirus", failure);
    }

    [Fact]
    public async Task CodeMods_lists_the_mods_folder_as_the_build_reads_it()
    {
        using var box = new Sandbox();
        var tools = box.WithTools();
        var game = box.In("game");
        var (_, exefs) = box.Source(buildId: "AB");
        // The game's main module, built with id AB, is copied into .hookshot_exefs, so the .ips
        // named for AB is accepted and the .pchtxt marked for CD is refused.
        Directory.CreateDirectory(Path.Combine(game, ".hookshot_exefs"));
        File.Copy(Path.Combine(exefs, "main"), Path.Combine(game, ".hookshot_exefs", "main"));
        var good = Directory.CreateDirectory(Path.Combine(game, "mods", "speed", "exefs")).FullName;
        // One record of two bytes at 0x100, for this game's build.
        File.WriteAllBytes(Path.Combine(good, string.Concat(Enumerable.Repeat("AB", 16)) + ".ips"),
            [.. "PATCH"u8, 0, 1, 0, 0, 2, 0xDE, 0xAD, .. "EOF"u8]);
        File.WriteAllText(Path.Combine(good, "subsdk9"), "module");
        // A mod folder whose name starts with a dash is listed as off, and the listing comes back
        // in name order, so -other is first.
        var off = Directory.CreateDirectory(Path.Combine(game, "mods", "-other", "exefs")).FullName;
        File.WriteAllText(Path.Combine(off, "other.pchtxt"), "@nsobid-" + string.Concat(Enumerable.Repeat("CD", 16)) + "\n@enabled\n0100 BEEF\n@stop\n");

        var mods = await CodeMods.List(tools, game);
        Assert.NotNull(mods);
        Assert.Equal(new[] { "-other", "speed" }, mods.Select(m => m.Name));
        var other = mods[0];
        Assert.False(other.On);
        Assert.Equal("refused", other.Patches.Single().State);
        var speed = mods[1];
        Assert.True(speed.On);
        Assert.Equal(new CodeMods.Patch(speed.Patches[0].File, "ips", "ok", "main", 1, 2, ""), speed.Patches.Single());
        // subsdk9 is not a patch, so it is reported under Skipped instead of Patches.
        Assert.Equal("subsdk9", speed.Skipped.Single().File);
    }
}
