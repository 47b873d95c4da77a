using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DbTools.Backups;

namespace DbTools.Tests;

/// <summary>The program pointed at the Ollama and search stand-ins, with a SQLite and a PostgreSQL shop.</summary>
public class AiFixture : IAsyncLifetime
{
    public StandIns Stubs { get; private set; } = null!;
    public AppInstance App { get; private set; } = null!;
    public HttpClient C { get; private set; } = null!;
    /// <summary>
    /// Keyed "Sqlite" and "Postgres"; filled once in InitializeAsync and read by every test in the
    /// collection.
    /// </summary>
    public Dictionary<string, Guid> Conn { get; } = new();

    public async Task InitializeAsync()
    {
        Stubs = await StandIns.StartAsync();
        App = await AppInstance.StartAsync(false, new Dictionary<string, string>
        {
            ["Ollama__BaseUrl"] = Stubs.BaseUrl, ["Ollama__ApiKey"] = "k", ["Ollama__Model"] = "m",
            ["Search__BaseUrl"] = Stubs.BaseUrl, ["Search__Enabled"] = "true",
        });
        C = await App.LoginAsync();
        // The shops are created after login, since ShopAsync uses C.
        foreach (var kind in new[] { "Sqlite", "Postgres" }) Conn[kind] = await ShopAsync(kind);
    }

    /// <summary>A new connector holding customers (3) and orders (3).</summary>
    public async Task<Guid> ShopAsync(string kind, string customersTable = "customers (id INTEGER PRIMARY KEY, name VARCHAR(40) NOT NULL, city VARCHAR(40))")
    {
        var id = await DbServers.CreateConnectorAsync(C, kind + Guid.NewGuid().ToString("N")[..6], await DbServers.NewAsync(kind));
        // customers is created and filled before orders, whose customer_id references it; the
        // orders give customer 1 two orders and customer 2 one, with totals 10, 20 and 5.
        foreach (var sql in new[] { "CREATE TABLE " + customersTable, "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER NOT NULL REFERENCES customers(id), total DECIMAL(10,2))",
            "INSERT INTO customers (id, name, city) VALUES (1, 'Ann', 'Oslo'), (2, 'Bob', 'Rome'), (3, 'Cy', 'Oslo')", "INSERT INTO orders VALUES (1, 1, 10), (2, 1, 20), (3, 2, 5)" })
            await DbServers.QueryAsync(C, id, sql);
        return id;
    }

    /// <summary>POSTs JSON, expecting 200; returns the body, or its string property prop.</summary>
    public async Task<string> PostOk(string url, object? body, string prop) => (await PostOk(url, body)).GetProperty(prop).GetString()!;

    /// <summary>
    /// The body is read before the status check so that a failure message shows what the server
    /// answered.
    /// </summary>
    public async Task<JsonElement> PostOk(string url, object? body)
    {
        var r = await C.PostAsJsonAsync(url, body);
        var json = await AppInstance.JsonAsync(r);
        Assert.True(r.StatusCode == HttpStatusCode.OK, url + ": " + json);
        return json;
    }

    /// <summary>
    /// Unlike PostOk, Get does not check the status code.
    /// </summary>
    public async Task<JsonElement> Get(string url) => await AppInstance.JsonAsync(await C.GetAsync(url));

    public async Task<JsonElement> Rows(Guid connectorId, string sql) =>
        (await DbServers.QueryAsync(C, connectorId, sql)).GetProperty("result").GetProperty("rows");

    public async Task DisposeAsync()
    {
        C.Dispose();
        await App.DisposeAsync();
        await Stubs.DisposeAsync();
    }
}

/// <summary>The test classes sharing one AiFixture.</summary>
[CollectionDefinition("AI")]
public class AiCollection : ICollectionFixture<AiFixture>;

/// <summary>The SQL helpers through the Ollama stand-in.</summary>
[Collection("AI")]
public class AiSqlTests(AiFixture fx)
{
    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task TextToSql_SelectsWhatTheRequestNames_AndRuns(string kind)
    {
        var sql = await fx.PostOk("/api/ai/text-to-sql", new { connectorId = fx.Conn[kind], prompt = "the name and city of each customer" }, "sql");
        Assert.Matches(@"^SELECT name, city FROM (public\.)?customers ORDER BY name LIMIT 50$", sql);
        // Running the returned SQL proves it is valid on that database, not just well-shaped.
        Assert.Equal("[[\"Ann\",\"Oslo\"],[\"Bob\",\"Rome\"],[\"Cy\",\"Oslo\"]]", (await fx.Rows(fx.Conn[kind], sql)).GetRawText());
    }

    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task Explain_NamesTablesColumnsAndUnindexedFilters(string kind)
    {
        var text = await fx.PostOk("/api/ai/explain", new { connectorId = fx.Conn[kind], sql = "SELECT name FROM customers WHERE city = 'Oslo'" }, "text");
        Assert.Contains("customers`: columns name, city", text);
        Assert.Contains("`customers.city` is filtered without an index", text);
    }

    /// <summary>Mend: the SQL comes back under optimized and the prose under analysis.</summary>
    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task Optimize_ReturnsTheSqlUnderOptimized(string kind)
    {
        // The input carries SELECT *, a line break and a trailing semicolon; the expected result
        // names all three columns and drops the semicolon.
        var r = await fx.PostOk("/api/ai/optimize", new { connectorId = fx.Conn[kind], sql = "SELECT *\n FROM orders WHERE total > 5;" });
        Assert.Equal("SELECT id, customer_id, total FROM orders WHERE total > 5", r.GetProperty("optimized").GetString());
        Assert.StartsWith("EXPLANATION", r.GetProperty("analysis").GetString());
        // Totals 10 and 20 exceed 5 while 5 does not, so two rows.
        Assert.Equal(2, (await fx.Rows(fx.Conn[kind], r.GetProperty("optimized").GetString()!)).GetArrayLength());
    }

