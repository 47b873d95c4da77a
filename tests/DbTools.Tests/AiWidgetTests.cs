using System.Net.Http.Json;

namespace DbTools.Tests;

/// <summary>Widgets written by the model (/api/ai/widget, generate-widget, fix-widget), through the Ollama stand-in.</summary>
[Collection("AI")]
public class AiWidgetTests(AiFixture fx)
{
    private const string Prompt = "Show a welcome note for the sales team";

    [Fact]
    public async Task Generate_ReturnsTheWidgetWithItsConfigAsAString()
    {
        var w = await fx.PostOk("/api/ai/widget/generate", new { prompt = Prompt, templateKind = "card" });
        Assert.Equal(("Show A Welcome Note For", "js", 4, 3), (w.GetProperty("title").GetString(), w.GetProperty("kind").GetString(), w.GetProperty("w").GetInt32(), w.GetProperty("h").GetInt32()));
        Assert.StartsWith("PolyWidget.on('init', function (e) {", w.GetProperty("source").GetString());
        Assert.Contains(Prompt, w.GetProperty("source").GetString());
        Assert.Equal("{\"title\":\"Show A Welcome Note For\"}", w.GetProperty("configJson").GetString());
        Assert.Contains("toLocaleTimeString", (await fx.PostOk("/api/ai/generate-widget", new { prompt = "a clock for the office" })).GetProperty("source").GetString());
    }

    [Fact]
    public async Task Modify_ChangesTitleAndColour_FixWidget_RepairsTheUndefinedName()
    {
        var w = await fx.PostOk("/api/ai/widget/generate", new { prompt = Prompt });
        var source = w.GetProperty("source").GetString()!;
        var m = await fx.PostOk("/api/ai/widget/modify", new { prompt = "set the title to \"Team news\" and the background to #eef", currentSource = source, currentConfig = w.GetProperty("configJson").GetString() });
        Assert.Equal("Team news", m.GetProperty("title").GetString());
        Assert.Equal("{\"title\":\"Team news\"}", m.GetProperty("configJson").GetString());
        Assert.Equal(source.Replace("\"Show A Welcome Note For\"", "\"Team news\"") + "\ndocument.body.style.background = \"#eef\"", m.GetProperty("source").GetString());

        var broken = source.Replace("PolyWidget.setHeight", "PolyWidgte.setHeight");
        var fixedSource = await fx.PostOk("/api/ai/fix-widget", new { source = broken, error = "Uncaught ReferenceError: PolyWidgte is not defined", consoleLog = "" });
        Assert.Equal(source, fixedSource.GetProperty("source").GetString());
    }
}
