using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
namespace HookshotBuilder;

// Self update. The builder asks GitHub for the latest release and downloads its assets. Passing
// failures are retried, and a release download that fails is tried again through GitHub's API
// asset URL.
static partial class Updater
{
    const string Latest = "https://api.github.com/repos/Dorvonix-Entertainment/KAIROS/releases/latest";
    const string LatestDownloads = "https://github.com/Dorvonix-Entertainment/KAIROS/releases/latest/download/";
    const string Asset = "HeyListenBuilder.zip";
    const string SetupAsset = "HeyListenBuilder.exe";
    const string SetupList = "heylisten-setup.txt";

    // GitHub's release API and CDN occasionally refuse a connection or answer with a 5xx error,
    // usually for well under a second. Each delay below is the wait before one more attempt.
    static readonly TimeSpan[] RetryDelays = [
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(6),
        TimeSpan.FromSeconds(12),
        TimeSpan.FromSeconds(20),
    ];

    public static void FromCommandLine(MainWindow w)
    {
        var args = Environment.GetCommandLineArgs();
        string? update = null, tag = null;
        bool fetched = false;
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--update" && i + 1 < args.Length) update = args[++i];
            else if (args[i] == "--tag" && i + 1 < args.Length) tag = args[++i];
            else if (args[i] == "--fetched") fetched = true;
            else if (args[i] == "--ticks") w.UseSavedTicks = true;
        }
        if (update == null) return;
        UpdateFolder(w, update, tag, fetched);
    }

    // Tag of the current release, from GitHub (live builds only).
    public static async Task<string?> LatestTag()
    {
        if (BuildProfile.Local != null)
            return null;  // developer build: the checkout is the source, GitHub is never asked
        if (Tools.Find()?.Version == null) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HeyListenBuilder");
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Latest);
                request.Headers.Accept.ParseAdd("application/vnd.github+json");
                using var response = await http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                    return doc.RootElement.GetProperty("tag_name").GetString();
                }
                if ((int)response.StatusCode < 500) break; // 4xx: asking again is pointless
            }
            catch (Exception) { }
            await Task.Delay(TimeSpan.FromSeconds(2 << attempt));
        }
        // GitHub's JSON API is occasionally down while its release downloads work; the setup
        // list among the downloads names the release tag too.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var text = await http.GetStringAsync(LatestDownloads + SetupList);
                foreach (var l in text.Split('\n'))
                    if (l.StartsWith("tag ")) return l[4..].Trim();
            }
            catch (Exception) { }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        return null;
    }

    // Download the latest release's setup EXE into %LOCALAPPDATA% and start it with the given
    // arguments, then shut this instance down. Throws on any failure.
    public static async Task RunLatestSetup(MainWindow w, IEnumerable<string> args)
    {
        if (BuildProfile.Local != null || Tools.Find()?.Version == null)
            throw new InvalidOperationException("KAIROS uses the local checkout for updates.");

        var token = w.DownloadToken;
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HeyListenBuilder");
        w.Note("Asking GitHub for the latest release");
        string? url = null, apiUrl = null;
        long size = 0;
        var release = await GetWithRetries(
            w, http, Latest, token, "application/vnd.github+json", TimeSpan.FromSeconds(30));
        using (release)
        using (var doc = JsonDocument.Parse(await release.Content.ReadAsStringAsync(token)))
        {
            foreach (var a in doc.RootElement.GetProperty("assets").EnumerateArray())
                if (a.GetProperty("name").GetString() == SetupAsset)
                {
                    url = a.GetProperty("browser_download_url").GetString();
                    apiUrl = a.GetProperty("url").GetString();
                    size = a.GetProperty("size").GetInt64();
                }
        }
        if (url == null) throw new InvalidOperationException("The latest release has no HeyListenBuilder.exe.");

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HeyListenBuilder", "update");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, SetupAsset);

        w.Note("Downloading the new HeyListen Builder");
        await DownloadWithRetries(w, http, url, apiUrl, exe, size, token);

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process.Start(psi);
        Application.Current.Shutdown();
    }

    // A GET that is asked again after each delay while GitHub fails transiently. A timeout, when
    // given, bounds each single attempt; the caller's token still cancels everything.
    static async Task<HttpResponseMessage> GetWithRetries(MainWindow w, HttpClient http, string url,
        CancellationToken token, string? accept = null, TimeSpan? timeout = null)
    {
        Exception? last = null;
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (accept != null) request.Headers.Accept.ParseAdd(accept);
                using var ask = timeout == null ? null : new CancellationTokenSource(timeout.Value);
                using var both = ask == null ? null : CancellationTokenSource.CreateLinkedTokenSource(token, ask.Token);
                var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseContentRead, both?.Token ?? token);
                if (response.IsSuccessStatusCode) return response;
                var failure = HttpFailure(response);
                response.Dispose();
                if (!IsTransient(failure)) throw failure;
                last = failure;
            }
            catch (OperationCanceledException e) when (!token.IsCancellationRequested && timeout != null)
            {
                last = e;
            }
            catch (HttpRequestException e) when (IsTransient(e))
            {
                last = e;
            }
            if (attempt == RetryDelays.Length) break;
            w.Note($"GitHub did not answer{StatusDetail(last!)}. Retrying in {(int)RetryDelays[attempt].TotalSeconds} s...");
            await Task.Delay(RetryDelays[attempt], token);
        }
        throw new HttpRequestException(
            $"GitHub's release API did not respond after {RetryDelays.Length + 1} attempts: {last?.Message}",
            last, (last as HttpRequestException)?.StatusCode);
    }

    // Each attempt fetches the release download URL and, when that fails transiently, GitHub's
    // own API asset URL (apiUrl). Between attempts the delays above are waited out.
    static async Task DownloadWithRetries(MainWindow w, HttpClient http, string url, string? apiUrl,
        string path, long size, CancellationToken token, Action<double>? progress = null)
    {
        Exception? last = null;
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            try
            {
                await DownloadOnce(http, url, path, size, token, progress, false);
                return;
            }
            catch (Exception e) when (IsTransient(e))
            {
                last = e;
                if (apiUrl != null)
                    w.Note("Release download failed" + StatusDetail(e) + "; trying GitHub's API asset URL.");
            }
            if (apiUrl != null)
            {
                try
                {
                    await DownloadOnce(http, apiUrl, path, size, token, progress, true);
                    return;
                }
                catch (Exception e) when (IsTransient(e))
                {
                    last = e;
                }
            }
            if (attempt == RetryDelays.Length) break;
            w.Note($"GitHub's download servers did not answer{StatusDetail(last!)}. Retrying in {(int)RetryDelays[attempt].TotalSeconds} s...");
            await Task.Delay(RetryDelays[attempt], token);
        }
        throw new HttpRequestException(
            $"GitHub's asset download failed after {RetryDelays.Length + 1} attempts: {last?.Message}",
            last, (last as HttpRequestException)?.StatusCode);
    }

    // One streamed download into path. A connection that drops or ends short of the expected size
    // counts as a transient HTTP failure.
    static async Task DownloadOnce(HttpClient http, string url, string path, long size,
        CancellationToken token, Action<double>? progress, bool apiAsset)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (apiAsset) request.Headers.Accept.ParseAdd("application/octet-stream");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode) throw HttpFailure(response);
        long total = response.Content.Headers.ContentLength ?? size;
        await using var from = await response.Content.ReadAsStreamAsync(token);
        await using var to = File.Create(path);
        var buffer = new byte[1 << 20];
        long have = 0;
        var shown = DateTime.MinValue;
        while (true)
        {
            int n;
            try
            {
                n = await from.ReadAsync(buffer, token);
            }
            catch (IOException e)
            {
                throw new HttpRequestException("The download connection ended unexpectedly.", e);
            }
            if (n == 0) break;
            await to.WriteAsync(buffer.AsMemory(0, n), token);
            have += n;
            if (progress != null && total > 0 && DateTime.UtcNow - shown > TimeSpan.FromMilliseconds(200))
            {
                shown = DateTime.UtcNow;
                progress(Math.Min(1.0, (double)have / total));
            }
        }
        if (total > 0 && have != total)
            throw new HttpRequestException($"The download ended early ({have >> 20} of {total >> 20} MB).");
    }

    static HttpRequestException HttpFailure(HttpResponseMessage response) =>
        new($"GitHub returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).", null, response.StatusCode);

    // Transient = worth asking again: no status code at all (timeouts, resets, DNS hiccups),
    // or a server-side 5xx. A 4xx is an answer - the file is not there, or the limit was hit -
    // and repeating it a dozen times helps no one.
    static bool IsTransient(Exception e) =>
        e is HttpRequestException h && (h.StatusCode == null || (int)h.StatusCode >= 500);

    static string StatusDetail(Exception e) =>
        e is HttpRequestException { StatusCode: { } code } ? $" (HTTP {(int)code})" : "";

    // Unpack into a sibling *.part folder, then move it in place of the target. A release zip may
    // hold HookshotBuilder\ at its top; that folder then becomes the target.
    static async Task<string> Unpack(string zip, string target)
    {
        var part = target + ".part";
        if (Directory.Exists(part)) Directory.Delete(part, true);
        await Task.Run(() => ZipFile.ExtractToDirectory(zip, part));
        var src = Path.Combine(part, "HookshotBuilder");
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(Directory.Exists(src) ? src : part, target);
        if (Directory.Exists(part)) Directory.Delete(part, true);
        return target;
    }

}
