using System.IO;
using System.Net.Http;

namespace CalreZa;

/// <summary>
/// Asks the portal for the latest desktop version and downloads its setup. The setup replaces the
/// app only while it is not running, so the caller starts it and closes the app.
/// </summary>
public static class UpdateService
{
    /// <summary>The setup carries the whole runtime, so a slow line needs a long download.</summary>
    public static TimeSpan DownloadTimeout { get; } = TimeSpan.FromMinutes(30);

    /// <summary>The newer version and its setup's URL, or null when the app is up to date.</summary>
    public static async Task<(Version Version, string Url)?> Check(ApiService api, Version current)
    {
        var latest = await api.Get("/app/api/desktop/latest");
        return Version.TryParse(latest.Text("version"), out var version) && version > current && latest.Text("url") is { Length: > 0 } url ? (version, url) : null;
    }

    /// <summary>Downloads the setup whole into a temporary file and returns its path.</summary>
    public static async Task<string> Download(ApiService api, string url, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = DownloadTimeout };
        using var response = await http.GetAsync(new Uri(new Uri(api.Base + "/"), url), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var file = Path.Combine(Path.GetTempPath(), $"THE-ISLE-FENDAFEN-Setup-{Guid.NewGuid():N}.exe");
        await using (var output = File.Create(file)) await response.Content.CopyToAsync(output, ct);
        return file;
    }
}
