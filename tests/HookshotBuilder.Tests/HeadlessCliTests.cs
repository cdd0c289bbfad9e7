/*
 * Runs HeadlessCli.Run in-process with standard output and standard error captured. The tests
 * cover a full build into a game folder, a missing source file and a missing tools folder, each
 * judged by the exit code and the captured text.
 */
namespace HookshotBuilder.Tests;

public class HeadlessCliTests
{
    static (int Code, string Out, string Error) Cli(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        // The original writers are restored in finally, so a failing run does not leave the
        // console redirected for later tests.
        Console.SetOut(TextWriter.Synchronized(stdout));
        Console.SetError(stderr);
        try { return (HeadlessCli.Run(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    [Fact]
    public void Builds_a_game_folder_from_romfs_and_exefs()
    {
        using var box = new Sandbox();
        box.WithTools();
        box.Source();
        // Relative paths are read from the folder the command runs in, not the tools' folder.
        var here = Environment.CurrentDirectory;
        // CurrentDirectory is process-wide, so it is set back in finally.
        Environment.CurrentDirectory = box.Dir;
        int code;
        string output;
        try { (code, output, _) = Cli("--romfs", "src/romfs", "--exefs", "src/exefs", "--out", "game", "--no-prepare-shaders"); }
        finally { Environment.CurrentDirectory = here; }
        Assert.Equal(0, code);
        // @@done followed by the full path shows that the relative --out was resolved against the
        // working folder.
        Assert.Contains("@@done " + box.In("game"), output);
        Assert.True(File.Exists(box.In("game", "bin", Finder.GameExeNames[0])));
        // The workspace is Storage's, as in the window.
        Assert.True(Directory.Exists(Path.Combine(Storage.Work, "objcache")));
    }

    [Fact]
    public void A_missing_source_fails_with_the_reason_on_standard_error()
    {
        using var box = new Sandbox();
        box.WithTools();
        // The tools are present here, so the run gets as far as the source check; it exits with 1
        // and writes the reason to standard error.
        var (code, _, error) = Cli("--nup", box.In("missing.nup"), "--out", box.In("game"));
        Assert.Equal(1, code);
        Assert.Contains($"The game file {box.In("missing.nup")} is missing or empty.", error);
    }

    [Fact]
    public void Without_tools_it_says_so()
    {
        using var box = new Sandbox();
        // Without WithTools the state folder has no version with nx2, so the tools message is what
        // appears on standard error.
        var (code, _, error) = Cli("--nup", box.In("a.nup"), "--out", box.In("game"));
        Assert.Equal(1, code);
        Assert.Contains("The build tools are not in HeyListen's folder.", error);
    }
}
