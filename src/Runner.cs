/*
 * Runs the build tools' build script (nx2/build.py) with the tools' interpreter and raises each
 * line it prints, from a background thread. Finished reports null when the tools exit 0,
 * "cancelled" after Cancel, else the last line the tools wrote to standard error or, without one,
 * their exit code. A tool that cannot start because a file is gone gives a text that names the
 * antivirus, which the window answers with its repair page. Check runs the same script for one
 * file and returns its verdict.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace HookshotBuilder;

/// <summary>One run of the build tools.</summary>
internal sealed class Runner(Tools tools, List<string> args, int? workers, string? ngxSdk, string? ffxSdk)
{
    public event Action<string>? Line;
    public event Action<string?>? Finished;

    Process? process;
    volatile bool cancelled;

    public void Start()
    {
        try
        {
            var psi = StartInfo(tools, args);
            BuildWorkers.Apply(psi, workers);
            BuildProfile.Local?.Apply(psi);
            // The tools download the vendors' SDKs into these folders.
            if (ngxSdk != null) psi.Environment["HOOKSHOT_NGX_SDK"] = ngxSdk;
            if (ffxSdk != null) psi.Environment["HOOKSHOT_FFX_SDK"] = ffxSdk;
            process = Process.Start(psi)!;
        }
        catch (Exception ex) when (ex is Win32Exception or FileNotFoundException or DirectoryNotFoundException)
        {
            Finished?.Invoke(Missing(ex));
            return;
        }
        _ = Task.Run(async () =>
        {
            var (code, failure, _) = await Follow(process, line => Line?.Invoke(line));
            Finished?.Invoke(cancelled ? "cancelled" : code == 0 ? null : failure);
        });
    }

    /// <summary>Ends the tools and every process they started.</summary>
    public void Cancel()
    {
        cancelled = true;
        try { process?.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // already ended
    }

    /// <summary>Asks the tools whether a source can be built: ok on exit 0, with their verdict line.</summary>
    public static async Task<(bool ok, string reason)> Check(Tools tools, string[] args)
    {
        Process p;
        try { p = Process.Start(StartInfo(tools, args))!; }
        catch (Exception ex) when (ex is Win32Exception or FileNotFoundException or DirectoryNotFoundException)
        {
            return (false, Missing(ex));
        }
        var (code, failure, last) = await Follow(p, _ => { });
        return code == 0 ? (true, last ?? "") : (false, failure);
    }

    static ProcessStartInfo StartInfo(Tools tools, IEnumerable<string> args)
    {
        var script = Path.Combine(tools.Root, "nx2", "build.py");
        if (!File.Exists(script)) throw new FileNotFoundException("The build script is missing.", script);
        if (!File.Exists(tools.Python)) throw new FileNotFoundException("The interpreter is missing.", tools.Python);
        var psi = new ProcessStartInfo(tools.Python)
        {
            WorkingDirectory = tools.Root, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in tools.PythonArgs ?? Array.Empty<string>()) psi.ArgumentList.Add(a);
        foreach (var a in new[] { "-X", "utf8", "-I", script }.Concat(args)) psi.ArgumentList.Add(a);
        return psi;
    }

    static string Missing(Exception ex) =>
        $"A file of the build tools could not be started ({(ex as FileNotFoundException)?.FileName ?? ex.Message}). "
        + "An antivirus may have removed it.";

    /// <summary>Reads both streams to their end, then waits for the exit. Returns the exit code, the
    /// failure text and the last line printed.</summary>
    static async Task<(int code, string failure, string? last)> Follow(Process p, Action<string> line)
    {
        string? lastError = null, last = null;
        async Task Read(StreamReader reader, bool error)
        {
            while (await reader.ReadLineAsync() is { } l)
            {
                if (l.Trim().Length > 0)
                {
                    last = l;
                    if (error) lastError = l.Trim();
                }
                line(l);
            }
        }
        using (p)
        {
            await Task.WhenAll(Read(p.StandardOutput, false), Read(p.StandardError, true));
            await p.WaitForExitAsync();
            return (p.ExitCode, lastError ?? $"The build tools stopped with exit code {p.ExitCode}.", last);
        }
    }
}
