/*
 * Shared helpers and tests for SSH tunnels: CRUD, connection tests with a password or a key file,
 * and a Postgres connector reached through a tunnel. Ssh reads the sshd and database settings from
 * environment variables, builds tunnel request bodies, and creates tunnels through the API. It
 * throws when a variable is missing. Each test signs in as the admin and works with tunnels it
 * creates itself.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DbTools.Tests;

/// <summary>The sshd (and PostgreSQL) that tests/run starts, and tunnels to it.</summary>
internal static class Ssh
{
    /// <summary>
    /// Every tunnel helper depends on these variables, so a missing one fails fast with a message
    /// instead of sending a null host or port.
    /// </summary>
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests with tests/run, which starts sshd and the databases");

    public static object PasswordTunnel(string label, string? password = null) => new
    {
        label, host = Env("TEST_SSH_HOST"), port = int.Parse(Env("TEST_SSH_PORT")),
        username = Env("TEST_SSH_USER"), password = password ?? Env("TEST_SSH_PASSWORD"),
    };

    public static async Task<Guid> CreateAsync(HttpClient c, object tunnel)
    {
        var r = await c.PostAsJsonAsync("/api/ssh-tunnels", tunnel);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // Creation must return 200, and the new tunnel's id is read from the response body.
        return (await AppInstance.JsonAsync(r)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// A null body is sent as an empty JSON object, so POST-only actions such as /test need no
    /// argument.
    /// </summary>
    public static async Task<JsonElement> PostAsync(HttpClient c, string url, object? body = null) =>
        await AppInstance.JsonAsync(await c.PostAsJsonAsync(url, body ?? new { }));
}

public class SshTunnelTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task Tunnels_CreateReadUpdateDelete_WithoutSecrets()
    {
        using var c = await fx.App.LoginAsync();
        var id = await Ssh.CreateAsync(c, new { label = "crud", host = "ssh.test", username = "u1", password = "p1", privateKeyPath = "/k" });

        var one = await AppInstance.JsonAsync(await c.GetAsync($"/api/ssh-tunnels/{id}"));
        // No port was sent, so 22 is stored. The password is written but never returned.
        Assert.Equal(22, one.GetProperty("port").GetInt32());
        Assert.Equal("/k", one.GetProperty("privateKeyPath").GetString());
        Assert.False(one.TryGetProperty("password", out _));
        // A body with only a label and a host is rejected because it has no username.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/ssh-tunnels", new { label = "crud", host = "h" })).StatusCode);

        // Null fields stay as they are.
        Assert.Equal(HttpStatusCode.OK, (await c.PutAsJsonAsync($"/api/ssh-tunnels/{id}", new { label = "crud2", port = 2222 })).StatusCode);
        var list = await AppInstance.JsonAsync(await c.GetAsync("/api/ssh-tunnels"));
        var row = list.EnumerateArray().Single(t => t.GetProperty("id").GetGuid() == id);
        Assert.Equal(("crud2", "ssh.test", 2222, "u1"), (row.GetProperty("label").GetString(), row.GetProperty("host").GetString(),
            row.GetProperty("port").GetInt32(), row.GetProperty("username").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/ssh-tunnels/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/ssh-tunnels/{id}")).StatusCode);
    }

    [Fact]
    public async Task Test_RightPasswordConnects_WrongPasswordFails_KeyFileWithPassphraseConnects()
    {
        using var c = await fx.App.LoginAsync();
        var id = await Ssh.CreateAsync(c, Ssh.PasswordTunnel("pw"));
        Assert.True((await Ssh.PostAsync(c, $"/api/ssh-tunnels/{id}/test")).GetProperty("ok").GetBoolean());

        // Only the password changes. The next /test then reports failure with a non-empty message
        // instead of an error status.
        await c.PutAsJsonAsync($"/api/ssh-tunnels/{id}", new { password = "wrong-password" });
        var bad = await Ssh.PostAsync(c, $"/api/ssh-tunnels/{id}/test");
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(bad.GetProperty("message").GetString()!);

        var key = await Ssh.CreateAsync(c, new
        {
            label = "key", host = Ssh.Env("TEST_SSH_HOST"), port = int.Parse(Ssh.Env("TEST_SSH_PORT")), username = Ssh.Env("TEST_SSH_KEY_USER"),
            privateKeyPath = Ssh.Env("TEST_SSH_KEY_PATH"), passphrase = Ssh.Env("TEST_SSH_KEY_PASSPHRASE"),
        });
        var ok = await Ssh.PostAsync(c, $"/api/ssh-tunnels/{key}/test");
        // The response is passed as the assertion message so a failed key login shows the server's
        // reason.
        Assert.True(ok.GetProperty("ok").GetBoolean(), ok.ToString());
    }

    [Fact]
    public async Task PostgresConnectorThroughTunnel_TestDiscoverAndQuery_GoThroughSshd()
    {
        using var c = await fx.App.LoginAsync();
        var tunnel = await Ssh.CreateAsync(c, Ssh.PasswordTunnel("pg-tunnel"));
        var pg = new
        {
            label = "pg via ssh", dbKind = "Postgres", host = "127.0.0.1", port = int.Parse(Ssh.Env("TEST_PG_PORT")),
            database = Ssh.Env("TEST_PG_DATABASE"), username = Ssh.Env("TEST_PG_USER"), password = Ssh.Env("TEST_PG_PASSWORD"),
            allowWrites = false, sshTunnelId = tunnel,
        };
        var conn = (await Ssh.PostAsync(c, "/api/connectors", pg)).GetProperty("id").GetGuid();

        var test = await Ssh.PostAsync(c, $"/api/connectors/{conn}/test");
        Assert.True(test.GetProperty("ok").GetBoolean(), test.ToString());
        var dbs = await Ssh.PostAsync(c, "/api/connectors/discover", pg);
        Assert.True(dbs.TryGetProperty("databases", out var names), dbs.ToString());
        Assert.Contains(Ssh.Env("TEST_PG_DATABASE"), names.EnumerateArray().Select(d => d.GetString()));
        var q = await Ssh.PostAsync(c, "/api/explorer/query", new { connectorId = conn, sql = "SELECT current_database() AS db, 6 * 7 AS n" });
        // Row 0, column 1 is the "n" column, 6 × 7 = 42.
        Assert.Equal(42, q.GetProperty("result").GetProperty("rows")[0][1].GetInt32());

        // With a wrong SSH password the same connector no longer reaches the database.
        await c.PutAsJsonAsync($"/api/ssh-tunnels/{tunnel}", new { password = "wrong-password" });
        Assert.False((await Ssh.PostAsync(c, $"/api/connectors/{conn}/test")).GetProperty("ok").GetBoolean());
        // Once the tunnel fails, the connector test reports not ok, and a query against it returns
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/explorer/query", new { connectorId = conn, sql = "SELECT 1" })).StatusCode);
    }
}
