using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;
using Npgsql;

namespace DbTools.Tests;

/// <summary>A database on one of the servers tests/run starts (or a SQLite file), as a connector names it.</summary>
public record TestDb(string Kind, string Host, int? Port, string User, string Password, string Database);

/// <summary>A database of its own for each test on the servers of tests/run; connector and explorer calls.</summary>
public static class DbServers
{
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
        : throw new InvalidOperationException($"{name} is not set: run the tests with tests/run, which starts the database servers.");

    private static string NewName() => "t_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>A new empty database: on the PostgreSQL server, on the MariaDB server (kind MariaDb or MySql), or a SQLite file.</summary>
    public static async Task<TestDb> NewAsync(string kind)
    {
        if (kind == "Sqlite") return NewSqlite();
        var v = kind == "Postgres" ? "TEST_PG_" : "TEST_MARIADB_";
        var db = new TestDb(kind, Env(v + "HOST"), int.Parse(Env(v + "PORT")), Env(v + "USER"), Env(v + "PASSWORD"), NewName());
        var cs = $"Host={db.Host};Port={db.Port};Username={db.User};Password={db.Password}";
        await using System.Data.Common.DbConnection conn = kind == "Postgres" ? new NpgsqlConnection(cs + ";Database=" + Env(v + "DATABASE")) : new MySqlConnection(cs);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE DATABASE " + db.Database;
        await cmd.ExecuteNonQueryAsync();
        return db;
    }

    public static Task<TestDb> NewPgAsync() => NewAsync("Postgres");
    public static Task<TestDb> NewMariaAsync(string kind = "MariaDb") => NewAsync(kind);
    public static TestDb NewSqlite() => new("Sqlite", "", null, "", "", Path.Combine(Path.GetTempPath(), NewName() + ".db"));

    /// <summary>Creates a connector through the API and returns its id.</summary>
    public static async Task<Guid> CreateConnectorAsync(HttpClient c, string label, TestDb db, bool allowWrites = true)
    {
        var r = await c.PostAsJsonAsync("/api/connectors", new
        {
            label, dbKind = db.Kind, host = db.Host, port = db.Port, database = db.Database,
            username = db.User, password = db.Password, allowWrites,
        });
        var body = await AppInstance.JsonAsync(r);
        Assert.True(r.StatusCode == HttpStatusCode.OK, body.ToString());
        return body.GetProperty("id").GetGuid();
    }

    /// <summary>Runs SQL through the explorer and returns the response.</summary>
    public static Task<HttpResponseMessage> RunAsync(HttpClient c, Guid connectorId, string sql, int? maxRows = null) =>
        c.PostAsJsonAsync("/api/explorer/query", new { connectorId, sql, maxRows });

    /// <summary>Runs SQL through the explorer, expecting success; returns the query result.</summary>
    public static async Task<JsonElement> QueryAsync(HttpClient c, Guid connectorId, string sql, int? maxRows = null)
    {
        var r = await RunAsync(c, connectorId, sql, maxRows);
        var body = await AppInstance.JsonAsync(r);
        Assert.True(r.StatusCode == HttpStatusCode.OK, sql + "\n" + body);
        return body;
    }

    /// <summary>The rows of a query response as JSON text.</summary>
    public static string Rows(JsonElement body) => body.GetProperty("result").GetProperty("rows").GetRawText();
}
