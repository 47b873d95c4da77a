/*
 * Reads web search settings from configuration, saves edits to the AppSettings table, and queries
 * a JSON search server with them. SearchAsync and TestConnectionAsync both go through FetchAsync,
 * which builds the request and maps each result with Str. SearchAsync reads the saved settings
 * through GetConfigAsync, while TestConnectionAsync takes settings directly, so unsaved values can
 * be tried. SaveConfigAsync writes all five rows in one save and then asks the configuration root
 * to reload.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;

namespace DbTools.AI;

/// <summary>Web search settings, kept as the AppSettings keys Search:*.</summary>
public record SearchEngineConfig(bool Enabled, string? BaseUrl, string? ApiKey, int MaxResults = 5, int TimeoutSeconds = 10);

/// <summary>One search hit.</summary>
public record WebSearchResult(string Title, string Url, string Snippet);

/// <summary>
/// Queries a JSON search server: GET {BaseUrl}/search?q=...&amp;format=json answering
/// {"results":[{"title","url","content"}]}. SearchAsync never throws: with search off or the server
/// unreachable it returns an empty list.
/// </summary>
public class WebSearchService
{
    private readonly IConfiguration _cfg;
    /// <summary>
    /// Only SaveConfigAsync uses the database; every read of the settings goes through _cfg.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _httpFactory;

    public WebSearchService(IConfiguration cfg, AppDbContext db, IHttpClientFactory httpFactory)
    {
        _cfg = cfg;
        _db = db;
        _httpFactory = httpFactory;
    }

    /// <summary>The current settings, with defaults for missing keys.</summary>
    public Task<SearchEngineConfig> GetConfigAsync(CancellationToken ct) => Task.FromResult(new SearchEngineConfig(
        _cfg.GetValue("Search:Enabled", false),
        _cfg["Search:BaseUrl"] ?? "",
        _cfg["Search:ApiKey"] ?? "",
        _cfg.GetValue("Search:MaxResults", 5),
        _cfg.GetValue("Search:TimeoutSeconds", 10)));

    /// <summary>Upserts the Search:* settings, then reloads the configuration.</summary>
    public async Task SaveConfigAsync(SearchEngineConfig cfg, string userId, CancellationToken ct)
    {
        // Every setting is stored as a string: Enabled becomes "true" or "false", and a null
        // BaseUrl or ApiKey becomes "" after trimming.
        var updates = new Dictionary<string, string>
        {
            ["Search:Enabled"] = cfg.Enabled ? "true" : "false",
            ["Search:BaseUrl"] = (cfg.BaseUrl ?? "").Trim(),
            ["Search:ApiKey"] = (cfg.ApiKey ?? "").Trim(),
            ["Search:MaxResults"] = cfg.MaxResults.ToString(),
            ["Search:TimeoutSeconds"] = cfg.TimeoutSeconds.ToString(),
        };
        var keys = updates.Keys.ToList();
        // Existing rows are keyed by Key, so each update below can find its row, and new keys can
        // be told apart from existing ones.
        var existing = await _db.AppSettings.Where(s => keys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, ct);
        var now = DateTime.UtcNow;
        foreach (var (key, value) in updates)
        {
            // Existing rows are updated in place and missing keys are inserted, all with one
            // shared timestamp.
            if (existing.TryGetValue(key, out var row)) { row.Value = value; row.UpdatedAt = now; }
            else _db.AppSettings.Add(new AppSetting { Key = key, Value = value, UpdatedAt = now });
        }
        await _db.SaveChangesAsync(ct);
        // The reload happens only when the injected configuration is a root; otherwise nothing is
        // reloaded.
        if (_cfg is IConfigurationRoot root) root.Reload();
    }

    /// <summary>Searches with the saved settings; an empty list when search is off or fails.</summary>
    public async Task<List<WebSearchResult>> SearchAsync(string query, int maxResults, CancellationToken ct)
    {
        // Every exception, including cancellation, ends in an empty list here.
        try
        {
            var cfg = await GetConfigAsync(ct);
            // When search is off or the URL is blank, no request is sent.
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.BaseUrl)) return new List<WebSearchResult>();
            // The cap is the smaller of the two limits, so maxResults 10 with a configured 5 keeps
            // 5, and a zero or negative limit keeps none.
            return (await FetchAsync(cfg, query, ct)).Take(Math.Min(maxResults, cfg.MaxResults)).ToList();
        }
        catch
        {
            return new List<WebSearchResult>();
        }
    }

    /// <summary>Runs one query against the given settings, whether enabled or not.</summary>
    public async Task<(bool ok, string message, int latencyMs)> TestConnectionAsync(SearchEngineConfig cfg, CancellationToken ct)
    {
        // A blank URL fails at once with a latency of 0 and sends nothing.
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl)) return (false, "Search Base URL is required.", 0);
        var started = Stopwatch.GetTimestamp();
        try
        {
            var results = await FetchAsync(cfg, "test", ct);
            var latencyMs = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return (true, $"Search server answered with {results.Count} result(s) in {latencyMs} ms.", latencyMs);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // A failure while ct is cancelled propagates; any other failure reports its message
            // and the time spent, which can include the full timeout.
            return (false, $"Search failed: {ex.Message}", (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Throws on network, HTTP or JSON errors; its callers decide how to handle them.
    /// </summary>
    private async Task<List<WebSearchResult>> FetchAsync(SearchEngineConfig cfg, string query, CancellationToken ct)
    {
        using var client = _httpFactory.CreateClient();
        // A TimeoutSeconds of 0 or less still gives a 1-second timeout.
        client.Timeout = TimeSpan.FromSeconds(Math.Max(1, cfg.TimeoutSeconds));
        var url = cfg.BaseUrl!.Trim().TrimEnd('/') + "/search?q=" + Uri.EscapeDataString(query) + "&format=json";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The Bearer header is sent only when a key is set.
        if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cfg.ApiKey.Trim());
        using var resp = await client.SendAsync(req, ct);
        // A non-success status throws here before the body is read.
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // A body without "results" makes GetProperty throw, and a non-array value makes
        // EnumerateArray throw; each item's "content" becomes the Snippet.
        return doc.RootElement.GetProperty("results").EnumerateArray()
            .Select(r => new WebSearchResult(Str(r, "title"), Str(r, "url"), Str(r, "content")))
            .ToList();
    }

    /// <summary>
    /// A missing field or a non-string value gives "" rather than failing the whole result.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
