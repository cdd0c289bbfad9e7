/*
 * Checks rules the builder keeps outside the tools. These are which tool a build profile reports
 * missing and how it rewrites a process environment, the worker-count choices, and the shader
 * step's arguments, reason and time-left text. They also cover which setup and UI language is
 * picked and which workspace files Storage.Free removes. Each test either works inside a Sandbox
 * or changes process-wide state such as the UI culture and puts it back, so the tests rely on not
 * running in parallel.
 */
using System.Diagnostics;
using System.Globalization;

namespace HookshotBuilder.Tests;

public class ExistingRulesTests
{
    [Fact]
    public void BuildProfile_names_the_first_missing_tool_and_puts_its_paths_first()
    {
        using var box = new Sandbox();
        // Only the bin folder exists at first, and the tool files are written one at a time below,
        // so MissingTool can be seen moving from the interpreter to clang++.exe and finally to
        // null.
        var bin = Directory.CreateDirectory(box.In("llvm", "bin")).FullName;
        var profile = new BuildProfile(box.In("python.exe"), box.In("llvm"), box.In("cpm"), box.In("out"),
                                       box.In("state"), box.In("temp"), new[] { box.In("extra") });
        // With nothing on disk the interpreter path is reported, ahead of any compiler in bin.
        Assert.Equal(box.In("python.exe"), profile.MissingTool());
        File.WriteAllText(box.In("python.exe"), "");
        File.WriteAllText(Path.Combine(bin, "clang.exe"), "");
        Assert.Equal(Path.Combine(bin, "clang++.exe"), profile.MissingTool());

        // Apply throws while a tool is still missing, and the PATH check after it shows the
        // environment is left untouched when that happens.
        var psi = new ProcessStartInfo("x");
        psi.Environment["PATH"] = "/usr/bin";
        Assert.Throws<FileNotFoundException>(() => profile.Apply(psi));
        Assert.Equal("/usr/bin", psi.Environment["PATH"]);

        File.WriteAllText(Path.Combine(bin, "clang++.exe"), "");
        File.WriteAllText(Path.Combine(bin, "ld.lld.exe"), "");
        // HOOKSHOT_MSVC is set beforehand so the last assert can show that Apply removes it.
        psi.Environment["HOOKSHOT_MSVC"] = "1";
        profile.Apply(psi);
        Assert.Null(profile.MissingTool());
        // PATH order is the profile's bin first, then its extra folders, then the PATH the process
        // already had, joined with the platform's separator.
        Assert.Equal(string.Join(Path.PathSeparator, bin, box.In("extra"), "/usr/bin"), psi.Environment["PATH"]);
        Assert.Equal(box.In("temp"), psi.Environment["TMP"]);
        // Apply also creates the temp folder it points TMP at.
        Assert.True(Directory.Exists(box.In("temp")));
        Assert.False(psi.Environment.ContainsKey("HOOKSHOT_MSVC"));
    }

    [Fact]
    public void BuildWorkers_offers_automatic_and_hands_a_count_to_the_tools()
    {
        // Choices(n) is Automatic followed by 1 to n; with 0 it still offers 1, so there is always
        // at least one number to pick.
        Assert.Equal(new object[] { "Automatic", 1, 2, 3 }, BuildWorkers.Choices(3));
        Assert.Equal(new object[] { "Automatic", 1 }, BuildWorkers.Choices(0));
        // Automatic maps to null, meaning no count is handed over; a count of 0 is refused here
        // with ArgumentException, but with ArgumentOutOfRangeException by Apply below.
        Assert.Null(BuildWorkers.Selected(BuildWorkers.Automatic));
        Assert.Equal(4, BuildWorkers.Selected(4));
        Assert.Throws<ArgumentException>(() => BuildWorkers.Selected(0));

        var psi = new ProcessStartInfo("x");
        // The variable is removed first so the null case is checked against an environment without
        // it, not one inherited from the runner.
        psi.Environment.Remove("HOOKSHOT_JOBS");
        BuildWorkers.Apply(psi, null);
        Assert.False(psi.Environment.ContainsKey("HOOKSHOT_JOBS"));
        BuildWorkers.Apply(psi, 3);
        Assert.Equal("3", psi.Environment["HOOKSHOT_JOBS"]);
        Assert.Throws<ArgumentOutOfRangeException>(() => BuildWorkers.Apply(psi, 0));
    }

