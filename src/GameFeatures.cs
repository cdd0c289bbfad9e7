/*
 * What an installed game was built with. The build tools record DLSS as a dlss=on line in the game
 * folder's hookshot_version.txt; FSR 4 is in a game that holds AMD's license file, with AMD's
 * runtime files beside it. Changes lists the options that differ from the ticks.
 */
using System.IO;

namespace HookshotBuilder;

internal static class GameFeatures
{
    const string FsrLicense = "LICENSE-AMD-FSR-SDK.md";

    /// <summary>AMD's frame generation file, the one the FetchFsr mode downloads.</summary>
    const string FsrFrameGen = "amd_fidelityfx_framegeneration_dx12.dll";

    public static bool HasDlss(string folder)
    {
        try { return File.ReadAllLines(Path.Combine(folder, "hookshot_version.txt")).Any(l => l.Trim() == "dlss=on"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    static bool HasFsr(string folder) => File.Exists(Path.Combine(folder, FsrLicense));

    public static bool FsrFrameGenMissing(string folder) =>
        HasFsr(folder) && !File.Exists(Path.Combine(folder, FsrFrameGen));

    public static List<string> Changes(string folder, bool dlss, bool fsr)
    {
        var changes = new List<string>();
        if (dlss != HasDlss(folder)) changes.Add(dlss ? "DLSS on" : "DLSS off");
        if (fsr != HasFsr(folder)) changes.Add(fsr ? "FSR 4 on" : "FSR 4 off");
        return changes;
    }
}
