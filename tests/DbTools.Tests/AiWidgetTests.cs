/*
 * Exercises the AI widget endpoints end to end: generating a widget from a prompt, modifying it,
 * repairing broken source and listing a user's widgets. Each call goes through the shared fixture
 * in the "AI" collection, and the exact-match assertions rely on the fixture's model giving the
 * same answer to the same prompt. The modify and fix checks start from the source that generate
 * returns, so they depend on generate working first. The listing test builds its data directly: a
 * board and widget through the API, and a Hub asset row and file written by hand.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DbTools.Hub;

namespace DbTools.Tests;

/// <summary>AI widgets through the Ollama stand-in.</summary>
[Collection("AI")]
public class AiWidgetTests(AiFixture fx)
{
    /// <summary>
    /// Its first five words, title-cased, become the expected title "Show A Welcome Note For".
    /// </summary>
    private const string Prompt = "Show a welcome note for the sales team";

    [Fact]
    public async Task Generate_ReturnsTheWidgetWithItsConfigAsAString()
    {
        // The templateKind "card" does not change the result: the widget still comes back as kind
        // "js" and sized 4 by 3.
        var w = await fx.PostOk("/api/ai/widget/generate", new { prompt = Prompt, templateKind = "card" });
        Assert.Equal(("Show A Welcome Note For", "js", 4, 3), (w.GetProperty("title").GetString(), w.GetProperty("kind").GetString(), w.GetProperty("w").GetInt32(), w.GetProperty("h").GetInt32()));
        Assert.StartsWith("PolyWidget.on('init', function (e) {", w.GetProperty("source").GetString());
        // The config is returned as a JSON string rather than an object, and here it holds only
        // the title.
        Assert.Equal("{\"title\":\"Show A Welcome Note For\"}", w.GetProperty("configJson").GetString());
        // A second generate route is checked too: a clock prompt must produce source that calls
        // toLocaleTimeString.
        Assert.Contains("toLocaleTimeString", (await fx.PostOk("/api/ai/generate-widget", new { prompt = "a clock for the office" })).GetProperty("source").GetString());
    }

    [Fact]
    public async Task Modify_ChangesTitleAndColour_FixWidget_RepairsTheUndefinedName()
    {
        var w = await fx.PostOk("/api/ai/widget/generate", new { prompt = Prompt });
        var source = w.GetProperty("source").GetString()!;
        // Modify takes the current source and config, so the expected result below is derived from
        // the generated source.
        var m = await fx.PostOk("/api/ai/widget/modify", new { prompt = "set the title to \"Team news\" and the background to #eef", currentSource = source, currentConfig = w.GetProperty("configJson").GetString() });
        Assert.Equal("Team news", m.GetProperty("title").GetString());
        Assert.Equal("{\"title\":\"Team news\"}", m.GetProperty("configJson").GetString());
        // The quoted old title is swapped for the new one in place, and the colour change is
        // appended as one extra line after a newline.
        Assert.Equal(source.Replace("\"Show A Welcome Note For\"", "\"Team news\"") + "\ndocument.body.style.background = \"#eef\"", m.GetProperty("source").GetString());

        // Misspelling the object name makes the source throw the ReferenceError quoted in the fix
        // request.
        var broken = source.Replace("PolyWidget.setHeight", "PolyWidgte.setHeight");
        var fixedSource = await fx.PostOk("/api/ai/fix-widget", new { source = broken, error = "Uncaught ReferenceError: PolyWidgte is not defined", consoleLog = "" });
        // Without guidance the fix must give back exactly the generated source.
        Assert.Equal(source, fixedSource.GetProperty("source").GetString());
        // Mend: the error text reaches the model along with the guidance.
        fixedSource = await fx.PostOk("/api/ai/fix-widget", new { source = broken, error = "Uncaught ReferenceError: PolyWidgte is not defined", consoleLog = "", guidance = "background to #eef" });
        // With guidance the repaired source also gets the guided change, appended as in the modify
        // case.
        Assert.Equal(source + "\ndocument.body.style.background = \"#eef\"", fixedSource.GetProperty("source").GetString());
    }

    /// <summary>No route makes Hub JS assets: the test stores one.</summary>
    [Fact]
    public async Task UserWidgets_ListsTheCallersBoardsWidgetsAndHubJsAssets_NotOthers()
    {
        // The fixture's own user lists its boards first, so that user has a board that wendy's
        // listing must leave out.
        await fx.C.GetAsync("/api/dashboard/boards");
        var uid = await fx.App.AddUserAsync("wendy", "wendy-pass1");
        using var c = await fx.App.LoginAsync("wendy", "wendy-pass1");
        // A new user's board list is expected to hold exactly one board, which the widget is then
        // added to.
        var board = Assert.Single((await AppInstance.JsonAsync(await c.GetAsync("/api/dashboard/boards"))).EnumerateArray()).GetProperty("id").GetGuid();
        const string source = "PolyWidget.on('init', function () {})";
        // The widget config is a serialized object whose "source" field the listing must give back
        // unchanged.
        var r = await c.PostAsJsonAsync($"/api/dashboard/boards/{board}/widgets", new { kind = "js", title = "Mine", configJson = JsonSerializer.Serialize(new { source }) });
        Assert.True(r.IsSuccessStatusCode);
        // The asset file lives in the app's data directory, and the row below points at it by full
        // path.
        var file = Path.Combine(fx.App.DataDir, "clock.json");
        await File.WriteAllTextAsync(file, "{\"source\":\"x\"}");
        await using (var db = fx.App.Db())
        {
            db.UserAssets.Add(new UserAsset { UserId = uid, Kind = AssetKind.JsProject, DisplayName = "Saved clock", FileName = "clock.json", FilePath = file });
            await db.SaveChangesAsync();
        }

        var list = await AppInstance.JsonAsync(await c.GetAsync("/api/ai/widget/user-widgets"));
        // Only wendy's board appears, not the fixture user's board.
        Assert.Equal(board, Assert.Single(list.GetProperty("boards").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.All(list.GetProperty("widgets").EnumerateArray(), w => Assert.Equal(board, w.GetProperty("boardId").GetGuid()));
        var mine = list.GetProperty("widgets").EnumerateArray().Single(w => w.GetProperty("title").GetString() == "Mine");
        // Widget config comes back as a string, so it is parsed to reach the source.
        Assert.Equal(source, JsonDocument.Parse(mine.GetProperty("config").GetString()!).RootElement.GetProperty("source").GetString());
        var hub = Assert.Single(list.GetProperty("hubWidgets").EnumerateArray());
        // The Hub entry takes its title from DisplayName, uses the fixed board name "Studio Hub",
        // and carries the asset file's text as its config.
        Assert.Equal(("Saved clock", "Studio Hub", "{\"source\":\"x\"}"), (hub.GetProperty("title").GetString(), hub.GetProperty("boardName").GetString(), hub.GetProperty("config").GetString()));
    }
}
