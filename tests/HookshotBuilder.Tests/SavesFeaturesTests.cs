/*
 * Checks moving saves between game folders through a zip, and reading a game folder's features.
 * DLSS comes from the dlss= line of hookshot_version.txt, and FSR from whether the AMD license
 * file is present. Saves.Export and Import return false when there is nothing to write or read,
 * and then leave the folders as they were.
 */
using System.IO.Compression;

namespace HookshotBuilder.Tests;

public class SavesFeaturesTests
{
    [Fact]
    public void Saves_go_from_one_game_folder_to_another_and_the_old_ones_are_kept()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.In("a", "save", "slot1"));
        File.WriteAllText(box.In("a", "save", "slot1", "file.sav"), "mine");
        Directory.CreateDirectory(box.In("b", "save"));
        File.WriteAllText(box.In("b", "save", "old.sav"), "before");

        // Import replaces b's save folder as a whole: old.sav is gone from the new save and
        // survives only in a renamed save.before-import-* copy.
        Assert.True(Saves.Export(box.In("a"), box.In("saves.zip")));
        Assert.True(Saves.Import(box.In("b"), box.In("saves.zip")));
        Assert.Equal("mine", File.ReadAllText(box.In("b", "save", "slot1", "file.sav")));
        Assert.False(File.Exists(box.In("b", "save", "old.sav")));
        var kept = Directory.GetDirectories(box.In("b"), "save.before-import-*").Single();
        Assert.Equal("before", File.ReadAllText(Path.Combine(kept, "old.sav")));
    }

    [Fact]
    public void Nothing_to_export_writes_nothing_and_an_empty_zip_is_refused()
    {
        using var box = new Sandbox();
        Directory.CreateDirectory(box.In("a", "save", "empty"));
        // A save folder holding only empty folders counts as nothing to export, so no zip is
        // created.
        Assert.False(Saves.Export(box.In("a"), box.In("saves.zip")));
        Assert.False(File.Exists(box.In("saves.zip")));

        // A zip with only a folder entry has no files, so Import refuses it and a's save folder
        // stays in place.
        using (var zip = ZipFile.Open(box.In("nothing.zip"), ZipArchiveMode.Create)) zip.CreateEntry("folder/");
        Assert.False(Saves.Import(box.In("a"), box.In("nothing.zip")));
        Assert.True(Directory.Exists(box.In("a", "save", "empty")));
    }

    [Theory]
    // The game's features, the ticks, and what differs.
    [InlineData(false, false, false, false, "")]
    [InlineData(false, false, true, true, "DLSS on|FSR 4 on")]
    [InlineData(true, true, false, false, "DLSS off|FSR 4 off")]
    [InlineData(true, true, true, true, "")]
    public void Changes_lists_the_ticks_that_differ_from_the_game(bool hasDlss, bool hasFsr, bool dlss, bool fsr, string expected)
    {
        // Changes lists, DLSS before FSR, each tick that differs from what the game has, worded
        // with the ticked value as on or off; matching settings give an empty list.
        using var box = new Sandbox();
        var game = Directory.CreateDirectory(box.In("game")).FullName;
        // DLSS is read from the dlss= line, FSR only from whether the license file exists.
        File.WriteAllText(Path.Combine(game, "hookshot_version.txt"), $"version=1\ndlss={(hasDlss ? "on" : "off")}\n");
        if (hasFsr) File.WriteAllText(Path.Combine(game, "LICENSE-AMD-FSR-SDK.md"), "");
        Assert.Equal(expected, string.Join("|", GameFeatures.Changes(game, dlss, fsr)));
        Assert.Equal(hasDlss, GameFeatures.HasDlss(game));
    }

    [Fact]
    public void FsrFrameGenMissing_only_for_fsr_games_without_the_file()
    {
        using var box = new Sandbox();
        var game = Directory.CreateDirectory(box.In("game")).FullName;
        // Without the license file the game has no FSR, so nothing is missing; with it, the frame
        // generation dll must also be present.
        Assert.False(GameFeatures.FsrFrameGenMissing(game));
        File.WriteAllText(Path.Combine(game, "LICENSE-AMD-FSR-SDK.md"), "");
        Assert.True(GameFeatures.FsrFrameGenMissing(game));
        File.WriteAllText(Path.Combine(game, "amd_fidelityfx_framegeneration_dx12.dll"), "");
        Assert.False(GameFeatures.FsrFrameGenMissing(game));
    }
}
