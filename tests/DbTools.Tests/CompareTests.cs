/*
 * Runs the compare endpoint end to end against live PostgreSQL, MariaDB and SQLite databases
 * reached through the app's connectors. Each test fills a source and a target with SQL, asks for
 * the differences and the script, and runs that script on the target. It then checks the target
 * three ways: a second comparison, the rows that must survive, and queries that must now work or
 * now fail. Diffs flattens each answer into one ordered list, so a whole comparison can be matched
 * with a single assertion.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DbTools.Tests;

public class CompareTests(AppFixture fx) : IClassFixture<AppFixture>
{
    /// <summary>
    /// Any status other than 200 fails the test, with the response body as the message.
    /// </summary>
    private static async Task<JsonElement> CompareAsync(HttpClient c, Guid source, Guid target)
    {
        var r = await c.PostAsJsonAsync("/api/compare", new { sourceId = source, targetId = target });
        var body = await AppInstance.JsonAsync(r);
        Assert.True(r.StatusCode == HttpStatusCode.OK, body.ToString());
        return body;
    }

    // "Kind Action object" for every difference, children after their table ("Column Modify a/name").
    private static List<string> Diffs(JsonElement compare) => compare.GetProperty("diffs").EnumerateArray().SelectMany(d => d.GetProperty("children").EnumerateArray().Prepend(d))
        .Select(d => $"{d.GetProperty("kind")} {d.GetProperty("action")} {d.GetProperty("objectName")}{(d.GetProperty("subName").GetString() is { } sub ? "/" + sub : "")}").ToList();

    [Fact]
    public async Task PostgresAndMariaDb_EachTargetRunsItsScript()
    {
        using var c = await fx.App.LoginAsync();
        var pg = await DbServers.CreateConnectorAsync(c, "cmp pg", await DbServers.NewPgAsync());
        // {0} is the third customers column, so source and target share the rest of the shop and
        // differ only where each test puts it.
        const string Shop = """
            CREATE TABLE customers(id INT PRIMARY KEY, name VARCHAR(50) NOT NULL, {0});
            CREATE TABLE orders(id INT, line INT, customer_id INT REFERENCES customers(id) ON DELETE CASCADE, PRIMARY KEY (id, line));
            CREATE VIEW v_customers AS SELECT id, name FROM customers
            """;
        await DbServers.QueryAsync(c, pg, string.Format(Shop, "total NUMERIC(10,2)") + "; CREATE INDEX ix_customers_name ON customers(name)");

        // PostgreSQL to PostgreSQL: the target lacks total and the index, and has fax.
        var pgTarget = await DbServers.CreateConnectorAsync(c, "cmp pg target fax", await DbServers.NewPgAsync());
        // The row with fax '555' must survive the script that drops fax; it is read back after the
        // script runs.
        await DbServers.QueryAsync(c, pgTarget, string.Format(Shop, "fax TEXT") + "; INSERT INTO customers VALUES (1, 'kept', '555')");
        var toFax = await CompareAsync(c, pg, pgTarget);
        Assert.Equal(["Table Modify public.customers", "Column Add public.customers/total", "Column Remove public.customers/fax", "Index Add public.customers/ix_customers_name"], Diffs(toFax));
        await DbServers.QueryAsync(c, pgTarget, toFax.GetProperty("script").GetString()!);
        // A second comparison after running the script must find nothing, which shows the script
        // covered every difference.
        Assert.Empty(Diffs(await CompareAsync(c, pg, pgTarget)));
        Assert.Equal("[[\"kept\"]]", DbServers.Rows(await DbServers.QueryAsync(c, pgTarget, "SELECT name FROM customers")));
        var mariaDb = await DbServers.NewMariaAsync();
        var maria = await DbServers.CreateConnectorAsync(c, "cmp maria", mariaDb);
        await DbServers.QueryAsync(c, maria, "CREATE TABLE legacy(code VARCHAR(20) PRIMARY KEY, note TEXT, amount DECIMAL(10,2))");

        var cmp = await CompareAsync(c, pg, maria);
        // The removed table is named after the MariaDB database, which stands where PostgreSQL has
        // a schema, while the added ones keep public.
        Assert.Equal(["Table Add public.customers", "Table Add public.orders", "Table Remove " + mariaDb.Database + ".legacy", "View Add public.v_customers"], Diffs(cmp));
        Assert.Contains("MariaDB dialect", cmp.GetProperty("script").GetString());
        await DbServers.QueryAsync(c, maria, cmp.GetProperty("script").GetString()!);
        await DbServers.QueryAsync(c, maria, "SELECT c.id, c.name, c.total, o.line FROM customers c LEFT JOIN orders o ON o.customer_id = c.id; SELECT * FROM v_customers");
        // RunAsync returns the raw response, so a query that must fail is read as a 400 status
        // instead of failing the test. Here legacy has been dropped by the script.
        Assert.Equal(HttpStatusCode.BadRequest, (await DbServers.RunAsync(c, maria, "SELECT * FROM legacy")).StatusCode);

        // MariaDB to PostgreSQL, whose tables live in a schema named after the MariaDB database.
        var sourceDb = await DbServers.NewMariaAsync();
        var source = await DbServers.CreateConnectorAsync(c, "cmp maria source", sourceDb);
        await DbServers.QueryAsync(c, source, "CREATE TABLE legacy(code VARCHAR(20) PRIMARY KEY, note TEXT, amount DECIMAL(10,2))");
        var pg2 = await DbServers.CreateConnectorAsync(c, "cmp pg target", await DbServers.NewPgAsync());
        // CREATE TABLE old without a schema lands in public, which the expected Remove names. The
        // new schema means the target already has the place where legacy is to go, so no schema
        // difference is expected.
        await DbServers.QueryAsync(c, pg2, $"CREATE SCHEMA {sourceDb.Database}; CREATE TABLE old(id INT)");
        var toPg = await CompareAsync(c, source, pg2);
        Assert.Equal([$"Table Add {sourceDb.Database}.legacy", "Table Remove public.old"], Diffs(toPg));
        await DbServers.QueryAsync(c, pg2, toPg.GetProperty("script").GetString()!);
        await DbServers.QueryAsync(c, pg2, $"SELECT code, note, amount FROM {sourceDb.Database}.legacy");
        Assert.Equal(HttpStatusCode.BadRequest, (await DbServers.RunAsync(c, pg2, "SELECT * FROM public.old")).StatusCode);
    }

    // The key of orders refers to a table the target lacks; it comes after that table, with its
    // delete rule, and PostgreSQL's partial index keeps its filter. The column gone_id goes with
    // its key and indexes, and the table they refer to. The source is PostgreSQL, in
    // MariaDB's case in a schema named after the MariaDB database, as MariaDB's tables are.
    [Fact]
    public async Task PostgresAndMariaDb_KeysToANewTableKeepTheirRules()
    {
        using var c = await fx.App.LoginAsync();
        foreach (var kind in new[] { "MariaDb", "Postgres" })
        {
            var db = await DbServers.NewAsync(kind);
            // s is the schema holding the tables: public for PostgreSQL and the database name for
            // MariaDB, so the source's names match the target's.
            var s = kind == "Postgres" ? "public" : db.Database;
            var src = await DbServers.CreateConnectorAsync(c, "cmp keys src " + kind, await DbServers.NewPgAsync());
            var tgt = await DbServers.CreateConnectorAsync(c, "cmp keys tgt " + kind, db);
            // The partial unique index is created only for PostgreSQL. Its filter code > 0 is what
            // later lets two rows with code 0 be inserted.
            await DbServers.QueryAsync(c, src, $"CREATE SCHEMA IF NOT EXISTS {s}; CREATE TABLE {s}.customers(id INT PRIMARY KEY); CREATE TABLE {s}.orders(id INT, customer_id INT, code INT,"
                + $" CONSTRAINT fk_orders_customer FOREIGN KEY (customer_id) REFERENCES {s}.customers(id) ON DELETE CASCADE)"
                + (kind == "Postgres" ? "; CREATE UNIQUE INDEX ix_orders_code ON orders(code) WHERE code > 0" : ""));
            // The target's orders has gone_id, a key from it to gone and an index on it. The
            // script must drop all three, and the table gone as well.
            await DbServers.QueryAsync(c, tgt, "CREATE TABLE gone(id INT PRIMARY KEY); CREATE TABLE orders(id INT, customer_id INT, code INT, gone_id INT,"
                + " CONSTRAINT fk_orders_gone FOREIGN KEY (gone_id) REFERENCES gone(id)); CREATE INDEX ix_orders_gone ON orders(gone_id)");
            await DbServers.QueryAsync(c, tgt, (await CompareAsync(c, src, tgt)).GetProperty("script").GetString()!);
            // Three values per orders row fit only once gone_id is dropped. Both rows have code 0,
            // which a unique index without its filter would refuse. Deleting the customer must
            // then cascade to both orders.
            await DbServers.QueryAsync(c, tgt, "INSERT INTO customers VALUES (1); INSERT INTO orders VALUES (1, 1, 0), (2, 1, 0); DELETE FROM customers");
            // An empty result shows that ON DELETE CASCADE came through to the target.
            Assert.Equal("[]", DbServers.Rows(await DbServers.QueryAsync(c, tgt, "SELECT id FROM orders")));
        }
    }

    [Fact]
    public async Task SqliteToSqlite_ScriptBringsTheTargetToTheSourceAndKeepsItsRows()
    {
        using var c = await fx.App.LoginAsync();
        // Each connector gets its own new SQLite file.
        var src = await DbServers.CreateConnectorAsync(c, "cmp lite src", DbServers.NewSqlite());
        var tgt = await DbServers.CreateConnectorAsync(c, "cmp lite tgt", DbServers.NewSqlite());
        await DbServers.QueryAsync(c, src, """
            CREATE TABLE a(id INTEGER PRIMARY KEY, name TEXT NOT NULL, email TEXT, code TEXT UNIQUE);
            CREATE INDEX ix_a_name ON a(name);
            CREATE TABLE b(x INTEGER, y INTEGER, a_id INTEGER REFERENCES a, PRIMARY KEY (x, y));
            CREATE VIEW v AS SELECT id, name FROM a
            """);
        // The target differs from the source in four ways: name is nullable, it has fax instead of
        // email, it has the extra table old, and it holds one row.
        await DbServers.QueryAsync(c, tgt, "CREATE TABLE a(id INTEGER PRIMARY KEY, name TEXT, fax TEXT, code TEXT UNIQUE); CREATE TABLE old(id INTEGER); INSERT INTO a(name, code) VALUES ('kept', 'k')");

        var cmp = await CompareAsync(c, src, tgt);
        // Column Modify a/name is the NOT NULL the target lacks. The kept row, read through the
        // view at the end, shows the data came through that change.
        Assert.Equal(["Table Modify a", "Column Modify a/name", "Column Add a/email", "Column Remove a/fax", "Index Add a/ix_a_name", "Table Add b", "Table Remove old", "View Add v"], Diffs(cmp));
        await DbServers.QueryAsync(c, tgt, cmp.GetProperty("script").GetString()!);

        var again = await CompareAsync(c, src, tgt);
        // Only column, index and table add or remove differences are ruled out; a Table Modify or
        // a view line may still appear.
        Assert.DoesNotContain(Diffs(again), d => d.StartsWith("Column") || d.StartsWith("Index") || d.StartsWith("Table Add") || d.StartsWith("Table Remove"));
        Assert.Equal("[[\"kept\"]]", DbServers.Rows(await DbServers.QueryAsync(c, tgt, "SELECT name FROM v")));
        // Both inserts must fail: name is now NOT NULL, and code still carries UNIQUE against the
        // kept row's 'k'.
        Assert.Equal(HttpStatusCode.BadRequest, (await DbServers.RunAsync(c, tgt, "INSERT INTO a(name) VALUES (NULL)")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await DbServers.RunAsync(c, tgt, "INSERT INTO a(name, code) VALUES ('twin', 'k')")).StatusCode);
    }
}
