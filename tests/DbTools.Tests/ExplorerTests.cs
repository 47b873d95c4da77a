/*
 * Tests the explorer HTTP API against one running app instance shared by every test in the class.
 * The tests cover query results and row caps on Postgres, MariaDb and SQLite, the refusal of write
 * statements on a connector without writes, query history, and schema reading. Schema results are
 * checked twice: once through the schema route, and once through the JSON that the route stored in
 * the app's own SQLite file. The tests share one app, so each test creates connectors with labels
 * of its own, and the schema tests look up the cached row by that label.
 */
using System.Net;
using System.Text.Json;
using DbTools.Providers;
using Microsoft.Data.Sqlite;

namespace DbTools.Tests;

/// <summary>A program whose explorer returns at most 5 rows, whatever maxRows asks.</summary>
public class HardLimitAppFixture : IAsyncLifetime
{
    public AppInstance App { get; private set; } = null!;
    /// <summary>
    /// The double underscore is the .NET configuration form of the nested key Explorer:HardMaxRows.
    /// The value 5 is the cap that the loop in the query test expects when maxRows is 100 and when
    /// maxRows is absent.
    /// </summary>
    public async Task InitializeAsync() => App = await AppInstance.StartAsync(false, new Dictionary<string, string> { ["Explorer__HardMaxRows"] = "5" });
    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>
/// IClassFixture makes xUnit build one HardLimitAppFixture, start it before the first test in this
/// class, and hand that same instance to every test.
/// </summary>
public class ExplorerTests(HardLimitAppFixture fx) : IClassFixture<HardLimitAppFixture>
{
    [Theory]
    [InlineData("Postgres")]
    [InlineData("MariaDb")]
    [InlineData("Sqlite")]
    public async Task Query_ReturnsRowsColumnsAndChart_CappedByMaxRowsAndTheHardLimit(string kind)
    {
        using var c = await fx.App.LoginAsync();
        var id = await DbServers.CreateConnectorAsync(c, "query " + kind, await DbServers.NewAsync(kind), allowWrites: false);
        // maxRows is 10 here, above the three rows the UNION yields, so the result must not be
        // truncated.
        var body = await DbServers.QueryAsync(c, id, "SELECT 'north' AS region, 10 AS amount UNION ALL SELECT 'south', 25 UNION ALL SELECT NULL, 5", 10);
        var r = body.GetProperty("result");
        // The assertion joins the column names and then appends the isNumeric flag of column 1,
        // the amount column. JsonElement.ToString prints a JSON true as "True", which gives
        // "region amount True".
        Assert.Equal("region amount True", string.Join(" ", r.GetProperty("columns").EnumerateArray().Select(x => x.GetProperty("name").GetString())) + " " + r.GetProperty("columns")[1].GetProperty("isNumeric"));
        // The NULL region must come back as JSON null rather than as text. The chart type in the
        // expected value is the one the server chooses for this result.
        Assert.Equal("[[\"north\",10],[\"south\",25],[null,5]] 3 False pie", $"{DbServers.Rows(body)} {r.GetProperty("rowCount")} {r.GetProperty("truncated")} {body.GetProperty("chart").GetProperty("type")}");

        // maxRows caps the rows; the hard limit (5 here) caps maxRows and the default.
        foreach (var (max, rows) in new (int?, int)[] { (2, 2), (100, 5), (null, 5) })
        {
            // The recursive CTE yields the 20 rows 1 to 20, more than any cap in the loop, so
            // truncated is True every time. Traced: maxRows 2 gives 2 rows, maxRows 100 is cut to
            // the hard limit of 5, and no maxRows gives a default that is also cut to 5.
            r = (await DbServers.QueryAsync(c, id, "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 20) SELECT i FROM n", max)).GetProperty("result");
            Assert.Equal($"{rows} True", $"{r.GetProperty("rows").GetArrayLength()} {r.GetProperty("truncated")}");
        }
    }

