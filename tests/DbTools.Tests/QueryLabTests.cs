/*
 * Tests Query Lab pages and cards: create, read, update, delete and reorder, per-user isolation,
 * running card queries, and seeding pages from connectors. ConnectorAsync makes a new database on
 * SQLite, PostgreSQL or MariaDB holding exactly one table, sales, and registers a connector for it
 * through the API. NewPageAsync and GetAsync wrap the page and JSON calls. The seed test relies on
 * the one-table rule: each table-count card must return 1.
 */
using System.Data.Common;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace DbTools.Tests;

public class QueryLabTests(AppFixture fx) : IClassFixture<AppFixture>
{
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
        : throw new InvalidOperationException($"{name} is not set: run the tests with tests/run, which starts the database servers.");

    /// <summary>
    /// Takes over the connection and disposes it after one statement, so each call needs a new
    /// connection object.
    /// </summary>
    private static async Task ExecAsync(DbConnection conn, string sql)
    {
        await using (conn)
        {
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>A connector on a new database (a SQLite file, or one on a tests/run server) holding one table.</summary>
    private async Task<Guid> ConnectorAsync(HttpClient c, string kind)
    {
        // Only letters, digits and an underscore, so the name can go unquoted into CREATE DATABASE
        // and serve as the connector label.
        var name = "ql_" + Guid.NewGuid().ToString("N")[..10];
        const string table = "CREATE TABLE sales (region VARCHAR(20), amount INT)";
        object body;
        if (kind == "Sqlite")
        {
            var path = Path.Combine(fx.App.DataDir, name + ".db");
            // Pooling=False makes disposing close the file, instead of leaving a pooled connection
            // holding it.
            await ExecAsync(new SqliteConnection($"Data Source={path};Pooling=False"), table);
            body = new { label = name, dbKind = kind, host = "", database = path, username = "", password = "" };
        }
        else
        {
            var p = kind == "Postgres" ? "TEST_PG_" : "TEST_MARIADB_";
            var (host, port, user, pw) = (Env(p + "HOST"), int.Parse(Env(p + "PORT")), Env(p + "USER"), Env(p + "PASSWORD"));
            // With null, the connection targets the server itself. PostgreSQL still needs a
            // database, so it uses TEST_PG_DATABASE; MariaDB leaves Database out.
            DbConnection Conn(string? db) => kind == "Postgres"
                ? new NpgsqlConnection($"Host={host};Port={port};Username={user};Password={pw};Database={db ?? Env("TEST_PG_DATABASE")}")
                : new MySqlConnection($"Server={host};Port={port};User ID={user};Password={pw}" + (db is null ? "" : $";Database={db}"));
            // The database must exist before a second connection, opened inside it, creates the
            // table.
            await ExecAsync(Conn(null), $"CREATE DATABASE {name}");
            await ExecAsync(Conn(name), table);
            body = new { label = name, dbKind = kind, host, port, database = name, username = user, password = pw };
        }
        var r = await c.PostAsJsonAsync("/api/connectors", body);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return (await AppInstance.JsonAsync(r)).GetProperty("id").GetGuid();
    }

    private static async Task<Guid> NewPageAsync(HttpClient c, string name)
    {
        var r = await c.PostAsJsonAsync("/api/querylab/pages", new { name, description = "d" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return (await AppInstance.JsonAsync(r)).GetProperty("id").GetGuid();
    }

    private static async Task<JsonElement> GetAsync(HttpClient c, string url) => await AppInstance.JsonAsync(await c.GetAsync(url));

    [Fact]
    public async Task PagesAndCards_CreateReadUpdateDeleteReorder_AndOtherUsersPagesAreHidden()
    {
        using var c = await fx.App.LoginAsync();
        var a = await NewPageAsync(c, "crud A");
        var b = await NewPageAsync(c, "crud B");
        // A description of only whitespace is stored as null, as checked below.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/querylab/pages/{a}", new { name = "crud A2", description = " " })).StatusCode);

        var card = (await AppInstance.JsonAsync(await c.PostAsJsonAsync($"/api/querylab/pages/{a}/cards",
            new { title = "Count", sql = "SELECT 1", chartType = "stat" }))).GetProperty("id").GetGuid();
        // The update leaves chartType out and sends -5 for cacheSeconds. The page then shows
        // "stat" kept and cacheSeconds clamped to 0.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/querylab/pages/{a}/cards/{card}",
            new { title = "Count 2", sql = "SELECT 2", cacheSeconds = -5 })).StatusCode);
        var page = await GetAsync(c, $"/api/querylab/pages/{a}");
        Assert.Equal("crud A2", page.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, page.GetProperty("description").ValueKind);
        var cd = page.GetProperty("cards")[0];
        Assert.Equal(("Count 2", "SELECT 2", "stat", 0), (cd.GetProperty("title").GetString(), cd.GetProperty("sql").GetString(),
            cd.GetProperty("chartType").GetString(), cd.GetProperty("cacheSeconds").GetInt32()));

        // Reorder: listed ids first, the rest after; an unknown id is refused.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/querylab/pages/reorder", new { ids = new[] { b } })).StatusCode);
        // b was listed and a was not, so b comes before a.
        var names = (await GetAsync(c, "/api/querylab/pages")).EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToList();
        Assert.True(names.IndexOf("crud B") < names.IndexOf("crud A2"));
        // An id that is not among the user's pages makes the whole reorder a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/querylab/pages/reorder", new { ids = new[] { Guid.NewGuid() } })).StatusCode);

        // Another (non-admin) user neither sees nor changes the admin's page.
        await fx.App.AddUserAsync("qluser", "qluser-pass");
        using var u = await fx.App.LoginAsync("qluser", "qluser-pass");
        u.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest"); // 403 instead of a redirect
        var own = await NewPageAsync(u, "mine");
        Assert.Equal([own], (await GetAsync(u, "/api/querylab/pages")).EnumerateArray().Select(p => p.GetProperty("id").GetGuid()));
        // Reading, renaming, editing a card or deleting another user's page gives 404, while
        // adding a card or running one gives 403. A reorder naming that page gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await u.GetAsync($"/api/querylab/pages/{a}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await u.PutAsJsonAsync($"/api/querylab/pages/{a}", new { name = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await u.PutAsJsonAsync($"/api/querylab/pages/{a}/cards/{card}", new { title = "x", sql = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await u.PostAsJsonAsync($"/api/querylab/pages/{a}/cards", new { title = "x", sql = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await u.PostAsync($"/api/querylab/pages/{a}/cards/{card}/query", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await u.PostAsJsonAsync("/api/querylab/pages/reorder", new { ids = new[] { a } })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await u.DeleteAsync($"/api/querylab/pages/{a}")).StatusCode);
        // The admin's page keeps its name after all the refused calls.
        Assert.Equal("crud A2", (await GetAsync(c, $"/api/querylab/pages/{a}")).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/querylab/pages/{a}/cards/{card}")).StatusCode);
        Assert.Equal(0, (await GetAsync(c, $"/api/querylab/pages/{a}")).GetProperty("cards").GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/querylab/pages/{a}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/querylab/pages/{a}")).StatusCode);
    }

    [Theory]
    [InlineData("Sqlite")]
    [InlineData("Postgres")]
    public async Task CardQuery_ReturnsRowsAndChartSuggestion(string kind)
    {
        using var c = await fx.App.LoginAsync();
        var conn = await ConnectorAsync(c, kind);
        var page = await NewPageAsync(c, "run " + kind);
        // Creates a card and runs it, returning the raw response so callers can check failure
        // codes.
        async Task<HttpResponseMessage> Run(object card)
        {
            var id = (await AppInstance.JsonAsync(await c.PostAsJsonAsync($"/api/querylab/pages/{page}/cards", card))).GetProperty("id").GetGuid();
            return await c.PostAsync($"/api/querylab/pages/{page}/cards/{id}/query", null);
        }

        // Two rows of text and number give a pie suggestion, and dbKind echoes the connector's
        // kind.
        var body = await AppInstance.JsonAsync(await Run(new { title = "t", connectorId = conn, sql = "SELECT 'north' AS region, 10 AS amount UNION ALL SELECT 'south', 25" }));
        Assert.Equal("[[\"north\",10],[\"south\",25]]", body.GetProperty("result").GetProperty("rows").GetRawText());
        Assert.Equal("pie", body.GetProperty("chart").GetProperty("type").GetString());
        Assert.Equal(kind, body.GetProperty("dbKind").GetString());

        // A card without a connector can't run and gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Run(new { title = "no connector", sql = "SELECT 1" })).StatusCode);
        // A database error gives 400, with the database's message in "error".
        var bad = await Run(new { title = "bad", connectorId = conn, sql = "SELECT nope FROM missing_table" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("missing_table", (await AppInstance.JsonAsync(bad)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Seed_AddsPagesForSqlitePostgresAndMariaDb_WhoseCardsAllRun_AndNoConnectorIs400()
    {
        using var c = await fx.App.LoginAsync();
        var ids = new List<Guid>();
        foreach (var kind in new[] { "Sqlite", "Postgres", "MariaDb" }) ids.Add(await ConnectorAsync(c, kind));
        // The cast makes Max return null on an empty list, so before is 0 when the user has no
        // pages yet.
        var before = (await GetAsync(c, "/api/querylab/pages")).EnumerateArray().Max(p => (int?)p.GetProperty("order").GetInt32()) ?? 0;

        // Three connectors give one page each.
        var seed = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/querylab/seed", new { connectorIds = ids, pageNamePrefix = "Seeded" }));
        Assert.Equal(3, seed.GetProperty("pages").GetInt32());
        Assert.Equal(3, seed.GetProperty("connectorsUsed").GetInt32());

        var pages = (await GetAsync(c, "/api/querylab/pages")).EnumerateArray().Where(p => p.GetProperty("name").GetString()!.StartsWith("Seeded")).ToList();
        Assert.Equal(3, pages.Count);
        // Seeded pages are placed after every page that existed before.
        Assert.All(pages, p => Assert.True(p.GetProperty("order").GetInt32() > before));
        var cards = 0;
        foreach (var p in pages)
        {
            var id = p.GetProperty("id").GetGuid();
            foreach (var card in (await GetAsync(c, $"/api/querylab/pages/{id}")).GetProperty("cards").EnumerateArray())
            {
                cards++;
                Assert.Contains(card.GetProperty("chartType").GetString(), new[] { "bar", "line", "pie", "doughnut", "stat" });
                Assert.Contains(card.GetProperty("connectorId").GetGuid(), ids);
                var r = await c.PostAsync($"/api/querylab/pages/{id}/cards/{card.GetProperty("id")}/query", null);
                var body = await AppInstance.JsonAsync(r);
                Assert.True(r.StatusCode == HttpStatusCode.OK, card.GetProperty("sql") + "\n" + body);
                // Each database holds exactly one table, which the table-count card must find.
                if (card.GetProperty("chartType").GetString() == "stat")
                    Assert.Equal("[[1]]", body.GetProperty("result").GetProperty("rows").GetRawText());
            }
        }
        // The cards found must match the count the seed reported, at least 9 over the three pages.
        Assert.Equal(seed.GetProperty("cards").GetInt32(), cards);
        Assert.True(cards >= 9);

        // A user without connectors has nothing to seed from.
        await fx.App.AddUserAsync("qlseed", "qlseed-pass");
        using var u = await fx.App.LoginAsync("qlseed", "qlseed-pass");
        // This user has no connectors, so seeding without ids has nothing to use.
        var none = await u.PostAsJsonAsync("/api/querylab/seed", new { pageNamePrefix = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        // The admin's connector ids don't count for this user either.
        Assert.Equal(HttpStatusCode.BadRequest, (await u.PostAsJsonAsync("/api/querylab/seed", new { connectorIds = ids })).StatusCode);
    }
}
