using System.Text.Json;
using System.Text.Json.Nodes;

namespace DbTools.Dashboard;

/// <summary>
/// Keeps the "source" of a JS widget whose config is longer than the ConfigJson column holds
/// (16000 characters) in a file under the data folder, widget-scripts/{owner id}/{widget id}.js,
/// and puts it back into the config when the widget is read.
/// </summary>
public static class WidgetScriptStorage
{
    private const int MaxStoredConfigLength = 16000;

    private static string ScriptPath(string? userId, Guid widgetId) =>
        Path.Combine(PolyStudio.AppData.Root, "widget-scripts", userId ?? "", widgetId + ".js");

    /// <summary>
    /// The config to store: a long config loses its source to the script file; a config that fits
    /// is stored whole and replaces any script file kept before.
    /// </summary>
    public static async Task<string?> ProcessAndSaveScriptAsync(string? userId, Guid widgetId, string? configJson, CancellationToken ct)
    {
        if (configJson is null || configJson.Length <= MaxStoredConfigLength)
        {
            DeleteScript(userId, widgetId);
            return configJson;
        }
        JsonObject? config;
        try { config = JsonNode.Parse(configJson) as JsonObject; }
        catch (JsonException) { return configJson; }
        if (config?["source"] is not JsonValue v || !v.TryGetValue<string>(out var source)) return configJson;

        var path = ScriptPath(userId, widgetId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, source, ct);
        config.Remove("source");
        return config.ToJsonString();
    }

    /// <summary>The config with the source from the owner's script file; unchanged when there is none.</summary>
    public static string? AttachScriptToConfig(string? ownerUserId, Guid widgetId, string? configJson)
    {
        var path = ScriptPath(ownerUserId, widgetId);
        if (!File.Exists(path)) return configJson;
        try
        {
            var config = JsonNode.Parse(string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson) as JsonObject ?? new JsonObject();
            config["source"] = File.ReadAllText(path);
            return config.ToJsonString();
        }
        catch (Exception) { return configJson; }
    }

    public static void DeleteScript(string? userId, Guid widgetId)
    {
        var path = ScriptPath(userId, widgetId);
        if (File.Exists(path)) File.Delete(path);
    }
}
