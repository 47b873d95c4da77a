/*
 * Finds out whether a newer build has been published by reading a JSON manifest over HTTP and
 * comparing its version string with the running assembly's version. CheckAsync gets the local
 * version, fetches the manifest, and uses IsNewer to decide whether the remote version is ahead.
 * IsNewer relies on ParseComponents to turn each version string into numeric parts.
 */
using System.Reflection;
using System.Net.Http;
using System.Text.Json;

namespace DbTools.Updates;

/// <summary>
/// Fetches the update manifest from the update server and compares the
/// published version against the running build.
/// </summary>
public sealed class UpdateCheckService
{
    public const string ManifestUrl = "https://updates.example/downloads/config.json";
    public const string DownloadsUrl = "https://updates.example/downloads";

    private readonly IHttpClientFactory _httpFactory;
    private readonly IConfiguration _cfg;

    public UpdateCheckService(IHttpClientFactory httpFactory, IConfiguration cfg)
    {
        _httpFactory = httpFactory;
        _cfg = cfg;
    }

    public async Task<UpdateInfo> CheckAsync(CancellationToken ct)
    {
        var current = CurrentAppVersion();
        var remote = await FetchManifestVersionAsync(ct);
        // If the manifest cannot be read, LatestVersion falls back to the current version, so
        // callers still get a complete UpdateInfo that reports no update.
        if (remote is null || !IsNewer(remote.Value.version, current))
            return new UpdateInfo(false, current, remote?.version ?? current, remote?.buildDate, DownloadsUrl);

        return new UpdateInfo(true, current, remote.Value.version, remote.Value.buildDate, DownloadsUrl);
    }

    public static string CurrentAppVersion()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private async Task<(string version, string? buildDate)?> FetchManifestVersionAsync(CancellationToken ct)
    {
        try
        {
            using var http = _httpFactory.CreateClient("updatecheck");
            // A configured Updates:ManifestUrl takes precedence over the constant.
            using var response = await http.GetAsync(_cfg["Updates:ManifestUrl"] ?? ManifestUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (!doc.RootElement.TryGetProperty("version", out var v) || v.ValueKind != JsonValueKind.String)
                return null;

            var version = v.GetString();
            if (string.IsNullOrWhiteSpace(version))
                return null;

            string? buildDate = null;
            if (doc.RootElement.TryGetProperty("buildDate", out var d) && d.ValueKind == JsonValueKind.String)
                buildDate = d.GetString();

            return (version.Trim(), buildDate);
        }
        catch
        {
            // Any exception, including cancellation, ends up here and is reported as "no manifest"
            // rather than thrown.
            return null;
        }
    }

    /// <summary>
    /// Missing components count as zero, so "1.2" and "1.2.0" compare equal and return false. For
    /// "1.10" against "1.9.5", the parts are [1,10] and [1,9,5]; index 1 differs with 10 &gt; 9, so
    /// the result is true.
    /// </summary>
    public static bool IsNewer(string latest, string current)
    {
        var a = ParseComponents(latest);
        var b = ParseComponents(current);
        var len = Math.Max(a.Length, b.Length);
        for (var i = 0; i < len; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x > y;
        }
        return false;
    }

    private static int[] ParseComponents(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return Array.Empty<int>();

        var parts = version.Trim().Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parsed = new List<int>(parts.Length);
        foreach (var part in parts)
        {
            // Only leading digits count, so "2-beta" gives 2. A part with no leading digit is
            // dropped, which shifts the later parts down one position.
            var digits = new string(part.TakeWhile(char.IsDigit).ToArray());
            if (digits.Length > 0 && int.TryParse(digits, out var n))
                parsed.Add(n);
        }
        return parsed.ToArray();
    }

    public record UpdateInfo(
        bool UpdateAvailable,
        string CurrentVersion,
        string LatestVersion,
        string? BuildDate,
        string DownloadUrl);
}