    [Fact]
    public void ShaderStep_reads_the_reason_and_words_the_time_left()
    {
        // Args appends --no-prepare-shaders only when the flag is false and keeps the caller's
        // arguments in order.
        Assert.Equal(new List<string> { "--out", "o", "--no-prepare-shaders" }, ShaderStep.Args(new() { "--out", "o" }, false));
        Assert.Equal(new List<string> { "--out", "o" }, ShaderStep.Args(new() { "--out", "o" }, true));
        // Reason returns the text inside the outer parentheses of the tools' line, inner
        // parentheses and trailing colon and space included; a line without that form gives null.
        Assert.Equal("no Vulkan 1.3 (driver 1.2): ", ShaderStep.Reason("the shaders were not prepared now (no Vulkan 1.3 (driver 1.2): ): the game does it"));
        Assert.Null(ShaderStep.Reason("the shaders were prepared"));

        Assert.StartsWith("Preparing the shaders 1:05 · working out how long", ShaderStep.Note(65, 0.5, ""));
        // Traced: 600 s at a quarter done means a whole of 2400 s, leaving 1800 s, worded as 30
        // minutes; 3000 s at 0.25 leaves 9000 s, worded as 2 h 30 min; a fraction past 1 gives
        // less than a minute.
        Assert.Equal("Preparing the shaders 10:00 · About 30 minutes left!", ShaderStep.Note(600, 0.25, "!"));
        Assert.Equal("Preparing the shaders 50:00 · About 2 h 30 min left", ShaderStep.Note(3000, 0.25, ""));
        Assert.Equal("Preparing the shaders 10:00 · Less than a minute left", ShaderStep.Note(600, 1.5, ""));

        // With the first flag set the reason is appended after a colon, and a null reason then
        // gives null; without the flag the reason is ignored.
        Assert.Equal("Left to the game's first start: no GPU", ShaderStep.Skipped(true, "no GPU"));
        Assert.Null(ShaderStep.Skipped(true, null!));
        Assert.Equal("Left to the game's first start", ShaderStep.Skipped(false, null!));
    }

    [Fact]
    public void SetupLocale_keeps_german_translates_the_listed_copy_and_falls_back_to_english()
    {
        // fr-FR returns its translation for listed copy and the English text for copy it has no
        // entry for; de-DE keeps the German, the first choice gives English, and ar is the only
        // right-to-left locale.
        var fr = SetupLocale.Choices.Single(l => l.Tag == "fr-FR");
        Assert.Equal("Jouer", fr.Text("Spielen", "Play"));
        Assert.Equal("Not listed", fr.Text("Nicht gelistet", "Not listed"));
        Assert.Equal("Spielen", SetupLocale.Choices.Single(l => l.Tag == "de-DE").Text("Spielen", "Play"));
        Assert.Equal("Play", SetupLocale.Choices[0].Text("Spielen", "Play"));
        Assert.Equal(new[] { "ar" }, SetupLocale.Choices.Where(l => l.RightToLeft).Select(l => l.Tag));
    }

    [Theory]
    [InlineData("en-GB", "en-GB")]
    [InlineData("zh-TW", "zh-Hant")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("es-MX", "es-419")]
    [InlineData("pt-PT", "pt-BR")]
    [InlineData("de-AT", "de")]
    [InlineData("sv-SE", "en-US")]
    public void Strings_picks_the_language_of_the_windows_ui(string culture, string expected)
    {
        // The UI culture is process-wide, so it is restored in finally even when the assert fails;
        // the cases map Taiwan to zh-Hant, Mexico to es-419, Portugal to pt-BR, Austria to de and
        // unlisted Swedish to en-US.
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try { Assert.Equal(expected, Strings.Default().Code); }
        finally { CultureInfo.CurrentUICulture = before; }
    }

    [Fact]
    public void Storage_reads_the_chosen_workspace_and_frees_what_can_be_made_again()
    {
        using var box = new Sandbox();
        // A relative path in work.txt is not taken, so Work stays at Storage.Base.
        File.WriteAllText(Path.Combine(Storage.Base, "work.txt"), "relative/folder");
        Assert.Equal(Storage.Base, Storage.Work);
        // MoveWork adds a KAIROS build files folder under the chosen one and marks the workspace
        // as chosen by hand.
        Storage.MoveWork(box.In("games"));
        Assert.Equal(box.In("games", "KAIROS build files"), Storage.Work);
        Assert.True(Storage.WorkIsManual && Storage.WorkChosen);

        string Make(params string[] parts)
        {
            var path = Path.Combine(parts);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
            return path;
        }
        var objcache = Make(Storage.Work, "objcache", "a.o");
        var sa = Make(Storage.Work, "sa", "b");
        var headers = Make(Storage.Work, "system_headers.txt");
        var downloads = Make(Storage.Base, "downloads", "x.zip");
        // v2 is named in current.txt below, which is what lets Free keep it while removing v1.
        var current = Make(Storage.Base, "versions", "v2", "tools", "t");
        var old = Make(Storage.Base, "versions", "v1", "tools", "t");
        File.WriteAllText(Path.Combine(Storage.Base, "versions", "current.txt"), "v2");

        // After a build the object cache and the headers list stay.
        Assert.Equal(0, Storage.Free(afterBuild: true));
        // After a build Free keeps the object cache, the headers list and the current version, and
        // removes the sa contents, the downloads and older versions.
        Assert.True(File.Exists(objcache) && File.Exists(headers) && File.Exists(current));
        Assert.False(File.Exists(sa) || File.Exists(downloads) || File.Exists(old));

        // MoveWork(null) goes back to the default workspace, as Sandbox also does when disposed.
        Storage.MoveWork(null);
        Assert.False(Storage.WorkIsManual);
    }
}
