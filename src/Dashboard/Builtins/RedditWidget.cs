/*
 * Serves dashboard widgets from a database-cached feed and refreshes that cache. RenderAsync picks
 * a preset from the merged preset table, optionally refetches it through RefreshFeedAsync, then
 * reads the RedditFeedCaches row keyed by the feed URL and trims the stored items to the
 * configured limit. RefreshFeedAsync, also called by the warm-up service, downloads the feed,
 * parses it with ParseFeed, and saves either the items with a new expiry or only the status and
 * error. The HTTP client and Options are static and shared by every caller.
 */
using System.Text.Json;
using System.Xml.Linq;
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Dashboard.Builtins;

/// <summary>One post of a cached feed.</summary>
public record RedditItem(string Title, string Link, string? Author, DateTime? Published);

/// <summary>
/// Posts of a preset subreddit feed, read from RedditFeedCaches (filled by
/// RedditFeedWarmupService); a forced refresh fetches the feed again first.
/// </summary>
public class RedditWidget : IWidgetProvider
{
    /// <summary>The "Reddit" settings, handed over by Program.cs; null before that.</summary>
    public static RedditFeedOptions? Options { get; set; }

    /// <summary>
    /// Keys compare case-insensitively, so a config preset of "DotNet" still matches. The copy made
    /// in GetEffectivePresets keeps this comparer.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Url)> DefaultPresets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["technology"] = ("r/technology", "https://www.reddit.com/r/technology/hot/.rss"),
        ["dotnet"] = ("r/dotnet", "https://www.reddit.com/r/dotnet/hot/.rss"),
    };

    private static readonly HttpClient Http = CreateClient();

    public string Kind => "reddit";
    public string Title => "Reddit";
    public string Description => "Hot posts of a subreddit.";
    public string Tone => "orange";
    public string Icon => "fa-brands fa-reddit";
    public int DefaultW => 4;
    public int DefaultH => 4;
    public int DefaultRefreshSeconds => 900;
    public string ConfigSchema => "{\"preset\":\"technology\",\"limit\":10}";

    /// <summary>The configured presets over the built-in defaults, by key.</summary>
    public static Dictionary<string, (string Name, string Url)> GetEffectivePresets()
    {
        var all = new Dictionary<string, (string Name, string Url)>(DefaultPresets, StringComparer.OrdinalIgnoreCase);
        // A configured preset with a blank URL is skipped and does not replace a default of the
        // same key. A blank name falls back to the key itself.
        foreach (var (key, p) in Options?.Presets ?? new())
            if (!string.IsNullOrWhiteSpace(p.Url))
                all[key] = (string.IsNullOrWhiteSpace(p.Name) ? key : p.Name, p.Url);
        return all;
    }

    public async Task<Dictionary<string, object?>> RenderAsync(AppDbContext db, string? userId, bool isAdmin, string? configJson, CancellationToken ct, bool forceRefresh)
    {
        var presets = GetEffectivePresets();
        string? key = null;
        var limit = 10;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson);
            if (doc.RootElement.TryGetProperty("preset", out var p)) key = p.GetString();
            // A non-integer limit is ignored and 10 stays. A zero or negative limit makes Take
            // return no items.
            if (doc.RootElement.TryGetProperty("limit", out var l) && l.TryGetInt32(out var n)) limit = n;
        }
        catch (Exception) { }
        // Without a preset in the config, the first key of the merged table is used. With an empty
        // table or a key that is not in it, the error branch answers.
        key ??= presets.Keys.FirstOrDefault();
        if (key is null || !presets.TryGetValue(key, out var preset))
            return new() { ["error"] = $"Unknown preset '{key}'." };

        // A forced refresh saves through the same context before the read below, so the read sees
        // the new row. A failed refresh keeps the old items but exposes the new lastError.
        if (forceRefresh) await RefreshFeedAsync(db, preset.Name, preset.Url, ct);

        var row = await db.RedditFeedCaches.AsNoTracking().FirstOrDefaultAsync(r => r.FeedUrl == preset.Url, ct);
        // A missing row yields an empty list, for example when this URL has never been fetched.
        var items = row is null ? new List<RedditItem>() : JsonSerializer.Deserialize<List<RedditItem>>(row.ItemsJson) ?? new();
        return new()
        {
            ["preset"] = key,
            ["name"] = preset.Name,
            ["url"] = preset.Url,
            ["items"] = items.Take(limit).ToList(),
            ["fetchedAt"] = row?.FetchedAt,
            ["lastError"] = row?.LastError,
        };
    }

    /// <summary>
    /// Fetches one feed and stores it in its RedditFeedCaches row; on failure only the error and
    /// status are recorded. Returns whether the fetch succeeded.
    /// </summary>
    public static async Task<bool> RefreshFeedAsync(AppDbContext db, string name, string url, CancellationToken ct)
    {
        // This read is tracked, unlike the one in RenderAsync, so the field changes below are
        // written by SaveChangesAsync.
        var row = await db.RedditFeedCaches.FirstOrDefaultAsync(r => r.FeedUrl == url, ct);
        if (row is null)
        {
            // A feed never fetched gets a row that is already expired, so a failure is retried.
            row = new RedditFeedCache { FeedUrl = url, FetchedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow };
            db.RedditFeedCaches.Add(row);
        }
        row.FeedName = name;
        var ok = false;
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            // The status is recorded whether or not the response succeeded.
            row.LastHttpStatus = (int)resp.StatusCode;
            // On a failure status, ItemsJson, FetchedAt and ExpiresAt are left as they were, so
            // stale items keep being served until a fetch succeeds.
            if (!resp.IsSuccessStatusCode)
                row.LastError = $"HTTP {(int)resp.StatusCode}";
            else
            {
                var items = ParseFeed(await resp.Content.ReadAsStringAsync(ct));
                row.ItemsJson = JsonSerializer.Serialize(items);
                row.ItemCount = items.Count;
                row.FetchedAt = DateTime.UtcNow;
                // The warm-up service compares ExpiresAt with the current time. With the default
                // of 90 minutes, a fetch at 10:00 stays fresh until 11:30.
                row.ExpiresAt = row.FetchedAt.AddMinutes(Options?.CacheMinutes ?? 90);
                row.LastError = null;
                ok = true;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Messages are cut to 1000 characters. Cancellation bypasses this filter and
            // propagates without saving.
            row.LastError = ex.Message.Length > 1000 ? ex.Message[..1000] : ex.Message;
        }
        // Changes are saved on both outcomes, so a new row is stored even when its first fetch
        // fails.
        await db.SaveChangesAsync(ct);
        return ok;
    }

    /// <summary>The items of an RSS (item) or Atom (entry) document.</summary>
    public static List<RedditItem> ParseFeed(string xml)
    {
        // Malformed XML throws here, and RefreshFeedAsync records it as the row's error.
        var doc = XDocument.Parse(xml);
        // Matching on LocalName ignores XML namespaces, so RSS item and Atom entry elements are
        // both found at any depth.
        return doc.Descendants().Where(e => e.Name.LocalName is "item" or "entry").Select(e =>
        {
            string? Child(string n) => e.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value.Trim();
            var linkEl = e.Elements().FirstOrDefault(x => x.Name.LocalName == "link");
            // An Atom link carries the URL in its href attribute; an RSS link carries it as
            // element text. Without either, the link is empty.
            var link = linkEl?.Attribute("href")?.Value ?? linkEl?.Value.Trim() ?? "";
            // An Atom author uses its name child, or the author's whole text when there is none.
            // Without an author element, a creator element is tried.
            var author = e.Elements().FirstOrDefault(x => x.Name.LocalName == "author") is { } a
                ? (a.Elements().FirstOrDefault(x => x.Name.LocalName == "name")?.Value ?? a.Value).Trim()
                : Child("creator");
            var date = Child("published") ?? Child("updated") ?? Child("pubDate");
            // Dates are tried in the order published, updated, then pubDate. A missing or
            // unparsable date leaves Published null, and parsed dates are stored as UTC.
            DateTime? published = DateTimeOffset.TryParse(date, out var d) ? d.UtcDateTime : null;
            return new RedditItem(Child("title") ?? "", link, author, published);
        }).ToList();
    }

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Every request made through this shared client carries this User-Agent.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PolyStudio/1.0 (dashboard-reddit-widget)");
        return c;
    }
}
