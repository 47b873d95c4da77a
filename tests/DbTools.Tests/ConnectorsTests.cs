/*
 * Covers the connectors API for each supported database kind, and the connector limits that apply
 * once the Free licence takes over. The CRUD theory walks one connector through creation, a
 * refused duplicate label, label suggestion, listing, update, connection test, the full record, a
 * failing test after a bad password, and deletion. The discovery theory asks a server for its
 * databases and creates connectors for picked names, with a prefix and a suffix.
 * ConnectorLicenceTests expires the trial and checks which calls answer 402 and which connectors
 * stay active.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DbTools.Tests;

public class ConnectorsTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Theory]
    [InlineData("Postgres")]
    [InlineData("MariaDb")]
    [InlineData("MySql")]
    [InlineData("Sqlite")]
    public async Task Create_Read_Update_Test_Full_Delete(string kind)
    {
        using var c = await fx.App.LoginAsync();
        var db = await DbServers.NewAsync(kind);
        var label = "crud " + kind;
        // allowWrites starts false so that the later update can be seen to turn it on.
        var id = await DbServers.CreateConnectorAsync(c, label, db, allowWrites: false);
        // All other fields are empty, yet the answer is exactly 400 with the error "label already
        // exists".
        var dup = await c.PostAsJsonAsync("/api/connectors", new { label, dbKind = kind, host = "", database = "", username = "", password = "", allowWrites = false });
        Assert.Equal("BadRequest label already exists", $"{dup.StatusCode} {(await AppInstance.JsonAsync(dup)).GetProperty("error")}");
        // With the label taken, next-label suggests the base followed by " 1".
        var next = await AppInstance.JsonAsync(await c.GetAsync("/api/connectors/next-label?base=" + Uri.EscapeDataString(label)));
        Assert.Equal(label + " 1", next.GetProperty("label").GetString());

        var row = (await AppInstance.JsonAsync(await c.GetAsync("/api/connectors"))).EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
        // The list shows the kind, marks the new connector active, and has no password property at
        // all.
        Assert.Equal($"{kind} True False", $"{row.GetProperty("dbKind")} {row.GetProperty("active")} {row.TryGetProperty("password", out _)}");
        // The PUT sends only label and allowWrites. The detail read afterwards still shows the
        // database, so fields missing from the body are left as they were.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/connectors/{id}", new { label = label + " renamed", allowWrites = true })).StatusCode);
        var detail = await AppInstance.JsonAsync(await c.GetAsync($"/api/connectors/{id}"));
        Assert.Equal($"{label} renamed True {db.Database}", $"{detail.GetProperty("label")} {detail.GetProperty("allowWrites")} {detail.GetProperty("database")}");

        var test = await AppInstance.JsonAsync(await c.PostAsync($"/api/connectors/{id}/test", null));
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        var full = await AppInstance.JsonAsync(await c.GetAsync($"/api/connectors/{id}/full"));
        // Unlike the list, the full record gives back the password; a null one compares equal to
        // an empty string.
        Assert.Equal(db.Password, full.GetProperty("password").GetString() ?? "");
        // The wrong password is only tried on server kinds; the test makes no claim for SQLite.
        if (kind != "Sqlite")
        {
            // Only the password changes, and the test endpoint then reports ok as false in its
            // body.
            await c.PutAsJsonAsync($"/api/connectors/{id}", new { password = "wrong" });
            Assert.False((await AppInstance.JsonAsync(await c.PostAsync($"/api/connectors/{id}/test", null))).GetProperty("ok").GetBoolean());
        }
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/connectors/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/connectors/{id}")).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MariaDb")]
    public async Task Discover_ListsTheServersDatabases_AndCreatesConnectorsFromThePicked(string kind)
    {
        using var c = await fx.App.LoginAsync();
        var db = await DbServers.NewAsync(kind);
        // Server address and credentials without a database; discovery lists the databases this
        // login can see.
        var server = new { dbKind = kind, host = db.Host, port = db.Port, username = db.User, password = db.Password };
        var found = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/connectors/discover", server));
        var names = found.GetProperty("databases").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Contains(db.Database, names);
        // System databases of MariaDB and PostgreSQL must be filtered out of the list.
        Assert.DoesNotContain(names, n => n is "information_schema" or "mysql" or "template0");

        // The label is the prefix, the database and the trimmed suffix, with or without spaces
        // between them. For kind Postgres and database d, " copy " gives "Postgres d copy" with
        // spaces and "Postgresdcopy" without.
        foreach (var (spaces, expected) in new[] { (true, $"{kind} {db.Database} copy"), (false, $"{kind}{db.Database}copy") })
        {
            await c.PostAsJsonAsync("/api/connectors/discover/create",
                new { server.dbKind, server.host, server.port, server.username, server.password, databases = new[] { db.Database }, prefix = kind, suffix = " copy ", spacesBetween = spaces });
            // Single also requires that each pass made exactly one connector with that label.
            var row = (await AppInstance.JsonAsync(await c.GetAsync("/api/connectors"))).EnumerateArray().Single(x => x.GetProperty("label").GetString() == expected);
            Assert.Equal(db.Database, row.GetProperty("database").GetString());
            // The created connector's test succeeds, so it carries the server's address and
            // credentials.
            var test = await AppInstance.JsonAsync(await c.PostAsync($"/api/connectors/{row.GetProperty("id")}/test", null));
            Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        }
    }
}

/// <summary>Connector limits of the Free licence, reached when the trial runs out.</summary>
public class ConnectorLicenceTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task Free_RefusesMoreConnectors_AndConnectorsPastTheLimitAreInactive()
    {
        using var c = await fx.App.LoginAsync();
        var ids = new List<Guid>();
        // Three SQLite connectors are made while the trial still runs.
        for (var i = 0; i < 3; i++) ids.Add(await DbServers.CreateConnectorAsync(c, $"lic {i}", DbServers.NewSqlite()));

        // Once the trial is written as expired, DELETE /api/license answers with the Free tier.
        fx.App.WriteExpiredTrial();
        Assert.Equal("Free", (await AppInstance.JsonAsync(await c.DeleteAsync("/api/license"))).GetProperty("tier").GetString());

        // Both a fourth connector and a bulk create of a single database answer 402.
        var fourth = await c.PostAsJsonAsync("/api/connectors", new { label = "lic 3", dbKind = "Sqlite", host = "", database = "x.db", username = "", password = "", allowWrites = false });
        Assert.Equal(HttpStatusCode.PaymentRequired, fourth.StatusCode);
        var many = await c.PostAsJsonAsync("/api/connectors/discover/create", new { dbKind = "Postgres", host = "h", username = "u", password = "p", databases = new[] { "a" } });
        Assert.Equal(HttpStatusCode.PaymentRequired, many.StatusCode);

        var list = await AppInstance.JsonAsync(await c.GetAsync("/api/connectors"));
        // Of the three connectors, made in order, the first two stay active and the third does
        // not, both in the list and in its detail.
        Assert.Equal("True True False", string.Join(" ", ids.Select(id => list.EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id).GetProperty("active"))));
        Assert.False((await AppInstance.JsonAsync(await c.GetAsync($"/api/connectors/{ids[2]}"))).GetProperty("active").GetBoolean());

        // The inactive connector can neither run queries nor load its explorer schema, both 402,
        // while an active one still queries.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await DbServers.RunAsync(c, ids[2], "select 1")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await c.GetAsync($"/api/explorer/schema/{ids[2]}")).StatusCode);
        await DbServers.QueryAsync(c, ids[1], "select 1");
    }
}
