/*
 * What the setup page shows of this PC, read from the Windows registry: the graphics adapter with
 * the most dedicated memory, the CPU's name, its thread count and the installed memory. A part
 * that cannot be read stays unknown. Also picks the default install folder and the automatic build
 * workspace by free space, and caps the compilers when memory, not cores, is the limit.
 */
using System.IO;
using Microsoft.Win32;

namespace HookshotBuilder;

internal sealed record SetupHardware(SetupHardware.Adapter? Gpu, string? Cpu, int ProcessorCount, long Ram)
{
    /// <summary>A graphics adapter: its name, dedicated memory in bytes and PCI vendor id.</summary>
    public sealed record Adapter(string Name, long Vram, int Vendor);

    /// <summary>Memory one compiler takes at its peak.</summary>
    const long BytesPerCompiler = 2L << 30;

    /// <summary>The display adapters' device class.</summary>
    const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public static bool SupportsAvx2 => System.Runtime.Intrinsics.X86.Avx2.IsSupported;

    public static SetupHardware Detect() =>
        new(Try(ReadGpu), Try(() => Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null)?.ToString()?.Trim()),
            Environment.ProcessorCount, InstalledMemory);

    static T? Try<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception) { return null; }
    }

    static long InstalledMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    static Adapter? ReadGpu()
    {
        using var display = Registry.LocalMachine.OpenSubKey(DisplayClass);
        if (display == null) return null;
        Adapter? best = null;
        foreach (var name in display.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
        {
            using var key = display.OpenSubKey(name);
            if (key?.GetValue("DriverDesc") is not string desc) continue;
            // The 64-bit size where the driver gives one, else the 32-bit one (a number or 4 bytes).
            long vram = key.GetValue("HardwareInformation.qwMemorySize") switch
            {
                long q => q,
                byte[] { Length: 8 } b => BitConverter.ToInt64(b),
                _ => key.GetValue("HardwareInformation.MemorySize") switch
                {
                    int d => (uint)d,
                    byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b),
                    _ => 0,
                },
            };
            // MatchingDeviceId reads pci\ven_10de&dev_2684...
            var id = key.GetValue("MatchingDeviceId") as string ?? "";
            var at = id.IndexOf("ven_", StringComparison.OrdinalIgnoreCase);
            int vendor = at >= 0 && id.Length >= at + 8 ? Convert.ToInt32(id.Substring(at + 4, 4), 16) : 0;
            if (best == null || vram > best.Vram) best = new Adapter(desc, vram, vendor);
        }
        return best;
    }

    /// <summary>How many compilers fit in memory, when that is fewer than the CPU's threads.</summary>
    public static int? WorkerOverride()
    {
        var fit = (int)Math.Max(1, InstalledMemory / BytesPerCompiler);
        return fit < Environment.ProcessorCount ? fit : null;
    }

    /// <summary>A game folder on the first fixed drive with this much room, else on the roomiest.</summary>
    public static string DefaultInstall(long bytes)
    {
        var drives = FixedDrives();
        var drive = drives.FirstOrDefault(d => d.Free >= bytes).Root ?? drives.OrderByDescending(d => d.Free).FirstOrDefault().Root;
        return Path.Combine(drive ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "KAIROS");
    }

    /// <summary>The base folder when its drive has this much room, else the workspace child that
    /// Storage.MoveWork makes, on the fixed drive with the most free space.</summary>
    public static string DefaultWork(string baseFolder, long bytes)
    {
        try
        {
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(baseFolder))!).AvailableFreeSpace >= bytes) return baseFolder;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        var roomiest = FixedDrives().OrderByDescending(d => d.Free).FirstOrDefault().Root;
        return roomiest == null ? baseFolder : Path.Combine(roomiest, "KAIROS build files");
    }

    /// <summary>Fixed drives that answer, with their free bytes.</summary>
    internal static List<(string Root, long Free)> FixedDrives()
    {
        var drives = new List<(string Root, long Free)>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady) drives.Add((d.RootDirectory.FullName, d.AvailableFreeSpace));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return drives;
    }
}
