using DbTools.Auth;

namespace DbTools.Dashboard;

/// <summary>A widget kind the server renders: its catalog entry and its data.</summary>
public interface IWidgetProvider
{
    string Kind { get; }
    string Title { get; }
    string Description { get; }
    string Tone { get; }
    string Icon { get; }
    int DefaultW { get; }
    int DefaultH { get; }
    int DefaultRefreshSeconds { get; }
    /// <summary>An example config, shown in the catalog.</summary>
    string ConfigSchema { get; }

    /// <summary>
    /// The data for one widget instance; forceRefresh asks for fresh data instead of a cached copy.
    /// </summary>
    Task<Dictionary<string, object?>> RenderAsync(AppDbContext db, string? userId, bool isAdmin, string? configJson, CancellationToken ct, bool forceRefresh);
}
