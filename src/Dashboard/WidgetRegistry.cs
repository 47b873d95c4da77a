using DbTools.Dashboard.Builtins;

namespace DbTools.Dashboard;

/// <summary>The server-rendered widget kinds, registered once at startup.</summary>
public static class WidgetRegistry
{
    private static readonly Dictionary<string, IWidgetProvider> Providers = new(StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<IWidgetProvider> All => Providers.Values;

    /// <summary>The provider of a kind, or null when the kind is not registered.</summary>
    public static IWidgetProvider? Get(string kind) => Providers.GetValueOrDefault(kind ?? "");

    /// <summary>
    /// Registers the builtins. The scope of <paramref name="services"/> ends right after the call,
    /// so providers take only singletons from it.
    /// </summary>
    public static void RegisterBuiltins(IServiceProvider services)
    {
        IndiaStockWidget.Configuration = services.GetRequiredService<IConfiguration>();
        foreach (var p in new IWidgetProvider[] { new DateTimeWidget(), new RedditWidget(), new IndiaStockWidget() })
            Providers[p.Kind] = p;
    }
}
