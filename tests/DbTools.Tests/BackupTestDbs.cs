using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace DbTools.Tests;

/// <summary>
/// Two throwaway databases on one engine (PostgreSQL and MariaDB from tests/run, or SQLite files):
/// src with three rows in items, dst empty. Dropped on dispose.
/// </summary>
internal sealed class TestDbs : IAsyncDisposable
{
    public string Kind { get; }
    public string Tag { get; } = Guid.NewGuid().ToString("N")[..8];
    public string Dir { get; } = Directory.CreateTempSubdirectory("dbtools-bk-").FullName;

    private TestDbs(string kind) => Kind = kind;

    public static async Task<TestDbs> CreateAsync(string kind)
    {
        var t = new TestDbs(kind);
        if (kind != "Sqlite")
            foreach (var w in new[] { "src", "dst" }) await t.RunAsync(null, $"CREATE DATABASE {t.Name(w)}");
        await t.ExecAsync("src", "CREATE TABLE items (id INT PRIMARY KEY, name VARCHAR(20)); INSERT INTO items VALUES (1,'a'),(2,'b'),(3,'c')");
        return t;
    }

    /// <summary>Database name, or file path for SQLite.</summary>
    public string Name(string which) => Kind == "Sqlite" ? Path.Combine(Dir, which + ".db") : $"bk_{which}_{Tag}";

    /// <summary>The POST /api/connectors body for one of the two databases.</summary>
    public Dictionary<string, object?> Body(string which, string label) => Kind == "Sqlite"
        ? new() { ["label"] = label, ["dbKind"] = Kind, ["database"] = Name(which), ["host"] = "", ["username"] = "", ["password"] = "" }
        : new() { ["label"] = label, ["dbKind"] = Kind, ["database"] = Name(which), ["host"] = Srv("HOST"),
                  ["port"] = int.Parse(Srv("PORT")), ["username"] = Srv("USER"), ["password"] = Srv("PASSWORD") };

    public Task ExecAsync(string which, string sql) => RunAsync(Name(which), sql);

    public async Task<long> CountAsync(string which, string sql = "SELECT COUNT(*) FROM items")
    {
        await using var c = Open(Name(which));
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    private async Task RunAsync(string? db, string sql)
    {
        await using var c = Open(db);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>db null is the server's own test database.</summary>
    public DbConnection Open(string? db)
    {
        var server = $"Host={Srv("HOST")};Port={Srv("PORT")};Username={Srv("USER")};Password={Srv("PASSWORD")};Database={db ?? Srv("DATABASE")};Pooling=false";
        DbConnection c = Kind switch
        {
            "Postgres" => new NpgsqlConnection(server),
            "MariaDb" => new MySqlConnection(server),
            _ => new SqliteConnection($"Data Source={db};Pooling=False"),
        };
        c.Open();
        return c;
    }

    /// <summary>The server's address setting from tests/run; missing means the test fails.</summary>
    private string Srv(string part)
    {
        var name = (Kind == "Postgres" ? "TEST_PG_" : "TEST_MARIADB_") + part;
        return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests through tests/run");
    }

    public async ValueTask DisposeAsync()
    {
        if (Kind != "Sqlite")
            foreach (var w in new[] { "src", "dst" })
                try { await RunAsync(null, $"DROP DATABASE IF EXISTS {Name(w)}" + (Kind == "Postgres" ? " WITH (FORCE)" : "")); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>The backup, restore and sync calls the page makes.</summary>
internal static class BackupApi
{
    public static async Task<JsonElement> OkJson(HttpResponseMessage r)
    {
        var j = await AppInstance.JsonAsync(r);
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {j}");
        return j;
    }

    public static async Task<Guid> ConnectorAsync(HttpClient c, object body) =>
        (await OkJson(await c.PostAsJsonAsync("/api/connectors", body))).GetProperty("id").GetGuid();

    /// <summary>Queues a backup and returns the run once it has succeeded.</summary>
    public static async Task<JsonElement> BackupAsync(HttpClient c, Guid connector, string mode, string compression)
    {
        var queued = await OkJson(await c.PostAsJsonAsync($"/api/backups/connectors/{connector}", new { mode, compression }));
        return await EndedAsync(c, $"/api/backups/runs/{queued.GetProperty("runId")}", "Succeeded");
    }

    /// <summary>The restore run a restore call queued, once it has succeeded.</summary>
    public static async Task<JsonElement> RestoredAsync(HttpClient c, HttpResponseMessage queued) =>
        await EndedAsync(c, $"/api/restore/runs/{(await OkJson(queued)).GetProperty("id")}", "Succeeded");

    /// <summary>Polls a run until it is neither Pending nor Running (two minutes at most) and checks its status.</summary>
    public static async Task<JsonElement> EndedAsync(HttpClient c, string url, string expected)
    {
        JsonElement run = default;
        await Until(async () =>
        {
            run = (await OkJson(await c.GetAsync(url))).GetProperty("run");
            return run.GetProperty("status").GetString() is not ("Pending" or "Running");
        }, 120, 300, () => run.ToString());
        Assert.True(run.GetProperty("status").GetString() == expected, run.ToString());
        return run;
    }

    public static async Task Until(Func<Task<bool>> done, int seconds, int pollMs = 1000, Func<string>? state = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done())
        {
            Assert.True(DateTime.UtcNow < deadline, $"not reached within {seconds} s: {state?.Invoke()}");
            await Task.Delay(pollMs);
        }
    }
}
