/*
 * Forces the build profile to load at launch and, if that throws an I/O, data, access or JSON
 * error, prints its message to standard error when the first argument is exactly "--cli", or shows
 * a dialog otherwise, then exits with code 2. Without an error, it either runs the headless CLI on
 * the remaining arguments and exits with its result, or continues normal window startup.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;

namespace HookshotBuilder;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Load once at launch (both GUI and CLI), so a broken build profile
        // becomes a named error at startup instead of a late crash.
        try { _ = BuildProfile.Local; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            if (e.Args.Length > 0 && e.Args[0] == "--cli")
                Console.Error.WriteLine(ex.Message);  // CLI stays calm for 2>&1
            else
                MessageBox.Show(ex.Message, "KAIROS build profile", MessageBoxButton.OK, MessageBoxImage.Error);
            // Returning here skips base.OnStartup, so the Startup event is not raised after
            // shutdown begins.
            Shutdown(2);
            return;
        }

        // The headless CLI (`--cli ...`) runs the same build pipeline without a window.
        if (e.Args.Length > 0 && e.Args[0] == "--cli")
        {
            // A windowed program has no console of its own: write to the one it was started from.
            AttachConsole(-1);
            Environment.Exit(HeadlessCli.Run(e.Args[1..]));
        }
        else
            base.OnStartup(e);
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);
}

/// <summary>Minimal build-configuration reader.</summary>
internal sealed class BuilderSettings
{
    public string? Out { get; set; }
    public string? Nup { get; set; }
    public string? Romfs { get; set; }
    public string? Exefs { get; set; }
    public bool Dlss { get; set; }
    public bool CodeMods { get; set; }
    public bool Fsr { get; set; }
    public bool PrepareLater { get; set; }

    /// <summary>
    /// Any failure, such as a missing file or malformed JSON, becomes null, and JSON that is
    /// literally null also yields null.
    /// </summary>
    public static BuilderSettings? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<BuilderSettings>(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// True unless settings load and PrepareLater is true; a missing file gives null, and null !=
    /// true, so it still returns true.
    /// </summary>
    public static bool PrepareNow(string path) => Load(path)?.PrepareLater != true;
}
