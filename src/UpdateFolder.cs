using System.IO;
using System.Net.Http;

namespace HookshotBuilder;

// Updating a game folder: the release's builder is downloaded and unpacked into the state folder's
// versions (where Tools.Find looks first), then the game is built again with --update.
static partial class Updater
{
    public static async void UpdateFolder(MainWindow w, string folder, string? tag, bool fetched)
    {
        w.BeginUpdate(folder, tag);
        try
        {
            if (!fetched && BuildProfile.Local == null && (Tools.Find()?.Version is not { } have || have != tag))
                await Fetch(w, tag);
        }
        catch (OperationCanceledException)
        {
            w.DownloadFailed("The download was cancelled.");
            return;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            w.DownloadFailed(e.Message);
            return;
        }
        if (Tools.Find() is { } tools) w.UpdateBuild(tools, folder);
        else w.DownloadFailed("The build tools are not in HeyListen's folder.");
    }

    // The release zip of the tag (or of the latest release) into versions\<tag>, named in
    // versions\current.txt.
    static async Task Fetch(MainWindow w, string? tag)
    {
        var token = w.DownloadToken;
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("HeyListenBuilder");
        var downloads = Path.Combine(Storage.Base, "downloads");
        Directory.CreateDirectory(downloads);
        var zip = Path.Combine(downloads, Asset);
        var url = (tag == null ? LatestDownloads : LatestDownloads.Replace("latest/download/", $"download/{tag}/")) + Asset;
        w.Note("Downloading " + (tag ?? "the latest version"));
        await DownloadWithRetries(w, http, url, null, zip, 0, token, w.DownloadProgress);
        w.Note("Unpacking the new build tools");
        var name = tag ?? "latest";
        var versions = Path.Combine(Storage.Base, "versions");
        await Unpack(zip, Path.Combine(versions, name));
        File.WriteAllText(Path.Combine(versions, "current.txt"), name);
    }
}
