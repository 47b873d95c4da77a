namespace DbTools.Dashboard;

/// <summary>One entry in the widget catalog.</summary>
public record WidgetCatalogResponse(string Kind, int Type, string Title, string Description, string Tone, string Icon,
    int DefaultW, int DefaultH, int DefaultRefreshSeconds, string ConfigSchema,
    bool IsPublished, Guid? PublishedWidgetId = null, bool IsOwnedByCaller = false);

/// <summary>Server-rendered data payload for one widget instance.</summary>
public record WidgetRenderResponse(string Kind, Dictionary<string, object?> Data, DateTime GeneratedAt);
