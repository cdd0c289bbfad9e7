/*
 * The `--cli` build: the same Runner as the window, with the tools' own arguments, every line the
 * tools print on standard output and the failure on standard error. Returns 0 on success.
 */
using System.IO;

namespace HookshotBuilder;

internal static class HeadlessCli
{
    static readonly string[] PathFlags = { "--nup", "--romfs", "--exefs", "--out", "--update", "--work" };

    public static int Run(string[] args)
    {
        var tools = Tools.Find();
        if (tools == null)
        {
            Console.Error.WriteLine("The build tools are not in HeyListen's folder.");
            return 1;
        }
        var list = args.ToList();
        // The tools run in their own folder, so paths are made full against the folder the command runs in.
        for (var i = 0; i < list.Count - 1; i++)
            if (PathFlags.Contains(list[i])) { i++; list[i] = Path.GetFullPath(list[i]); }
        // As MainWindow.Run: the workspace unless given, and the SDK folders for the options in use.
        if (!list.Contains("--work")) list.AddRange(new[] { "--work", Storage.Work });
        var runner = new Runner(tools, list, SetupHardware.WorkerOverride(),
                                list.Contains("--fetch-ngx-sdk") ? Storage.NgxSdk : null,
                                list.Contains("--fetch-fsr-runtime") ? Storage.FfxSdk : null);
        var end = new TaskCompletionSource<string?>();
        runner.Line += Console.Out.WriteLine;
        runner.Finished += failure => end.TrySetResult(failure);
        runner.Start();
        var failure = end.Task.Result;
        if (failure == null) return 0;
        Console.Error.WriteLine(failure);
        return 1;
    }
}