    [Fact]
    public async Task Writes_NeedAllowWrites()
    {
        using var c = await fx.App.LoginAsync();
        var db = DbServers.NewSqlite();
        // Both connectors point at the same SQLite database, so the read-only one can later read
        // what the writable one created.
        var rw = await DbServers.CreateConnectorAsync(c, "writes rw", db);
        var ro = await DbServers.CreateConnectorAsync(c, "writes ro", db, allowWrites: false);
        // The expected rowCount of 2 is the number of rows inserted by the two-statement script.
        var created = (await DbServers.QueryAsync(c, rw, "CREATE TABLE t(id INTEGER PRIMARY KEY, s TEXT); INSERT INTO t(s) VALUES ('a'), ('b')")).GetProperty("result");
        Assert.Equal(2, created.GetProperty("rowCount").GetInt32());
        Assert.Contains("writes allowed", created.GetProperty("message").GetString());

        // Each statement hides or varies a write. The cases are a leading line comment, a block
        // comment, a harmless SELECT before a second statement, lowercase keywords, and the
        // REPLACE, CALL and EXEC forms.
        foreach (var sql in new[] { "-- tidy up\nupdate t set s = 'x'", "/* c */ DROP TABLE t", "SELECT 1; insert into t(s) values ('c')",
            "REPLACE INTO t(id, s) VALUES (1, 'z')", "CALL tidy(1)", "EXEC tidy 1" })
        {
            // RunAsync returns the raw response, so the test can check the status code. QueryAsync
            // returns the parsed body.
            var r = await DbServers.RunAsync(c, ro, sql);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("read-only", (await AppInstance.JsonAsync(r)).GetProperty("error").GetString());
        }
        // The write keywords appear only inside a string literal, as the replace function name,
        // and as a quoted identifier, so this query must pass. The count of 2 also shows that no
        // refused statement inserted a row.
        var rows = await DbServers.QueryAsync(c, ro, "SELECT replace('delete from t', 'x', 'y') AS s, \"update\" FROM (SELECT count(*) AS \"update\" FROM t)");
        Assert.Equal("[[\"delete from t\",2]]", DbServers.Rows(rows));
    }

