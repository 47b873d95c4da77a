/*
 * Tests the settings area. One test checks that non-admins are refused on admin routes. Others
 * cover security policies saved per scope and read back, SSH command evaluation by
 * SecurityPolicyService on a private SQLite file, audit-log filtering with per-user scoping, and
 * the bulk password update. All but the evaluation test use the shared AppFixture app. Audit and
 * bulk-password data are seeded straight into its database context.
 */
using System.Net;
using System.Net.Http.Json;
using DbTools.Auth;
using DbTools.Connectors;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Tests;

public class SettingsTests(AppFixture fx) : IClassFixture<AppFixture>
{
    /// <summary>A signed-in user with role "user", asking for 403 answers as the pages do.</summary>
    private async Task<(HttpClient client, string id)> NonAdminAsync(string name)
    {
        var id = await fx.App.AddUserAsync(name, name + "-pass");
        var c = await fx.App.LoginAsync(name, name + "-pass");
        c.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        // The caller owns the returned client and disposes it, as the tests do with a using
        // variable.
        return (c, id);
    }

    [Fact]
    public async Task NonAdmin_GetsForbidden_OnAdminRoutes()
    {
        var (c, _) = await NonAdminAsync("dave");
        using var _c = c;
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/settings/config")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/config", new Dictionary<string, string> { ["Port"] = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/settings/policies")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/policies", new { scope = "Global", allowedRules = new string[0], enforceStrictAllowlist = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/bulk-password", new { newPassword = "x", targetConnectors = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/search", new { enabled = false })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/search/test", new { baseUrl = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/settings/ollama/test", new { baseUrl = "" })).StatusCode);
        using var admin = await fx.App.LoginAsync();
        // The admin still reads Port as "8889", which shows the refused POST with Port "1" did not
        // change it.
        Assert.Equal("8889", (await AppInstance.JsonAsync(await admin.GetAsync("/api/settings/config"))).GetProperty("Port").GetString());
    }

    [Fact]
    public async Task Policies_GlobalUserAndTarget_AreUpsertedAndReadBack()
    {
        using var c = await fx.App.LoginAsync();
        // A fresh Guid keeps this Target policy apart from any other in the shared app.
        var tunnel = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/policies", new { scope = "Global", allowedRules = new[] { "ls *" }, enforceStrictAllowlist = false })).StatusCode);
        await c.PostAsJsonAsync("/api/settings/policies", new { scope = "User", targetId = "user-1", allowedRules = new[] { "uptime" }, enforceStrictAllowlist = true });
        await c.PostAsJsonAsync("/api/settings/policies", new { scope = "Target", targetId = tunnel, allowedRules = new[] { "df -h" }, enforceStrictAllowlist = true });
        // A second Global post updates the first one rather than adding a row, so the list holds
        // three policies.
        await c.PostAsJsonAsync("/api/settings/policies", new { scope = "Global", allowedRules = new[] { "ls *", "regex:^cat " }, enforceStrictAllowlist = true });

        var list = (await AppInstance.JsonAsync(await c.GetAsync("/api/settings/policies"))).EnumerateArray().ToList();
        Assert.Equal(3, list.Count);
        var global = list.Single(p => p.GetProperty("scope").GetString() == "Global");
        Assert.True(global.GetProperty("enforceStrictAllowlist").GetBoolean());
        // The rules come back as one JSON string, and the strict flag comes from the latest post.
        Assert.Equal("[\"ls *\",\"regex:^cat \"]", global.GetProperty("allowedRulesJson").GetString());
        Assert.Equal("user-1", list.Single(p => p.GetProperty("scope").GetString() == "User").GetProperty("targetId").GetString());
        // No request sent a category, yet the Target policy is expected to carry SshCommand.
        Assert.Equal("SshCommand", list.Single(p => p.GetProperty("targetId").GetString() == tunnel).GetProperty("category").GetString());
    }

    /// <summary>SecurityPolicyService in this process, on a database of its own.</summary>
    [Fact]
    public async Task EvaluateSshCommand_TargetOverUserOverGlobal_WildcardsRegexAndStrictAllowlist()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("dbtools-policy-").FullName, "p.db");
        // Pooling is off so that no pooled connection holds the temporary file after the context
        // is disposed.
        await using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={file};Pooling=False").Options);
        await db.Database.EnsureCreatedAsync();
        var svc = new SecurityPolicyService(db);
        var tunnel = Guid.NewGuid();
        // When no target is given, each call uses a new Guid, so no Target policy can match.
        async Task<bool> Allowed(string user, string cmd, Guid? t = null) => (await svc.EvaluateSshCommandAsync(user, t ?? Guid.NewGuid(), cmd)).Allowed;

        Assert.True(await Allowed("u1", "rm -rf /"));   // no policy
        db.SecurityPolicies.Add(new SecurityPolicy { Scope = "Global", EnforceStrictAllowlist = true, AllowedRulesJson = "[\"systemctl status *\",\"regex:^docker (ps|images)$\"]" });
        await db.SaveChangesAsync();
        // Matching ignores case and surrounding spaces, so this fits the wildcard rule "systemctl
        // status *".
        Assert.True(await Allowed("u1", "  SYSTEMCTL status nginx "));
        // A prefix that matches still fails when a second command is chained after it.
        Assert.False(await Allowed("u1", "systemctl status nginx; rm -rf /"));
        // Command substitution is refused even though the text fits the wildcard.
        Assert.False(await Allowed("u1", "systemctl status $(id)"));
        Assert.True(await Allowed("u1", "docker images"));
        // The regex is anchored to docker ps or docker images, so docker rm does not match.
        Assert.False(await Allowed("u1", "docker rm web"));
        // A blank command passes under the strict Global policy.
        Assert.True(await Allowed("u1", "   "));

        db.SecurityPolicies.Add(new SecurityPolicy { Scope = "User", TargetId = "u1", EnforceStrictAllowlist = false });
        db.SecurityPolicies.Add(new SecurityPolicy { Scope = "Target", TargetId = tunnel.ToString(), EnforceStrictAllowlist = true, AllowedRulesJson = "[]" });
        await db.SaveChangesAsync();
        Assert.True(await Allowed("u1", "docker rm web"));          // User (not strict) over Global
        Assert.False(await Allowed("u2", "docker rm web"));         // Global
        var r = await svc.EvaluateSshCommandAsync("u1", tunnel, "docker ps");   // Target: strict, no rules
        Assert.False(r.Allowed);
        Assert.Contains("no allowed patterns", r.Reason);
    }

    [Fact]
    public async Task AuditLog_FiltersByCategoryAndStatus_NonAdminSeesOnlyOwnRows()
    {
        using var c = await fx.App.LoginAsync();
        var adminId = (await AppInstance.JsonAsync(await c.GetAsync("/api/auth/me"))).GetProperty("id").GetString()!;
        var (erin, erinId) = await NonAdminAsync("erin");
        using var _e = erin;
        // The block disposes the context before any HTTP call. The service writes the four rows
        // through it.
        await using (var db = fx.App.Db())
        {
            var log = new SecurityPolicyService(db);
            await log.LogAuditAsync("SshCommand", adminId, "admin", null, "t", "h", "ls", "Allowed");
            await log.LogAuditAsync("SshCommand", adminId, "admin", null, "t", "h", "rm -rf /", "Blocked");
            await log.LogAuditAsync("SshCommand", erinId, "erin", null, "t", "h", "uptime", "Allowed");
            await log.LogAuditAsync("SftpUpload", erinId, "erin", null, "t", "h", "put a.txt", "Allowed");
        }
        async Task<List<string?>> Rows(HttpClient client, string query) =>
            (await AppInstance.JsonAsync(await client.GetAsync("/api/settings/audit-logs" + query))).EnumerateArray().Select(l => l.GetProperty("actionText").GetString()).ToList();

        Assert.Equal(4, (await Rows(c, "")).Count);
        Assert.Equal(3, (await Rows(c, "?category=SshCommand")).Count);
        // Only the admin's rm -rf / row carries the Blocked status.
        Assert.Equal(["rm -rf /"], await Rows(c, "?status=Blocked"));
        Assert.Equal(["put a.txt"], await Rows(c, "?category=SftpUpload&status=Allowed"));
        // limit caps the number of rows returned.
        Assert.Equal(2, (await Rows(c, "?limit=2")).Count);
        // erin sees only her own two rows, across both categories. They are sorted because the
        // order is not asserted.
        Assert.Equal(["put a.txt", "uptime"], (await Rows(erin, "")).Order());
        Assert.Equal(["uptime"], await Rows(erin, "?category=SshCommand"));
    }

    [Fact]
    public async Task BulkPassword_SetsMatchingConnectorsAndTunnels()
    {
        using var c = await fx.App.LoginAsync();
        // The second hit pads and changes the case of the host and username, so the filters must
        // match without regard to case or surrounding spaces.
        var hits = new[] { new Connector { Label = "hit", Host = "db1", Username = "app" }, new Connector { Label = "hit2", Host = " DB1 ", Username = "APP" } };
        // Each miss differs in exactly one filter, either the host or the username.
        var misses = new[] { new Connector { Label = "other host", Host = "db2", Username = "app" }, new Connector { Label = "other user", Host = "db1", Username = "ro" } };
        var tunnelHit = new SshTunnel { Label = "t1", Host = "db1", Username = "app" };
        var tunnelMiss = new SshTunnel { Label = "t2", Host = "db9", Username = "app" };
        await using (var db = fx.App.Db())
        {
            db.Connectors.AddRange(hits.Concat(misses));
            db.SshTunnels.AddRange(tunnelHit, tunnelMiss);
            await db.SaveChangesAsync();
        }

        // A blank password is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/settings/bulk-password", new { newPassword = " ", targetConnectors = true })).StatusCode);
        // A request that selects neither connectors nor tunnels is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/settings/bulk-password", new { newPassword = "x" })).StatusCode);
        var r = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/bulk-password",
            new { newPassword = "n3w-Secret", targetConnectors = true, targetSshTunnels = true, usernameFilter = "app", hostFilter = "db1" }));
        Assert.Equal(2, r.GetProperty("updatedConnectors").GetInt32());
        Assert.Equal(1, r.GetProperty("updatedTunnels").GetInt32());

        await using var check = fx.App.Db();
        // Only the two hits may gain a stored password. The list holds labels.
        var protectedIds = await check.Connectors.Where(x => x.PasswordProtected != null).Select(x => x.Label).ToListAsync();
        Assert.Equal(["hit", "hit2"], protectedIds.Order());
        Assert.NotNull((await check.SshTunnels.FindAsync(tunnelHit.Id))!.PasswordProtected);
        Assert.Null((await check.SshTunnels.FindAsync(tunnelMiss.Id))!.PasswordProtected);
    }
}