    /// <summary>Mend: the fixed SQL comes back under optimized.</summary>
    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task FixSql_RepairsTheNameTheErrorNames(string kind)
    {
        const string bad = "SELECT nmae FROM customers ORDER BY id";
        // The real error from the database, whose wording differs between SQLite and Postgres, is
        // what fix-sql receives.
        var run = await DbServers.RunAsync(fx.C, fx.Conn[kind], bad);
        Assert.Equal(HttpStatusCode.BadRequest, run.StatusCode);
        var error = (await AppInstance.JsonAsync(run)).GetProperty("error").GetString();
        var r = await fx.PostOk("/api/ai/fix-sql", new { connectorId = fx.Conn[kind], sql = bad, error, guidance = "show names" });
        Assert.Equal("SELECT name FROM customers ORDER BY id", r.GetProperty("optimized").GetString());
        Assert.Contains("`nmae` is not in the schema", r.GetProperty("analysis").GetString());
    }

    /// <summary>
    /// SQLite takes no schema list and gives unqualified headings; Postgres asks for public and
    /// gives qualified ones.
    /// </summary>
    [Theory, InlineData("Sqlite", new string[0], "## customers"), InlineData("Postgres", new[] { "public" }, "## public.customers")]
    public async Task DocumentSchema_ListsTheTablesOfTheSchemasAsked(string kind, string[] schemas, string heading)
    {
        var md = await fx.PostOk("/api/ai/document-schema", new { connectorId = fx.Conn[kind], schemas }, "markdown");
        Assert.Contains(heading, md);
        // heading[3..] drops "## ", so "## public.customers" becomes "## public.orders": both
        // tables of the schema must appear.
        Assert.Contains("## " + heading[3..].Replace("customers", "orders"), md);
    }

    [Theory, InlineData("Sqlite"), InlineData("Postgres")]
    public async Task QueryLabPageAndCard_AreGeneratedWithRunnableSql(string kind)
    {
        var id = fx.Conn[kind];
        var page = await fx.PostOk("/api/ai/generate-querylab-page", new { connectorId = id, prompt = "orders overview" });
        Assert.Equal("Orders Overview", page.GetProperty("name").GetString());
        Assert.Equal(kind, page.GetProperty("dbKind").GetString());
        var cards = page.GetProperty("cards").EnumerateArray().ToList();
        Assert.Equal(["orders by customer_id", "customers by name"], cards.Select(c => c.GetProperty("title").GetString()));
        // Orders grouped by customer: customer 1 has 2 and customer 2 has 1.
        Assert.Equal("[[1,2],[2,1]]", (await fx.Rows(id, cards[0].GetProperty("sql").GetString()!)).GetRawText());

        var card = await fx.PostOk("/api/ai/generate-querylab-card", new { connectorId = id, prompt = "how many orders" });
        Assert.Equal("stat", card.GetProperty("chartType").GetString());
        // The stat card counts the three orders.
        Assert.Equal("[[3]]", (await fx.Rows(id, card.GetProperty("sql").GetString()!)).GetRawText());
    }

    [Fact]
    public async Task CompareReview_ReportsTheDropsOfTheDiff_InTheDialectAsked()
    {
        // The target differs from the source shop by an extra phone column on customers and an
        // extra notes table, which the review reports as drops.
        var target = await fx.ShopAsync("Sqlite", "customers (id INTEGER PRIMARY KEY, name VARCHAR(40) NOT NULL, city VARCHAR(40), phone VARCHAR(20))");
        await DbServers.QueryAsync(fx.C, target, "CREATE TABLE notes (id INTEGER PRIMARY KEY)");
        var review = await fx.PostOk("/api/ai/compare-review", new { sourceId = fx.Conn["Sqlite"], targetId = target, targetDialect = "Postgres" }, "review");
        Assert.Contains("## Summary\n3 differences: 0 to add, 2 to remove, 1 to modify. The Postgres script", review);
        Assert.Contains("Dropping table `notes`", review);
        Assert.Contains("Dropping column `customers.phone`", review);
    }

    [Fact]
    public async Task BackupInsights_ComputesTheSuccessRateOfTheRuns()
    {
        // Holds only while no backup runs are stored in the shared app.
        Assert.Equal("No backup runs found yet to analyze.", await fx.PostOk("/api/ai/backup-insights", null, "markdown"));
        await using (var db = fx.App.Db())
        {
            var at = DateTime.UtcNow;
            db.BackupRuns.AddRange(
                new BackupRun { ConnectorLabel = "Shop", DbKind = "Sqlite", Status = BackupRunStatus.Succeeded, StartedAt = at, FinishedAt = at.AddSeconds(3) },
                new BackupRun { ConnectorLabel = "Shop", DbKind = "Sqlite", Status = BackupRunStatus.Failed, StartedAt = at.AddMinutes(1), Error = "disk full" },
                new BackupRun { ConnectorLabel = "Books", DbKind = "Postgres", Status = BackupRunStatus.Succeeded, StartedAt = at.AddMinutes(2) });
            await db.SaveChangesAsync();
        }
        var md = await fx.PostOk("/api/ai/backup-insights", null, "markdown");
        // 2 of 3 succeeded, and 2/3 shown to one decimal is 66.7%.
        Assert.Contains("2 of 3 runs succeeded (success rate 66.7%); 1 failed.", md);
        Assert.Contains("- Shop (Sqlite): 1 failed run(s); last error: disk full", md);
    }
}
