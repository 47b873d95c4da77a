/*
 * Renders the current time for one widget instance. It reads an optional timeZone from the config
 * JSON, resolves it to a TimeZoneInfo and formats the converted UTC instant as invariant-culture
 * strings.
 */
using System.Globalization;
using System.Text.Json;
using DbTools.Auth;

namespace DbTools.Dashboard.Builtins;

/// <summary>The current date and time in the configured time zone (the server's when unset).</summary>
public class DateTimeWidget : IWidgetProvider
{
    public string Kind => "datetime";
    public string Title => "Date & Time";
    public string Description => "The current date and time in a time zone.";
    public string Tone => "sky";
    public string Icon => "fa-solid fa-clock";
    public int DefaultW => 5;
    public int DefaultH => 4;
    public int DefaultRefreshSeconds => 60;
    public string ConfigSchema => "{\"timeZone\":\"Europe/Berlin\"}";

    public Task<Dictionary<string, object?>> RenderAsync(AppDbContext db, string? userId, bool isAdmin, string? configJson, CancellationToken ct, bool forceRefresh)
    {
        string? id = null;
        try
        {
            // Malformed JSON, a non-object root or a non-string timeZone throws, and the empty
            // catch below swallows it, so bad config falls back to the server's local zone instead
            // of failing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson);
            if (doc.RootElement.TryGetProperty("timeZone", out var tz)) id = tz.GetString();
        }
        catch (Exception) { }

        TimeZoneInfo zone;
        // A blank or missing id picks the server's local zone. An id the system does not know
        // throws, and that becomes an error payload instead of data.
        try { zone = string.IsNullOrWhiteSpace(id) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception)
        {
            return Task.FromResult(new Dictionary<string, object?> { ["error"] = $"Unknown time zone '{id}'." });
        }

        // Converting from UtcNow keeps the target zone's offset, so "zzz" yields, for example,
        // +05:30 for a zone at that offset.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
        return Task.FromResult(new Dictionary<string, object?>
        {
            ["timeZone"] = zone.Id,
            ["iso"] = now.ToString("o", CultureInfo.InvariantCulture),
            ["date"] = now.ToString("dddd, d MMMM yyyy", CultureInfo.InvariantCulture),
            ["time"] = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            ["utcOffset"] = now.ToString("zzz", CultureInfo.InvariantCulture),
        });
    }
}
