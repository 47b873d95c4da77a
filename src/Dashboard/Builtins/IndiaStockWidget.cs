/*
 * Fetches quotes for the symbols listed in a widget's config from an HTTP quote service and passes
 * them through unchanged. BaseUrl reads the configured service root on every call, so
 * Configuration may be set after the type is first touched. SearchSymbolsAsync uses the same root
 * and shared client to look up symbols. RenderAsync parses exchange and symbols, skips the network
 * when no symbol remains, and reports a service failure as an error entry rather than throwing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DbTools.Auth;

namespace DbTools.Dashboard.Builtins;

/// <summary>A symbol found by the quote service's search.</summary>
public record StockSymbol(string Symbol, string Name, string Exchange);

/// <summary>One quote from the quote service.</summary>
public record StockQuote(string Symbol, string? Name, string? Exchange, decimal Price, decimal Change, decimal ChangePercent);

/// <summary>
/// Quotes of NSE/BSE symbols from the quote service at the setting Stocks:BaseUrl, which answers
/// GET {base}/search?q=&amp;exchange= with StockSymbol[] and GET {base}/quotes?symbols=A,B&amp;exchange=
/// with StockQuote[].
/// </summary>
public class IndiaStockWidget : IWidgetProvider
{
    /// <summary>The program's configuration, set when the builtins are registered.</summary>
    public static IConfiguration? Configuration { get; set; }

    /// <summary>
    /// One client is shared by all instances and calls. When its 15-second timeout fires, the
    /// exception is caught in RenderAsync as an ordinary failure, because the caller's token is not
    /// cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string Kind => "india-stock";
    public string Title => "Indian Stocks";
    public string Description => "Quotes of NSE/BSE symbols.";
    public string Tone => "emerald";
    public string Icon => "fa-solid fa-chart-line";
    public int DefaultW => 4;
    public int DefaultH => 3;
    public int DefaultRefreshSeconds => 300;
    public string ConfigSchema => "{\"exchange\":\"NSE\",\"symbols\":[\"RELIANCE\",\"TCS\"]}";

    private static string BaseUrl()
    {
        var url = Configuration?["Stocks:BaseUrl"];
        // Inside RenderAsync this exception becomes an error entry. In SearchSymbolsAsync it
        // reaches the caller.
        if (string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("The setting Stocks:BaseUrl is not set.");
        // Trailing slashes are trimmed so that appending "/search" or "/quotes" does not produce a
        // double slash.
        return url.TrimEnd('/');
    }

    public static async Task<List<StockSymbol>> SearchSymbolsAsync(string q, string exchange, CancellationToken ct)
    {
        var url = $"{BaseUrl()}/search?q={Uri.EscapeDataString(q)}&exchange={Uri.EscapeDataString(exchange)}";
        return await Http.GetFromJsonAsync<List<StockSymbol>>(url, ct) ?? new();
    }

    public async Task<Dictionary<string, object?>> RenderAsync(AppDbContext db, string? userId, bool isAdmin, string? configJson, CancellationToken ct, bool forceRefresh)
    {
        var exchange = "NSE";
        var symbols = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson);
            if (doc.RootElement.TryGetProperty("exchange", out var ex)) exchange = ex.GetString() ?? exchange;
            // Blank symbols are dropped. A non-string array element throws inside GetString, so
            // symbols stays empty and the widget shows no quotes.
            if (doc.RootElement.TryGetProperty("symbols", out var s) && s.ValueKind == JsonValueKind.Array)
                symbols = s.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        }
        catch (Exception) { }
        if (symbols.Count == 0) return new() { ["exchange"] = exchange, ["quotes"] = new List<StockQuote>() };

        try
        {
            // The symbols are joined before escaping, so the commas are sent as %2C. For example,
            // [RELIANCE, TCS] becomes symbols=RELIANCE%2CTCS.
            var url = $"{BaseUrl()}/quotes?symbols={Uri.EscapeDataString(string.Join(',', symbols))}&exchange={Uri.EscapeDataString(exchange)}";
            var quotes = await Http.GetFromJsonAsync<List<StockQuote>>(url, ct) ?? new();
            return new() { ["exchange"] = exchange, ["quotes"] = quotes };
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            // The filter on this catch lets a cancelled request propagate. Other failures, such as
            // a missing BaseUrl or a bad response, become an error entry.
            return new() { ["exchange"] = exchange, ["error"] = e.Message };
        }
    }
}
