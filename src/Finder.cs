/*
 * Finds the player's .nup files where downloads are kept (Downloads, Desktop, Documents, the user
 * folder and the top of each fixed drive, a few folder levels deep), and makes the desktop and
 * Start menu shortcuts that start this builder's launcher for a game folder, through the shell's
 * own shortcut object.
 */
using System.IO;

namespace HookshotBuilder;

/// <summary>A game file found or picked: its path, where it was found, its size and its date.</summary>
internal sealed record Dump(string Path, string Where, long Size, DateTime Modified);

internal static class Finder
{
    /// <summary>The game's program, by its current name first.</summary>
    public static readonly string[] GameExeNames = { "KAIROS.exe", "Hookshot.exe" };

    public static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "KAIROS.lnk");
    public static string StartLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "KAIROS.lnk");

    /// <summary>Null after the last Shortcuts call worked, else why it did not.</summary>
    public static string? ShortcutError { get; private set; }

    public static List<Dump> FindDumps()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var places = new List<(string Folder, string Where)>
        {
            (Path.Combine(home, "Downloads"), "Downloads"),
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop"),
            (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents"),
            (home, "User folder"),
        };
        places.AddRange(SetupHardware.FixedDrives().Select(d => (d.Root, d.Root)));
        var options = new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true };
        var found = new Dictionary<string, Dump>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, where) in places)
        {
            if (folder.Length == 0 || !Directory.Exists(folder)) continue;
            try
            {
                foreach (var f in new DirectoryInfo(folder).EnumerateFiles("*.nup", options))
                    if (!found.ContainsKey(f.FullName)) found[f.FullName] = new Dump(f.FullName, where, f.Length, f.LastWriteTime);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return found.Values.OrderByDescending(d => d.Modified).ToList();
    }

    /// <summary>Makes or removes the two shortcuts as the flags say.</summary>
    public static void Shortcuts(string folder, bool desktop, bool start)
    {
        ShortcutError = null;
        foreach (var (link, wanted) in new[] { (DesktopLink, desktop), (StartLink, start) })
        {
            try
            {
                if (wanted) Make(link, folder);
                else if (File.Exists(link)) File.Delete(link);
            }
            catch (Exception ex)
            {
                ShortcutError = ex.Message;
            }
        }
    }

    /// <summary>Points the shortcuts that exist at the folder again, and makes no new one.</summary>
    public static void RefreshShortcuts(string folder) =>
        Shortcuts(folder, File.Exists(DesktopLink), File.Exists(StartLink));

    /// <summary>A shortcut that starts this builder with --launch "folder", in its folder, with its icon.</summary>
    static void Make(string link, string folder)
    {
        var program = Environment.ProcessPath!;
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows' shortcut maker is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(link);
        shortcut.TargetPath = program;
        // A trailing backslash would escape the closing quote.
        shortcut.Arguments = "--launch \"" + folder.TrimEnd('\\') + "\"";
        shortcut.WorkingDirectory = Path.GetDirectoryName(program);
        shortcut.IconLocation = program + ",0";
        shortcut.Description = "KAIROS";
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        shortcut.Save();
    }
}