    [Fact]
    public async Task History_RecordsFailuresWithTheirError_ListsNewestFirst_AndAdminDeletes()
    {
        using var c = await fx.App.LoginAsync();
        var a = await DbServers.CreateConnectorAsync(c, "history a", DbServers.NewSqlite());
        var b = await DbServers.CreateConnectorAsync(c, "history b", DbServers.NewSqlite());
        await DbServers.QueryAsync(c, a, "SELECT 1");
        // The failing query answers 400 but is still expected to appear in the history, together
        // with its error.
        Assert.Equal(HttpStatusCode.BadRequest, (await DbServers.RunAsync(c, a, "SELECT * FROM missing_table")).StatusCode);
        await DbServers.QueryAsync(c, b, "SELECT 2");

        // Each history entry is rendered as its SQL, followed by " ! " and the error when the
        // error is not null. Entries are joined with " | ".
        async Task<string> History(string query) => string.Join(" | ", (await AppInstance.JsonAsync(await c.GetAsync("/api/explorer/history?" + query)))
            .EnumerateArray().Select(h => h.GetProperty("sql") + (h.GetProperty("error").GetString() is { } e ? " ! " + e : "")));
        // Newest first, so the failure comes before SELECT 1. The pattern requires the error text
        // to name the missing table.
        Assert.Matches("^SELECT \\* FROM missing_table ! .*missing_table.* \\| SELECT 1$", await History($"connectorId={a}"));
        // Without connectorId the list spans both connectors, and take=1 keeps only the newest
        // entry, which is SELECT 2 on connector b.
        Assert.Equal("SELECT 2", await History("take=1"));

        var entry = (await AppInstance.JsonAsync(await c.GetAsync($"/api/explorer/history?connectorId={a}")))[0].GetProperty("id");
        // Deleting the same entry twice must answer 200 and then 404.
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/explorer/history/{entry}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"/api/explorer/history/{entry}")).StatusCode);
        Assert.Equal("SELECT 1", await History($"connectorId={a}"));
    }

    [Theory]
    [InlineData("Postgres", "REFERENCES child(id)", "pa,pb>parent(a,b) child_id>child(id)")]
    [InlineData("MariaDb", "REFERENCES child(id)", "pa,pb>parent(a,b) child_id>child(id)")]
    [InlineData("Sqlite", "REFERENCES child", "pa>parent(a);pb>parent(b) child_id>child()")]
    public async Task Schema_ReadsKeysIndexesForeignKeysAndViews(string kind, string noteReference, string foreignKeys)
    {
        using var c = await fx.App.LoginAsync();
        var label = "schema " + kind;
        var id = await DbServers.CreateConnectorAsync(c, label, await DbServers.NewAsync(kind));
        await DbServers.QueryAsync(c, id, $"""
            CREATE TABLE parent(a INT NOT NULL, b INT NOT NULL, code VARCHAR(10) UNIQUE, PRIMARY KEY (a, b));
            CREATE TABLE child(id INT PRIMARY KEY, pa INT, pb INT, CONSTRAINT fk_child_parent FOREIGN KEY (pa, pb) REFERENCES parent(a, b));
            CREATE TABLE note(id INT PRIMARY KEY, child_id INT {noteReference});
            CREATE INDEX ix_child_pa ON child(pa);
            CREATE VIEW v_parent AS SELECT a, b FROM parent
            """);

        // The later checks read the row that this refresh stored for the label.
        var s = await AppInstance.JsonAsync(await c.GetAsync($"/api/explorer/schema/{id}?refresh=true"));
        Assert.Equal("v_parent", Assert.Single(s.GetProperty("views").EnumerateArray()).GetProperty("name").GetString());
        var keys = s.GetProperty("tables").EnumerateArray().SelectMany(t => t.GetProperty("columns").EnumerateArray()
            .Where(col => col.GetProperty("isPrimary").GetBoolean()).Select(col => t.GetProperty("name").GetString() + "." + col.GetProperty("name").GetString()));
        // Sorting makes the order of tables and columns irrelevant. The composite key of parent
        // contributes two entries.
        Assert.Equal("child.id note.id parent.a parent.b", string.Join(" ", keys.Order()));

        // Indexes and foreign keys, as the route cached them for the AI prompts.
        using var conn = new SqliteConnection($"Data Source={fx.App.DbPath};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SchemaJson FROM ConnectorSchemas WHERE ConnectorLabel = $l";
        cmd.Parameters.AddWithValue("$l", label);
        var schema = JsonSerializer.Deserialize<DatabaseSchema>((string)cmd.ExecuteScalar()!)!;
        TableInfo T(string name) => schema.Tables.Single(t => t.Name == name);
        // Ordering by column count puts the one-column unique index on code before the two-column
        // primary key. These two must be parent's only indexes.
        Assert.Equal("code:unique a,b:primary", string.Join(" ", T("parent").Indexes.OrderBy(i => i.Columns.Count)
            .Select(i => string.Join(",", i.Columns) + (i.IsPrimary ? ":primary" : i.IsUnique ? ":unique" : ""))));
        Assert.Contains(T("child").Indexes, i => i.Name == "ix_child_pa" && !i.IsUnique);
        // ReferencedTable may carry a schema prefix, so only its last dot-separated part is kept.
        // Keys of one table are joined with ";" and the two tables with a space.
        Assert.Equal(foreignKeys, string.Join(" ", new[] { "child", "note" }.Select(t => string.Join(";", T(t).ForeignKeys.Select(f =>
            $"{string.Join(",", f.Columns)}>{f.ReferencedTable.Split('.').Last()}({string.Join(",", f.ReferencedColumns)})")))));
    }

    [Fact]
    public async Task Schema_Postgres_SameForeignKeyNameInTwoSchemas_EachReferencesItsOwn()
    {
        using var c = await fx.App.LoginAsync();
        var id = await DbServers.CreateConnectorAsync(c, "schema two", await DbServers.NewAsync("Postgres"));
        // Both schemas get tables p and ch. Postgres names each unnamed constraint after its table
        // and column, so the two foreign keys share a name.
        await DbServers.QueryAsync(c, id, """
            CREATE SCHEMA s2;
            CREATE TABLE p(id INT PRIMARY KEY); CREATE TABLE ch(pid INT REFERENCES p(id));
            CREATE TABLE s2.p(id INT PRIMARY KEY); CREATE TABLE s2.ch(pid INT REFERENCES s2.p(id))
            """);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync($"/api/explorer/schema/{id}?refresh=true")).StatusCode);

        using var conn = new SqliteConnection($"Data Source={fx.App.DbPath};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SchemaJson FROM ConnectorSchemas WHERE ConnectorLabel = 'schema two'";
        var schema = JsonSerializer.Deserialize<DatabaseSchema>((string)cmd.ExecuteScalar()!)!;
        // Ordering by schema puts public before s2. Each expected ReferencedTable is
        // schema-qualified and points at p in the same schema as its ch.
        Assert.Equal("public.ch>public.p s2.ch>s2.p", string.Join(" ", schema.Tables.Where(t => t.Name == "ch").OrderBy(t => t.Schema)
            .SelectMany(t => t.ForeignKeys.Select(f => $"{t.Schema}.ch>{f.ReferencedTable}"))));
    }
}
