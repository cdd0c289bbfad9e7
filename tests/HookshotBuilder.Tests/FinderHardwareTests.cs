/*
 * Checks two searches over the user's disk. FindDumps walks the home Downloads and Documents
 * folders for .nup files, and DefaultWork picks where build files go by the room a drive has.
 */
namespace HookshotBuilder.Tests;

public class FinderHardwareTests
{
    [Fact]
    public void FindDumps_searches_the_player_folders_a_few_levels_deep_newest_first()
    {
        using var box = new Sandbox();
        string Nup(DateTime when, params string[] parts)
        {
            var path = box.In(new[] { "home" }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "nup");
            File.SetLastWriteTime(path, when);
            return path;
        }
        var top = Nup(new DateTime(2024, 1, 1), "Downloads", "top.nup");
        var deep = Nup(new DateTime(2025, 1, 1), "Documents", "a", "b", "deep.nup");
        // Four folders down is past the search depth, while two (a and b) is within it, so only
        // this file is absent from the result.
        Nup(new DateTime(2025, 1, 1), "Downloads", "1", "2", "3", "4", "too-deep.nup");
        var locked = Directory.CreateDirectory(box.In("home", "Downloads", "locked"));
        File.WriteAllText(Path.Combine(locked.FullName, "hidden.txt"), "");
        // An unreadable folder makes FindDumps skip what it can't enter rather than fail; the mode
        // is restored in finally so the Sandbox can delete it.
        locked.UnixFileMode = UnixFileMode.None;
        try
        {
            var found = Finder.FindDumps().Where(d => d.Path.StartsWith(box.Dir)).ToList();
            // Newest first puts the 2025 file before the 2024 one; Where is the top user folder,
            // and Size is the byte count of the three-character text.
            Assert.Equal(new[] { deep, top }, found.Select(d => d.Path));
            Assert.Equal(new[] { "Documents", "Downloads" }, found.Select(d => d.Where));
            Assert.Equal(3, found[1].Size);
        }
        finally { locked.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; }
    }

    [Fact]
    public void DefaultWork_keeps_the_base_with_room_else_takes_the_roomiest_drive()
    {
        using var box = new Sandbox();
        // A need of 1 byte fits on the sandbox's drive, so the base is kept; long.MaxValue fits
        // nowhere there, so a fully qualified path ending in KAIROS build files is returned
        // instead.
        Assert.Equal(box.Dir, SetupHardware.DefaultWork(box.Dir, 1));
        var elsewhere = SetupHardware.DefaultWork(box.Dir, long.MaxValue);
        Assert.Equal("KAIROS build files", Path.GetFileName(elsewhere));
        Assert.True(Path.IsPathFullyQualified(elsewhere));
    }
}
