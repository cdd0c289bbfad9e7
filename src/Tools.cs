/*
 * Finds the build tools: the tools folder of the version the updater unpacked last (named by
 * versions/current.txt in the state folder), else the tools folder beside the program. A folder
 * counts only when it holds nx2. The interpreter is the build profile's Python for a developer
 * build, else the one that ships in the tools folder; Version is the version= line of the tools'
 * own hookshot_version.txt, null for tools without one (a source checkout).
 */
using System.IO;

namespace HookshotBuilder;

/// <summary>The build tools: Python scripts in nx2, with an interpreter and a compiler beside them.</summary>
internal sealed record Tools(string Root, string Python, string[]? PythonArgs, string? Version)
{
    /// <summary>The interpreter that ships in the tools folder.</summary>
    const string BundledPython = "python/python.exe";

    public static Tools? Find()
    {
        string? current = null;
        try { current = File.ReadAllText(Path.Combine(Storage.Base, "versions", "current.txt")).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var candidates = new List<string>();
        if (current is { Length: > 0 }) candidates.Add(Path.Combine(Storage.Base, "versions", current, "tools"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "tools"));
        var root = candidates.FirstOrDefault(c => Directory.Exists(Path.Combine(c, "nx2")));
        if (root == null) return null;
        // Neither interpreter needs arguments of its own ahead of -X utf8 -I.
        return new Tools(root, BuildProfile.Local?.Python ?? Path.Combine(root, BundledPython), null,
                         ReadVersion(Path.Combine(root, "hookshot_version.txt")));
    }

    static string? ReadVersion(string file)
    {
        try
        {
            foreach (var line in File.ReadAllLines(file))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } v ? v : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }
}
