/*
 * Drives the dashboard HTTP API of a running app through signed-in clients. It covers boards,
 * widgets, the catalog and publishing, rendering, the SQL and script widgets, export and import,
 * the proxy and the embed allowlist. The static helpers at the top are also used by the classes
 * further down, which run on their own fixtures: one where a second board or an import answers
 * 402, and one whose Reddit presets and quote service point at the Stubs server. Tests share their
 * fixture's app and database, so several assertions filter by name or delete what they created.
 * Every helper built on Ok fails the test at once on any non-200 answer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DbTools.Tests;

public class DashboardTests(AppFixture fx) : IClassFixture<AppFixture>
{
    internal const string D = "/api/dashboard";

    /// <summary>The body of a call that must answer 200.</summary>
    internal static async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        var r = await call;
        var body = await AppInstance.JsonAsync(r);
        Assert.True(r.StatusCode == HttpStatusCode.OK, $"{(int)r.StatusCode} {body}");
        return body;
    }

    /// <summary>A new board; the board list is read first, as the page does, so the starter board exists.</summary>
    internal static async Task<Guid> NewBoardAsync(HttpClient c, string name)
    {
        await Ok(c.GetAsync(D + "/boards"));
        return (await Ok(c.PostAsJsonAsync(D + "/boards", new { name }))).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Null configJson and publishedWidgetId are sent as JSON nulls; the id in the answer is the
    /// new widget's.
    /// </summary>
    internal static async Task<Guid> AddWidgetAsync(HttpClient c, Guid board, string kind, string? configJson = null, Guid? publishedWidgetId = null) =>
        (await Ok(c.PostAsJsonAsync($"{D}/boards/{board}/widgets", new { kind, configJson, publishedWidgetId }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Reads the whole board and picks the widget by id. Single fails the test if that id is
    /// missing or appears twice.
    /// </summary>
    internal static async Task<JsonElement> WidgetAsync(HttpClient c, Guid board, Guid widget) =>
        (await Ok(c.GetAsync($"{D}/boards/{board}"))).GetProperty("widgets").EnumerateArray().Single(w => w.GetProperty("id").GetGuid() == widget);

    /// <summary>
    /// ?force=true is added only when asked, and the widget's content is taken from data in the
    /// answer.
    /// </summary>
    internal static async Task<JsonElement> RenderAsync(HttpClient c, Guid widget, bool force = false) =>
        (await Ok(c.GetAsync($"{D}/widgets/{widget}/render{(force ? "?force=true" : "")}"))).GetProperty("data");

    /// <summary>The starter and Revenue boards in list order, the default one marked with *.</summary>
    /// <summary>A new signed-in user with role "user", asking for 403 answers as the pages do.</summary>
    private async Task<HttpClient> NewUserAsync(string name)
    {
        await fx.App.AddUserAsync(name, name + "-pw");
        var c = await fx.App.LoginAsync(name, name + "-pw");
        c.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        return c;
    }

    /// <summary>
    /// Keeps only the two board names this file creates, so boards that other tests add to the
    /// shared app do not change the string; * marks the board with isDefault true. For example,
    /// with the starter board as default and Revenue listed first, the result is Revenue,My
    /// Dashboard*.
    /// </summary>
    private static string Names(JsonElement boards) => string.Join(",", boards.EnumerateArray().Where(b => b.GetProperty("name").GetString() is "My Dashboard" or "Revenue")
        .Select(b => b.GetProperty("name").GetString() + (b.GetProperty("isDefault").GetBoolean() ? "*" : "")));

    [Fact]
    public async Task Boards_StarterBoardWithClock_CreateRenameDefaultReorderDelete()
    {
        using var c = await fx.App.LoginAsync();
        // The starter board is found by name and must hold exactly one widget, a clock whose
        // render gives the time as hh:mm:ss.
        var starter = (await Ok(c.GetAsync(D + "/boards"))).EnumerateArray().First(b => b.GetProperty("name").GetString() == "My Dashboard").GetProperty("id").GetGuid();
        var clock = (await Ok(c.GetAsync($"{D}/boards/{starter}"))).GetProperty("widgets").EnumerateArray().Single();
        Assert.Equal("datetime", clock.GetProperty("kind").GetString());
        Assert.Matches(@"^\d\d:\d\d:\d\d$", (await RenderAsync(c, clock.GetProperty("id").GetGuid())).GetProperty("time").GetString());

        // Sales is created as the default with a padded name and then renamed, so the name check
        // below does not depend on trimming.
        var sales = (await Ok(c.PostAsJsonAsync(D + "/boards", new { name = " Sales ", isDefault = true }))).GetProperty("id").GetGuid();
        await Ok(c.PutAsJsonAsync($"{D}/boards/{sales}", new { name = "Revenue" }));
        // Creating Sales as default took the mark from My Dashboard, so only one board carries it
        // at a time.
        Assert.Equal("My Dashboard,Revenue*", Names(await Ok(c.GetAsync(D + "/boards"))));
        await Ok(c.PutAsJsonAsync($"{D}/boards/{starter}", new { isDefault = true }));
        // The new order puts sales before starter, so the list reads Revenue first while the
        // default mark stays with My Dashboard.
        await Ok(c.PostAsJsonAsync(D + "/boards/reorder", new { order = new[] { sales, starter } }));
        Assert.Equal("Revenue,My Dashboard*", Names(await Ok(c.GetAsync(D + "/boards"))));

        await Ok(c.DeleteAsync($"{D}/boards/{sales}"));
        // After deletion, both reading and deleting the board answer 404. A name of one space then
        // counts as missing and gets 400 with a fixed message.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"{D}/boards/{sales}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"{D}/boards/{sales}")).StatusCode);
        var blank = await c.PostAsJsonAsync(D + "/boards", new { name = " " });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal("Name is required.", (await AppInstance.JsonAsync(blank)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Board_ExportThenImport_GivesANewBoardWithTheSameWidgets()
    {
        using var c = await fx.App.LoginAsync();
        var board = await NewBoardAsync(c, "Exported");
        await AddWidgetAsync(c, board, "datetime", "{\"timeZone\":\"Asia/Tokyo\"}");
        await AddWidgetAsync(c, board, "html-embed", "{\"mode\":\"html\",\"content\":\"<b>hi</b>\"}");
        var export = await Ok(c.GetAsync($"{D}/boards/{board}/export"));
        // schemaVersion is read with GetString, so a JSON number there would fail the test.
        Assert.Equal("1", export.GetProperty("schemaVersion").GetString());

        // The export answer is posted back unchanged as the import body, which must give a new
        // board holding both widgets.
        var imported = await Ok(c.PostAsJsonAsync(D + "/import", export));
        Assert.Equal(2, imported.GetProperty("widgetCount").GetInt32());
        var copy = await Ok(c.GetAsync($"{D}/boards/{imported.GetProperty("id").GetGuid()}"));
        Assert.Equal("Exported", copy.GetProperty("name").GetString());
        // Widgets come back in the order they were added, and each config text is kept character
        // for character.
        Assert.Equal(["datetime:{\"timeZone\":\"Asia/Tokyo\"}", "html-embed:{\"mode\":\"html\",\"content\":\"<b>hi</b>\"}"],
            copy.GetProperty("widgets").EnumerateArray().Select(w => w.GetProperty("kind").GetString() + ":" + w.GetProperty("configJson").GetString()));
        // An import with an empty name is refused even when the widget list is empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync(D + "/import", new { name = "", widgets = Array.Empty<object>() })).StatusCode);
    }

    [Fact]
    public async Task Widgets_FromCatalog_UpdateLayoutDuplicatePublishResetDelete()
    {
        using var c = await fx.App.LoginAsync();
        var catalog = await Ok(c.GetAsync(D + "/catalog"));
        // Entries with a null publishedWidgetId are the built-in kinds; published widgets, which
        // carry their source id, are left out here. The pairs are compared in order.
        var kinds = catalog.EnumerateArray().Where(x => x.TryGetProperty("publishedWidgetId", out var p) && p.ValueKind == JsonValueKind.Null)
            .Select(x => x.GetProperty("kind").GetString() + ":" + x.GetProperty("type").GetInt32());
        Assert.Equal(["datetime:0", "reddit:0", "india-stock:0", "sql:1", "html-embed:1", "url-embed:1", "js:1"], kinds);

        var board = await NewBoardAsync(c, "Widgets");
        var id = await AddWidgetAsync(c, board, "datetime");
        var w = await WidgetAsync(c, board, id);
        // A new datetime widget gets these defaults: the title Date & Time, 5 wide, 4 high, and a
        // refresh every 60 seconds.
        Assert.Equal(("Date & Time", 5, 4, 60), (w.GetProperty("title").GetString(), w.GetProperty("w").GetInt32(), w.GetProperty("h").GetInt32(), w.GetProperty("refreshSeconds").GetInt32()));

        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{id}", new { title = "Tokyo", configJson = "{\"timeZone\":\"Asia/Tokyo\"}" }));
        // Title and config change through one call, and position and size through another.
        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{id}/layout", new { col = 3, row = 2, w = 6, h = 2 }));
        w = await WidgetAsync(c, board, id);
        Assert.Equal(("Tokyo", 3, 2, 6, 2), (w.GetProperty("title").GetString(), w.GetProperty("col").GetInt32(), w.GetProperty("row").GetInt32(), w.GetProperty("w").GetInt32(), w.GetProperty("h").GetInt32()));

        var dup = (await Ok(c.PostAsync($"{D}/boards/{board}/widgets/{id}/duplicate", null))).GetProperty("id").GetGuid();
        var copy = await WidgetAsync(c, board, dup);
        // The copy gets " (copy)" after the title, row 3 against the original's row 2, and the
        // same config text.
        Assert.Equal(("Tokyo (copy)", 3, "{\"timeZone\":\"Asia/Tokyo\"}"), (copy.GetProperty("title").GetString(), copy.GetProperty("row").GetInt32(), copy.GetProperty("configJson").GetString()));

        // A widget made from a published one takes its config; reset undoes later edits.
        using var viewer = await NewUserAsync("viewer");
        // The viewer does not own widget id, so publishing it answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PutAsJsonAsync($"{D}/widgets/{id}/publish", new { isPublished = true })).StatusCode);
        // Returns true only when the viewer's catalog lists id as published and as not owned by
        // the viewer.
        bool InCatalog(JsonElement cat) => cat.EnumerateArray().Any(x => x.GetProperty("publishedWidgetId").ToString() == id.ToString() && x.GetProperty("isPublished").GetBoolean() && !x.GetProperty("isOwnedByCaller").GetBoolean());
        Assert.False(InCatalog(await Ok(viewer.GetAsync(D + "/catalog"))));
        await Ok(c.PutAsJsonAsync($"{D}/widgets/{id}/publish", new { isPublished = true }));
        Assert.True(InCatalog(await Ok(viewer.GetAsync(D + "/catalog"))));
        var viewerBoard = await NewBoardAsync(viewer, "From the catalog");
        // A widget added with publishedWidgetId takes the published widget's title and config, not
        // the kind's defaults.
        var taken = await WidgetAsync(viewer, viewerBoard, await AddWidgetAsync(viewer, viewerBoard, "datetime", publishedWidgetId: id));
        Assert.Equal(("Tokyo", "{\"timeZone\":\"Asia/Tokyo\"}"), (taken.GetProperty("title").GetString(), taken.GetProperty("configJson").GetString()));
        var linked = await AddWidgetAsync(c, board, "datetime", publishedWidgetId: id);
        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{linked}", new { title = "Mine", configJson = "{}" }));
        // Reset drops the edits on a linked widget and takes the published title and config again.
        // dup was not made from a published widget, so its reset answers 404.
        await Ok(c.PostAsync($"{D}/boards/{board}/widgets/{linked}/reset", null));
        var reset = await WidgetAsync(c, board, linked);
        Assert.Equal(("Tokyo", "{\"timeZone\":\"Asia/Tokyo\"}"), (reset.GetProperty("title").GetString(), reset.GetProperty("configJson").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsync($"{D}/boards/{board}/widgets/{dup}/reset", null)).StatusCode);

        await Ok(c.DeleteAsync($"{D}/boards/{board}/widgets/{dup}"));
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"{D}/boards/{board}/widgets/{dup}")).StatusCode);
        // After the copy is deleted, id and linked remain, hence 2; deleting the copy a second
        // time gives 404.
        Assert.Equal(2, (await Ok(c.GetAsync($"{D}/boards/{board}"))).GetProperty("widgets").GetArrayLength());
    }

    [Fact]
    public async Task Render_DateTimeInTheConfiguredZone_AnUnknownZoneAndAMissingQuoteServiceAreNamed()
    {
        using var c = await fx.App.LoginAsync();
        var board = await NewBoardAsync(c, "Clocks");
        // Asia/Kolkata is UTC+5:30 with no daylight saving, so the offset is the same whatever the
        // date.
        var kolkata = await RenderAsync(c, await AddWidgetAsync(c, board, "datetime", "{\"timeZone\":\"Asia/Kolkata\"}"));
        Assert.Equal("+05:30", kolkata.GetProperty("utcOffset").GetString());
        // Errors arrive as an error text inside a 200 render answer, since RenderAsync goes
        // through Ok.
        var nowhere = await RenderAsync(c, await AddWidgetAsync(c, board, "datetime", "{\"timeZone\":\"Nowhere/City\"}"));
        Assert.Equal("Unknown time zone 'Nowhere/City'.", nowhere.GetProperty("error").GetString());
        var stock = await RenderAsync(c, await AddWidgetAsync(c, board, "india-stock", "{\"symbols\":[\"TCS\"]}"));
        // This fixture leaves Stocks:BaseUrl unset, so the widget names the missing setting.
        Assert.Equal("The setting Stocks:BaseUrl is not set.", stock.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SqlWidget_RunsItsQueryOnAConnector()
    {
        using var c = await fx.App.LoginAsync();
        // Creates a SQLite connector on a file in the app's data directory. The query below
        // selects literals only, so the file's contents do not matter.
        var conn = await Ok(c.PostAsJsonAsync("/api/connectors", new { label = "widget sqlite", dbKind = "Sqlite", host = "", database = Path.Combine(fx.App.DataDir, "w.db"), username = "", password = "" }));
        var board = await NewBoardAsync(c, "SQL");
        var config = JsonSerializer.Serialize(new { connectorId = conn.GetProperty("id").GetGuid(), sql = "SELECT 'north' AS region, 10 AS amount", chartType = "stat" });
        // The config is built with JsonSerializer so the connector id and SQL are escaped. The
        // /sql call runs the query and answers with the rows, the connector label and the chart
        // type.
        var run = await Ok(c.PostAsync($"{D}/widgets/{await AddWidgetAsync(c, board, "sql", config)}/sql", null));
        // Rows are compared as raw JSON: one row holding text and then a number.
        Assert.Equal("[[\"north\",10]]", run.GetProperty("result").GetProperty("rows").GetRawText());
        Assert.Equal(("widget sqlite", "stat"), (run.GetProperty("connectorName").GetString(), run.GetProperty("chartType").GetString()));

        // A SQL widget with an empty config has neither query nor connector, and running it
        // answers 400.
        var empty = await c.PostAsync($"{D}/widgets/{await AddWidgetAsync(c, board, "sql", "{}")}/sql", null);
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
    }

    [Fact]
    public async Task JsWidget_LongSourceIsKeptInAFileAndComesBackWhole_AnAdminsEditIsWhatTheOwnerSees()
    {
        using var c = await fx.App.LoginAsync();
        var board = await NewBoardAsync(c, "JS");
        // The 20000 slashes make the source long enough that it is kept in a file instead of the
        // row.
        var source = "PolyWidget.on('init', function (e) { document.getElementById('root').textContent = 'hi'; });\n" + new string('/', 20000);
        var id = await AddWidgetAsync(c, board, "js", JsonSerializer.Serialize(new { source, color = "red" }));

        var config = JsonDocument.Parse((await WidgetAsync(c, board, id)).GetProperty("configJson").GetString()!).RootElement;
        Assert.Equal((source, "red"), (config.GetProperty("source").GetString(), config.GetProperty("color").GetString()));
        // The file is named after the widget id and may sit in any subdirectory, but exactly one
        // must exist.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(fx.App.DataDir, "widget-scripts"), id + ".js", SearchOption.AllDirectories));
        // StoredConfig reads the row itself: the source has been moved out and only color remains,
        // while the API answer above still held both.
        Assert.Equal("{\"color\":\"red\"}", StoredConfig(id));

        // A short source is stored in the row again, and the file goes.
        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{id}", new { configJson = "{\"source\":\"// short\"}" }));
        Assert.False(File.Exists(file));
        Assert.Equal("{\"source\":\"// short\"}", (await WidgetAsync(c, board, id)).GetProperty("configJson").GetString());
        // Saving the long source again recreates the file at the same path, and deleting the
        // widget removes it.
        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{id}", new { configJson = JsonSerializer.Serialize(new { source }) }));
        Assert.True(File.Exists(file));
        await Ok(c.DeleteAsync($"{D}/boards/{board}/widgets/{id}"));
        Assert.False(File.Exists(file));

        using var owner = await NewUserAsync("jsowner");
        var ownerBoard = await NewBoardAsync(owner, "Owner JS");
        var owned = await AddWidgetAsync(owner, ownerBoard, "js", JsonSerializer.Serialize(new { source }));
        var edited = source.Replace("'hi'", "'edited by the admin'");
        // c edits a widget on the owner's board, and the owner then reads back the edited source.
        await Ok(c.PutAsJsonAsync($"{D}/boards/{ownerBoard}/widgets/{owned}", new { configJson = JsonSerializer.Serialize(new { source = edited }) }));
        var seen = (await WidgetAsync(owner, ownerBoard, owned)).GetProperty("configJson").GetString()!;
        Assert.Equal(edited, JsonDocument.Parse(seen).RootElement.GetProperty("source").GetString());
        await Ok(c.DeleteAsync($"{D}/boards/{ownerBoard}/widgets/{owned}"));
        // No script file may remain once the owner's widget is deleted. This holds because the
        // long-source widgets created earlier in this test were deleted too.
        Assert.Empty(Directory.GetFiles(Path.Combine(fx.App.DataDir, "widget-scripts"), "*.js", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task JsWidget_LongSourceGoesWithItsDuplicate_ExportsAndACopyFromIt()
    {
        using var c = await fx.App.LoginAsync();
        var board = await NewBoardAsync(c, "JS copies");
        var source = "// long\n" + new string('/', 20000);
        var id = await AddWidgetAsync(c, board, "js", JsonSerializer.Serialize(new { source }));
        // Parses a configJson string and returns its source, or null when the config has none.
        static string? Source(JsonElement config) => JsonDocument.Parse(config.GetString()!).RootElement.TryGetProperty("source", out var s) ? s.GetString() : null;

        var dup = (await Ok(c.PostAsync($"{D}/boards/{board}/widgets/{id}/duplicate", null))).GetProperty("id").GetGuid();
        Assert.Equal(source, Source((await WidgetAsync(c, board, dup)).GetProperty("configJson")));
        // The duplicate, the board export and the hub export must each carry the full source, not
        // what the row stores.
        Assert.Equal(source, Source((await Ok(c.GetAsync($"{D}/boards/{board}/export"))).GetProperty("widgets")[0].GetProperty("configJson")));
        Assert.Equal(source, Source((await Ok(c.GetAsync($"/api/hub/widgets/{id}/export"))).GetProperty("configJson")));

        // A widget made from it takes the source, and reset brings it back after a short edit.
        var linked = await AddWidgetAsync(c, board, "js", publishedWidgetId: id);
        Assert.Equal(source, Source((await WidgetAsync(c, board, linked)).GetProperty("configJson")));
        await Ok(c.PutAsJsonAsync($"{D}/boards/{board}/widgets/{linked}", new { configJson = "{\"source\":\"// short\"}" }));
        await Ok(c.PostAsync($"{D}/boards/{board}/widgets/{linked}/reset", null));
        // A short edit puts the source back in the row, and reset must bring back the long one
        // from the published widget.
        Assert.Equal(source, Source((await WidgetAsync(c, board, linked)).GetProperty("configJson")));
        // Deleting all three widgets means no script file from this test outlives it.
        foreach (var w in new[] { id, dup, linked }) await Ok(c.DeleteAsync($"{D}/boards/{board}/widgets/{w}"));
    }

    [Fact]
    public async Task HubWidgetExport_ImportedIntoABoard_IsAJsWidgetWithTheSameConfig()
    {
        using var c = await fx.App.LoginAsync();
        // The config holds the source plus a greeting field that the script reads through
        // e.config.
        var config = "{\"source\":\"PolyWidget.on('init', function (e) { document.getElementById('root').textContent = e.config.greeting; });\",\"greeting\":\"hello\"}";
        var id = await AddWidgetAsync(c, await NewBoardAsync(c, "Hub source"), "js", config);
        var package = await Ok(c.GetAsync($"/api/hub/widgets/{id}/export"));
        // The hub export is a package tagged polywidget/v1, not a board export.
        Assert.Equal("polywidget/v1", package.GetProperty("schema").GetString());

        var target = await NewBoardAsync(c, "Hub target");
        // The package is posted unchanged, together with the target board id, and the answer names
        // the widget created on that board.
        var imported = await Ok(c.PostAsJsonAsync("/api/hub/widgets/import", new { boardId = target, package }));
        var w = await WidgetAsync(c, target, imported.GetProperty("widgetId").GetGuid());
        // The imported widget must be kind js with its config text unchanged.
        Assert.Equal(("js", config), (w.GetProperty("kind").GetString(), w.GetProperty("configJson").GetString()));
    }

    /// <summary>
    /// Reads the widget's row straight from the app's database, bypassing the API, to show what is
    /// stored rather than what is served.
    /// </summary>
    private string? StoredConfig(Guid widget)
    {
        using var db = fx.App.Db();
        return db.DashboardWidgets.Single(w => w.Id == widget).ConfigJson;
    }

    [Fact]
    public async Task Proxy_RefusesLoopbackAndPrivateAddresses_AllowlistIsSavedByAnAdmin()
    {
        using var c = await fx.App.LoginAsync();
        // The app's own address, a private 10.x address and localhost must each be refused with
        // 400 and the same message.
        foreach (var url in new[] { fx.App.BaseUrl + "/Login", "http://10.1.2.3/", "http://localhost:1/" })
        {
            var r = await c.GetAsync($"{D}/proxy?url={Uri.EscapeDataString(url)}");
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("Destination address is not allowed.", (await AppInstance.JsonAsync(r)).GetProperty("error").GetString());
        }
        // A file URL is refused for its scheme, with a different message.
        Assert.Equal("Only http(s) URLs are allowed.", (await AppInstance.JsonAsync(await c.GetAsync($"{D}/proxy?url=file:///etc/passwd"))).GetProperty("error").GetString());

        // Starts from an empty, non-strict allowlist. The raw JSON is compared, so property order
        // matters.
        Assert.Equal("{\"allowed\":[],\"strict\":false}", (await Ok(c.GetAsync(D + "/embed-allowlist"))).GetRawText());
        await Ok(c.PutAsJsonAsync(D + "/embed-allowlist", new { allowed = new[] { "example.org" }, strict = true }));
        using var user = await NewUserAsync("embedder");
        // A plain user may not change the list, yet reads back exactly what was saved through c.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PutAsJsonAsync(D + "/embed-allowlist", new { allowed = new[] { "evil.example" }, strict = false })).StatusCode);
        Assert.Equal("{\"allowed\":[\"example.org\"],\"strict\":true}", (await Ok(user.GetAsync(D + "/embed-allowlist"))).GetRawText());
    }
}

/// <summary>
/// Runs against FreeAppFixture, where the user keeps only the starter board.
/// </summary>
public class DashboardFreeTests(FreeAppFixture fx) : IClassFixture<FreeAppFixture>
{
    [Fact]
    public async Task Free_KeepsTheStarterBoard_ASecondBoardOrImportIs402()
    {
        using var c = await fx.App.LoginAsync();
        // Only the starter board exists for this user.
        Assert.Equal(1, (await DashboardTests.Ok(c.GetAsync(DashboardTests.D + "/boards"))).GetArrayLength());
        // Both creating a second board and importing one answer 402 with upgradeRequired set to
        // true.
        foreach (var r in new[] { await c.PostAsJsonAsync(DashboardTests.D + "/boards", new { name = "Second" }),
                                  await c.PostAsJsonAsync(DashboardTests.D + "/import", new { name = "Second", widgets = Array.Empty<object>() }) })
        {
            Assert.Equal(HttpStatusCode.PaymentRequired, r.StatusCode);
            Assert.True((await AppInstance.JsonAsync(r)).GetProperty("upgradeRequired").GetBoolean());
        }
    }
}

/// <summary>The stand-ins, and a program whose Reddit presets and quote service point at them.</summary>
public class FeedsAppFixture : IAsyncLifetime
{
    /// <summary>
    /// The preset keys whose URLs are pointed at the Stubs server; each gets its own feed path
    /// under /r/.
    /// </summary>
    public static readonly string[] SeededPresets = ["technology", "dotnet", "devops", "ollama", "opencode", "saas", "science", "worldnews", "personalfinance", "fitness", "cooking", "books", "todayilearned"];
    public StandIns Stubs { get; private set; } = null!;
    public AppInstance App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Stubs = await StandIns.StartAsync();
        var env = new Dictionary<string, string>
        {
            ["Reddit__Enabled"] = "true", ["Reddit__DelayMs"] = "0", ["Reddit__MaxRetries"] = "0",
            ["Reddit__Presets__down__Name"] = "r/down", ["Reddit__Presets__down__Url"] = $"http://127.0.0.1:{AppInstance.FreePort()}/r/down/hot/.rss",
            ["Stocks__BaseUrl"] = Stubs.BaseUrl + "/stocks",
        };
        // Each seeded preset's URL is replaced by one on the Stubs server under the same key.
        foreach (var p in SeededPresets) env[$"Reddit__Presets__{p}__Url"] = $"{Stubs.BaseUrl}/r/{p}/hot/.rss";
        App = await AppInstance.StartAsync(false, env);
    }

    /// <summary>
    /// The app is stopped before the Stubs server it calls.
    /// </summary>
    public async Task DisposeAsync()
    {
        await App.DisposeAsync();
        await Stubs.DisposeAsync();
    }
}

public class DashboardFeedTests(FeedsAppFixture fx) : IClassFixture<FeedsAppFixture>
{
    [Fact]
    public async Task Reddit_WarmUpFillsTheCache_RenderListsItsItems_ForceRefetches_AFailingFeedShowsItsError()
    {
        using var c = await fx.App.LoginAsync();
        // The presets list must show the replaced URL for dotnet.
        var presets = await DashboardTests.Ok(c.GetAsync(DashboardTests.D + "/reddit-presets"));
        Assert.Equal(fx.Stubs.BaseUrl + "/r/dotnet/hot/.rss", presets.EnumerateArray().Single(p => p.GetProperty("key").GetString() == "dotnet").GetProperty("url").GetString());

        var board = await DashboardTests.NewBoardAsync(c, "Reddit");
        var dotnet = await DashboardTests.AddWidgetAsync(c, board, "reddit", "{\"preset\":\"dotnet\",\"limit\":2}");
        var down = await DashboardTests.AddWidgetAsync(c, board, "reddit", "{\"preset\":\"down\"}");
        JsonElement data = default, failed = default;
        // Rendering reads a cache that fills without the test asking. The loop polls up to 120
        // times, 250 ms apart (about 30 seconds), until dotnet has items and down has an error
        // text.
        for (var i = 0; i < 120; i++)
        {
            data = await DashboardTests.RenderAsync(c, dotnet);
            failed = await DashboardTests.RenderAsync(c, down);
            if (data.GetProperty("items").GetArrayLength() > 0 && failed.GetProperty("lastError").ValueKind == JsonValueKind.String) break;
            await Task.Delay(250);
        }
        Assert.Equal("r/dotnet", data.GetProperty("name").GetString());
        // limit 2 caps the items at two; the titles and the link come from the Stubs feed.
        Assert.Equal(["A faster JSON parser in pure C#", "What does your homelab run?"], data.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("title").GetString()));
        Assert.Equal(fx.Stubs.BaseUrl + "/r/dotnet/comments/1/", data.GetProperty("items")[0].GetProperty("link").GetString());
        // The failing feed renders with no items and with its error.
        Assert.Equal(0, failed.GetProperty("items").GetArrayLength());
        Assert.NotNull(failed.GetProperty("lastError").GetString());

        // force=true fetches again, so fetchedAt moves later while the limit still gives 2 items.
        var forced = await DashboardTests.RenderAsync(c, dotnet, force: true);
        Assert.True(forced.GetProperty("fetchedAt").GetDateTime() > data.GetProperty("fetchedAt").GetDateTime());
        Assert.Equal(2, forced.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task IndiaStock_QuotesAndSymbolSearch_ThroughTheQuoteService()
    {
        using var c = await fx.App.LoginAsync();
        // Searching for tata returns one NSE symbol and then one BSE symbol; adding exchange=BSE
        // leaves 1.
        var all = await DashboardTests.Ok(c.GetAsync(DashboardTests.D + "/stocks/search?q=tata"));
        Assert.Equal(["TCS:NSE", "532540:BSE"], all.EnumerateArray().Select(x => x.GetProperty("symbol").GetString() + ":" + x.GetProperty("exchange").GetString()));
        Assert.Equal(1, (await DashboardTests.Ok(c.GetAsync(DashboardTests.D + "/stocks/search?q=tata&exchange=BSE"))).GetArrayLength());

        var board = await DashboardTests.NewBoardAsync(c, "Stocks");
        // NOPE has no quote and is left out, and the other symbols keep the order they were asked
        // in.
        var quotes = (await DashboardTests.RenderAsync(c, await DashboardTests.AddWidgetAsync(c, board, "india-stock", "{\"exchange\":\"NSE\",\"symbols\":[\"TCS\",\"NOPE\",\"RELIANCE\"]}"))).GetProperty("quotes");
        // GetDecimal keeps the scale of the JSON number, so 3800.00 prints with its zeros and -5
        // prints without any.
        Assert.Equal(["TCS 3800.00 -200.00 -5", "RELIANCE 2950.50 50.50 1.74"], quotes.EnumerateArray().Select(q =>
            $"{q.GetProperty("symbol").GetString()} {q.GetProperty("price").GetDecimal()} {q.GetProperty("change").GetDecimal()} {q.GetProperty("changePercent").GetDecimal()}"));
    }
}
