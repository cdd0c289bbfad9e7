/*
 * Describes the build machine's toolchain and output locations as a record deserialized once, on
 * first access, from kairos-build.json in the application base directory. Loading rejects any
 * null, blank or relative path with InvalidDataException, while a missing file yields null. Before
 * a build process starts, Apply checks that the compiler executables exist, creates the temp
 * directory, and rewrites the process environment so the toolchain, extra tool paths and temp
 * directory take precedence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

// The build machine's toolchain and output locations, read from the
// kairos-build.json beside the executable.
namespace HookshotBuilder;

internal sealed record BuildProfile(
    string Python, string LlvmMinGw, string Cpm,
    string OutputDirectory, string StateDirectory, string TempDirectory,
    string[] ToolPaths)
{
    // Kept LAZY rather than read at class init: App.OnStartup probes it
    // inside a try so a broken kairos-build.json becomes one calm, named
    // message instead of a late, uncaught TypeInitializationException.
    private static readonly Lazy<BuildProfile?> Profile = new(Load);
    /// <summary>
    /// The default Lazy mode caches the first outcome: a null from an absent file is kept, and an
    /// exception thrown by Load is rethrown on every later access; the ! only silences the
    /// compiler, so callers can receive null.
    /// </summary>
    public static BuildProfile Local => Profile.Value!;

    private static BuildProfile? Load()
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "kairos-build.json");
        if (!File.Exists(manifest)) return null;
        // Malformed JSON throws JsonException here; JSON properties bind to the record's
        // constructor parameters by name.
        var data = JsonSerializer.Deserialize<BuildProfile>(File.ReadAllText(manifest))!;
        // A trimmed manifest would otherwise slip through as nulls and throw
        // NullReferenceException later, outside any caller's try; name it here.
        if (data is null || data.ToolPaths is null || new[]
            { data.Python, data.LlvmMinGw, data.Cpm, data.OutputDirectory,
              data.StateDirectory, data.TempDirectory }
            .Concat(data.ToolPaths).Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            throw new InvalidDataException(
                $"Use absolute paths in {manifest}.");
        return data;
    }

    /// Names the first missing executable: Python and the LLVM MinGW
    /// compiler drivers and linker.
    public string? MissingTool()
    {
        // Checked in order: Python, clang, clang++, ld.lld; with LlvmMinGw C:\llvm and only clang
        // missing, the result is C:\llvm\bin\clang.exe, and null when all exist.
        var bin = Path.Combine(LlvmMinGw, "bin");
        return new[] { Python, Path.Combine(bin, "clang.exe"), Path.Combine(bin, "clang++.exe"),
                       Path.Combine(bin, "ld.lld.exe") }.FirstOrDefault(executable => !File.Exists(executable));
    }

    /// Puts the KAIROS tool paths in front of a build's own PATH.
    public void Apply(ProcessStartInfo process)
    {
        var bin = Path.Combine(LlvmMinGw, "bin");
        // Checked before any environment change, so a missing tool leaves the ProcessStartInfo
        // untouched.
        if (MissingTool() is { } missing)
            throw new FileNotFoundException($"KAIROS build tool is missing at {missing}.");
        Directory.CreateDirectory(TempDirectory);
        process.Environment["HOOKSHOT_MINGW"] = LlvmMinGw;
        process.Environment["RX_CPM"] = Cpm;
        process.Environment["TEMP"] = TempDirectory;
        process.Environment["TMP"] = TempDirectory;
        process.Environment.TryGetValue("PATH", out var path);
        // With bin C:\llvm\bin, ToolPaths [C:\py] and PATH C:\Windows, the result is
        // C:\llvm\bin;C:\py;C:\Windows; an absent PATH joins as empty, leaving a trailing
        // separator.
        process.Environment["PATH"] = string.Join(
            Path.PathSeparator, new[] { bin }.Concat(ToolPaths).Append(path));
        // The environment starts as a copy of this process's variables, so these are removed to
        // keep inherited values from reaching the build.
        process.Environment.Remove("HOOKSHOT_VK_PREBUILT");
        process.Environment.Remove("RX_VK_ONLY");
        process.Environment.Remove("HOOKSHOT_MSVC");
    }
}
