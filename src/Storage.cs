/*
 * Locates the builder's state folder and build workspace, measures their disk use and deletes
 * files that can be downloaded or rebuilt. Work reads the manual choice from work.txt, which
 * MoveWork writes or deletes, on every access. Otherwise it falls back to an automatic choice that
 * stays cached until MoveWork(null) clears it. Freeable lists the deletable paths, sparing the
 * current and the running version folders. Measure and Free add these up with Size, which counts
 * each multi-link file once by its volume and file index.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace HookshotBuilder;

/// <summary>
/// Where the builder keeps and measures its files: the state folder, the build workspace and what
/// "Free space" may remove. The measure counts file data, not clusters, and NTFS hardlinks once.
/// </summary>
internal static class Storage
{
    /// <summary>The allowance for build files, passed to the automatic workspace choice.</summary>
    public const long BuildFilesBytes = 4L << 30;

    public static string Base => BuildProfile.Local?.StateDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeyListenBuilder");

    /// <summary>Set HOOKSHOT_KEEP_BUILD_FILES to anything but "0" to keep the build files.</summary>
    public static bool KeepBuildFiles
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("HOOKSHOT_KEEP_BUILD_FILES");
            // Unset, empty or "0" keep the default of removing build files; "1", "yes" or even
            // "false" keep them.
            return v is { Length: > 0 } && v != "0";
        }
    }

    /// <summary>The build workspace, absolute. The record lives in the state folder; a broken one simply
    /// falls back to the automatic choice.</summary>
    public static string Work
    {
        get
        {
            try
            {
                var line = File.ReadAllText(Path.Combine(Base, "work.txt")).Trim();
                // A record that is too short or not fully qualified, such as "C:" or a relative
                // path, falls through to the automatic choice, as does a missing or unreadable
                // record caught below.
                if (line.Length > 2 && Path.IsPathFullyQualified(line)) return line;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return AutomaticWork;
        }
    }

    /// <summary>Whether the workspace is somewhere other than the state folder itself.</summary>
    public static bool WorkChosen => !Same(Work, Base);
    public static bool WorkIsManual => File.Exists(Path.Combine(Base, "work.txt"));

    private static string automaticWork;
    /// <summary>
    /// Detection runs on the first read and the result is kept for the process; MoveWork(null)
    /// resets it so the next read detects again.
    /// </summary>
    private static string AutomaticWork => automaticWork ??= SetupHardware.DefaultWork(Base, BuildFilesBytes);

    public static string NgxSdk => Path.Combine(Base, "ngx-sdk");

    public static string FfxSdk => Path.Combine(Base, "ffx-sdk");

    /// <summary>Makes <paramref name="picked"/> the workspace, or with null hands the drive choice back
    /// to the automatic detection. A child named "KAIROS build files" is always added so an existing
    /// folder is never filled directly and the bookkeeping has a folder of its own.</summary>
    public static void MoveWork(string picked)
    {
        // Creating the state folder first lets the write below succeed on a first run, and
        // File.Delete does not throw when the record itself is absent.
        Directory.CreateDirectory(Base);
        var record = Path.Combine(Base, "work.txt");
        if (picked == null)
        {
            File.Delete(record);
            automaticWork = null;
            return;
        }
        var child = Path.Combine(picked, "KAIROS build files");
        Directory.CreateDirectory(child);
        // The record holds the child, not the picked folder, so picking D:\Games makes Work return
        // the child folder inside D:\Games.
        File.WriteAllText(record, child);
    }

    /// <summary>The workspace's build outputs, by name.</summary>
    private static IEnumerable<string> WorkParts(string work) =>
        new[] { "objcache", "sa", "exefs", "probe", "image",
                "system_headers.txt", "hot_funcs.txt", "hot_order.txt",
                "hookshot_pieces.prof", "hookshot.res" }.Select(n => Path.Combine(work, n));

    private static bool Kept(string versionDir)
    {
        // The current build.
        try
        {
            var current = File.ReadAllText(Path.Combine(Base, "versions", "current.txt")).Trim();
            if (current == Path.GetFileName(versionDir)) return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The running build.
        string running = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\') + "\\";
        // The trailing backslash on both sides stops a folder such as versions\1 matching a
        // program running from versions\10; the comparison ignores case.
        return running.StartsWith(Path.GetFullPath(versionDir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Paths whose removal only avoids a future download or rebuild. After a build the object
    /// cache stays.</summary>
    private static IEnumerable<string> Freeable(bool afterBuild = false)
    {
        // After a build, objcache is left out so the compiled objects survive for the next build.
        foreach (var p in afterBuild ? new[] { "sa", "exefs", "probe" } : new[] { "objcache", "sa", "exefs", "probe" })
            yield return Path.Combine(Work, p);
        foreach (var n in new[] { "downloads", "update" }) yield return Path.Combine(Base, n);

        var versions = Path.Combine(Base, "versions");
        if (Directory.Exists(versions)) foreach (var dir in Directory.EnumerateDirectories(versions))
            if (!Kept(dir)) yield return dir;
    }

    /// <summary>The state folder's own size, and how much of it "Free space" can remove. Walks the tree,
    /// so call it off the UI thread. A workspace outside the state folder is added to the total, and the
    /// total is never less than the removable amount.</summary>
    public static (long Total, long Removable) Measure()
    {
        // Shared across every Freeable path, so a file hardlinked into two of them adds once; it
        // is cleared before the total so the same files count again there.
        var seen = new HashSet<(uint Volume, ulong Index)>();  // NTFS hardlinks count once
        long removable = 0;
        foreach (var p in Freeable()) removable += Size(p, seen);
        seen.Clear();
        // The workspace is added only when it differs from Base, so the default layout is not
        // counted twice; Max keeps Total from falling below Removable.
        return (Math.Max(Size(Base, seen) + (WorkChosen ? Size(Work, seen) : 0), removable), removable);
    }

    /// <summary>Deletes the build files that can be redownloaded or rebuilt and returns how much
    /// removable data is left. Outside a build the workspace's system_headers.txt goes too.</summary>
    public static long Free(bool afterBuild = false)
    {
        foreach (var p in Freeable(afterBuild)) Delete(p);
        if (!afterBuild) Delete(Path.Combine(Work, "system_headers.txt"));
        // Outside a build the result is a full remeasure; after a build only the shorter
        // after-build list, without objcache, is summed.
        if (!afterBuild) return Measure().Removable;
        var seen = new HashSet<(uint Volume, ulong Index)>();
        long left = 0;
        foreach (var p in Freeable(true)) left += Size(p, seen);
        return left;
    }

    /// <summary>Binary units: MB below 1 GiB, otherwise GB with one decimal.</summary>
    public static string Gb(long bytes) => bytes < 1L << 30 ? $"{bytes >> 20} MB" : $"{bytes / 1073741824.0:0.0} GB";

    private static bool Same(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static void Delete(string path)
    {
        try
        {
            // A locked file stops the delete partway and the error is swallowed, so some content
            // may remain, and the next measure still counts it.
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Data bytes of files that exist, <paramref name="seen"/> makes NTFS hardlinks count once
    /// and zero-length files are skipped to spare the per-file handle query. Files that cannot be read
    /// are left out.</summary>
    private static long Size(string dir, HashSet<(uint Volume, ulong Index)> seen)
    {
        if (!Directory.Exists(dir)) return 0;
        long total = 0;
        IEnumerable<FileInfo> files;
        try { files = new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        foreach (var f in files)
        {
            try
            {
                if (f.Length == 0) continue;
                // Identity is null for single-link files, which always count; only files with two
                // or more links go into seen. Zero-length files are skipped first to save opening
                // a handle.
                if (Identity(f.FullName) is { } id && !seen.Add(id)) continue;
                total += f.Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return total;
    }

    /// <summary>(volume serial, 64-bit NTFS file index) of a file with more than one link, null otherwise.</summary>
    private static (uint Volume, ulong Index)? Identity(string path)
    {
        // The share flags let the handle open while other processes write to or delete the file; a
        // failure to open throws, and Size skips that file.
        using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!GetFileInformationByHandle(h, out var info) || info.Links < 2) return null;
        // IndexHigh 1 and IndexLow 5 give 4294967301.
        return (info.Volume, (ulong)info.IndexHigh << 32 | info.IndexLow);
    }

    // Win32 GetFileInformationByHandle, fields left to right from the SDK.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInfoByHandle
    {
        /// <summary>
        /// Pack = 4 places each long on a 4-byte boundary, giving offsets 0, 4, 12, 20 and 28 for
        /// Attributes through Volume and 40 for Links, in 52 bytes. Default packing would move the
        /// longs to 8-byte boundaries and misread every later field.
        /// </summary>
        public uint Attributes; public long Created, Accessed, Written; public uint Volume;
        public uint SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, out FileInfoByHandle info);
}
