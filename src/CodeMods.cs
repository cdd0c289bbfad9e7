/*
 * Lists the code-patch mods of a game folder by running a Python helper in list mode and parsing
 * its JSON into Mod, Patch and Skipped records, then shows them in a modal WPF window built
 * entirely in code. List returns null on any failure so that Show can tell "could not be listed"
 * apart from "none found". Show presets its checkbox from the folder's on/off flag, and only when
 * canRebuild is true offers a rebuild behind a confirmation box; closing any other way leaves the
 * result null.
 */
using System.Diagnostics;
using System.IO;

namespace HookshotBuilder;

/// <summary>Code mods on exeFS (the game's own files, patched and recompiled). The window before a
/// build: the mods folder's mods, what was made of them, and the switch that applies them.
/// RebuildAbout and Risk are shared by this window and the options page, so neither repeats the
/// other.</summary>
internal static partial class CodeMods
{
    /// <summary>
    /// In Show this text follows the checkbox and ends the confirmation message; without canRebuild
    /// it ends the hint about the options page instead.
    /// </summary>
    public const string RebuildAbout =
        "The whole game is translated to PC code again, then only the changed parts are compiled: about 15 minutes " +
        "on a fast PC (measured: 9 minutes of translation, 6 of compiling), more on a slower one; the build " +
        "screen shows the time. Taking a code mod out later costs the same.";

    /// <summary>
    /// Shown in the warning colour on every opening of the window, whatever the list outcome.
    /// </summary>
    public const string Risk =
        "Code patches change the game's own instructions. They can crash the game, corrupt a save or stop " +
        "working after a game update: keep a copy of your saves first (Export saves). A patch made for another " +
        "game version is refused, and the build stops with the mod's name. Where a patch changes a function the " +
        "native engine replaces in part, that part falls back to the translated code (the build log says \"NOT " +
        "gated\" for it). RomFS mods need none of this.";

    /// <summary>The mods folder underneath a game folder (HOS_MODS overrides it, which is how every
    /// tool is pointed at the same folder in testing).</summary>
    public static string ModsFolder(string folder) =>
        Environment.GetEnvironmentVariable("HOS_MODS") is { Length: > 0 } o ? o
            : Path.Combine(folder, "mods");

    /// <summary>Old Hookshot recorded this so a partial run couldn't leave the exeFS half-rebuilt; no
    /// longer written, but a folder built that way is still off here rather than forcing a rebuild.</summary>
    public static bool IsOn(string folder)
    {
        // Trim lets a trailing newline through, but the match is exact and case-sensitive, so "On"
        // or "yes" reads as off.
        try { return File.ReadAllText(Path.Combine(folder, ".hookshot_code_mods")).Trim() == "on"; }
        catch (Exception) { return false; } // no flag, nothing counted: off (an open error counts as off too)
    }

    /// <summary>
    /// One entry of a mod's "patches" array. Module stays nullable as read, while the other strings
    /// become "" when null; Records and Bytes are only shown for a patch whose State is "ok".
    /// </summary>
    public sealed record Patch(string File, string Kind, string State, string? Module, int Records,
                               int Bytes, string Note);
    /// <summary>
    /// A file in the mod's exefs folder that the helper will not use; Show prints it as NOT USED
    /// with the reason.
    /// </summary>
    public sealed record Skipped(string File, string Reason);
    /// <summary>
    /// Show draws every patch of a mod with On false in the soft colour with the off text, whatever
    /// that patch's State is.
    /// </summary>
    public sealed record Mod(string Name, bool On, List<Patch> Patches, List<Skipped> Skipped);

    /// <summary>Lists the mods the same way the build will read them (exefs_mods.py --list). Null on
    /// any trouble, and the window then says so instead of showing an empty list that would read as
    /// "no mods found".</summary>
    public static async Task<List<Mod>?> List(Tools tools, string folder)
    {
        try
        {
            // Only standard output is redirected because the JSON arrives there; UTF-8 decoding
            // matches the -X utf8 flag given to the interpreter.
            var psi = new ProcessStartInfo(tools.Python) { WorkingDirectory = tools.Root, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // Extra interpreter arguments from Tools go first, ahead of the interpreter options
            // and the script path; null adds nothing.
            foreach (var a in tools.PythonArgs ?? Array.Empty<string>()) psi.ArgumentList.Add(a);
            // -I runs the interpreter isolated from user site-packages and Python environment
            // variables; the helper gets the mods folder after --list and the game's
            // .hookshot_exefs folder after --exefs.
            foreach (var a in new[] { "-X", "utf8", "-I", Path.Combine(tools.Root, "nx2", "exefs_mods.py"), "--list",
                ModsFolder(folder), "--exefs", Path.Combine(folder, ".hookshot_exefs") }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Output is read to the end before waiting for exit, since waiting first can stall
            // once the pipe buffer fills.
            var text = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            // A non-zero exit discards the output even if some JSON was printed.
            if (p.ExitCode != 0) return null;
            // The root must be an array; malformed JSON, a missing required property or a value of
            // the wrong kind throws into the catch, so one bad entry loses the whole list.
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            var mods = new List<Mod>();
            foreach (var m in doc.RootElement.EnumerateArray())
            {
                var patches = new List<Patch>();
                foreach (var pe in m.GetProperty("patches").EnumerateArray())
                    patches.Add(new Patch(pe.GetProperty("file").GetString() ?? "", pe.GetProperty("kind").GetString() ?? "",
                        pe.GetProperty("state").GetString() ?? "",
                        pe.GetProperty("module").GetString(), pe.GetProperty("records").GetInt32(),
                        pe.GetProperty("bytes").GetInt32(), pe.GetProperty("note").GetString() ?? ""));
                var skipped = new List<Skipped>();
                // "skipped" is optional and gives an empty list when absent, while "name", "on"
                // and "patches" must be present.
                if (m.TryGetProperty("skipped", out var se))
                    foreach (var sk in se.EnumerateArray())
                        skipped.Add(new Skipped(sk.GetProperty("file").GetString() ?? "", sk.GetProperty("reason").GetString() ?? ""));
                mods.Add(new Mod(m.GetProperty("name").GetString() ?? "", m.GetProperty("on").GetBoolean(), patches, skipped));
            }
            return mods;
        }
        catch (Exception) { return null; }
    }
}
