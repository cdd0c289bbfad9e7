/*
 * The zip work behind Import / Export saves. The build tools keep a game's saves in its save
 * folder. Export zips that folder; Import unpacks a zip beside it and, once that worked, keeps the
 * current saves aside under a dated name and puts the new ones in their place.
 */
using System.IO;
using System.IO.Compression;

namespace HookshotBuilder;

internal static partial class Saves
{
    public static string Folder(string game) => Path.Combine(game, "save");

    /// <summary>Writes the game folder's saves into the zip; false, with nothing written, when there are none.</summary>
    public static bool Export(string game, string zip)
    {
        var saves = Folder(game);
        if (!Directory.Exists(saves) || !Directory.EnumerateFiles(saves, "*", SearchOption.AllDirectories).Any()) return false;
        File.Delete(zip);
        ZipFile.CreateFromDirectory(saves, zip);
        return true;
    }

    /// <summary>Replaces the game folder's saves with the zip's; false, with nothing changed, when the
    /// zip holds no saves.</summary>
    public static bool Import(string game, string zip)
    {
        using (var archive = ZipFile.OpenRead(zip))
            if (!archive.Entries.Any(e => e.Name.Length > 0)) return false;
        var saves = Folder(game);
        var part = saves + ".import";
        if (Directory.Exists(part)) Directory.Delete(part, true);
        ZipFile.ExtractToDirectory(zip, part);
        if (Directory.Exists(saves)) Directory.Move(saves, saves + DateTime.Now.ToString("'.before-import-'yyyyMMdd-HHmmss"));
        Directory.Move(part, saves);
        return true;
    }
}
