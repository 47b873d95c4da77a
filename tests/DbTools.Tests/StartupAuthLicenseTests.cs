/*
 * Tests startup, sign-in, licensing, the backup-folder migration and the desktop gate. Tests on
 * the shared AppFixture check a fresh data folder's seeded settings, cookie and bearer sign-in
 * with page redirects, and the trial license over HTTP. The template test runs the app as one-shot
 * processes with --seed-template and --verify-pristine and reads the SQLite files directly.
 * FreeLicenseTests uses a fixture that reports the Free tier, and also drives LicenseService
 * in-process by rewriting files under AppData.Root. The migration and DesktopGate tests build
 * their own service provider or web host.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using DbTools.Auth;
using DbTools.Backups;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PolyStudio;

namespace DbTools.Tests;

public class StartupAuthLicenseTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task NewDataFolder_IsMigratedSeededAndServesLogin()
    {
        Assert.True(File.Exists(fx.App.DbPath));
        // Opened read-only so the check cannot change the running app's database.
        using (var conn = new SqliteConnection($"Data Source={fx.App.DbPath};Mode=ReadOnly"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'Port'";
            Assert.Equal("8889", cmd.ExecuteScalar());
        }
        using var c = fx.App.Anonymous();
        var login = await c.GetAsync("/Login");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Contains("/api/auth/login", await login.Content.ReadAsStringAsync());
        var index = await c.GetAsync("/Index");
        // Without a session, a page request is redirected to /Login instead of being refused.
        Assert.Equal(HttpStatusCode.Redirect, index.StatusCode);
        Assert.Equal("/Login", index.Headers.Location?.ToString());
    }

    [Fact]
    public async Task SignInWithCookie_BearerToken_WrongPassword_SignOut()
    {
        using var c = fx.App.Anonymous();
        var bad = await c.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);

        var ok = await c.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = "admin123" });
        var body = await AppInstance.JsonAsync(ok);
        Assert.Equal("admin", body.GetProperty("user").GetProperty("role").GetString());
        var me = await AppInstance.JsonAsync(await c.GetAsync("/api/auth/me"));
        Assert.Equal("admin", me.GetProperty("userName").GetString());
        // The same client now reaches /Index, so the login response set a session cookie that this
        // client sends back.
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/Index")).StatusCode);

        // A fresh client with no cookies, authenticated only by the token from the login body.
        using var bearer = new HttpClient { BaseAddress = new Uri(fx.App.BaseUrl) };
        bearer.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", body.GetProperty("token").GetString());
        Assert.Equal(HttpStatusCode.OK, (await bearer.GetAsync("/api/license")).StatusCode);

        // After logout the cookie no longer authenticates: /api/auth/me stops returning 200 and
        // pages redirect again.
        await c.PostAsync("/api/auth/logout", null);
        Assert.NotEqual(HttpStatusCode.OK, (await c.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await c.GetAsync("/Index")).StatusCode);
    }

    [Fact]
    public async Task FirstStart_IsTrial_MadeUpKeyIsRefused_DeleteAnswersTier()
    {
        using var c = await fx.App.LoginAsync();
        var lic = await AppInstance.JsonAsync(await c.GetAsync("/api/license"));
        Assert.Equal("Trial", lic.GetProperty("tier").GetString());
        Assert.Equal(14, lic.GetProperty("trialDaysLeft").GetInt32());

        // A key the server cannot verify is refused with 400 and leaves the tier at Trial.
        var fake = await c.PostAsJsonAsync("/api/license", new { key = "eyJsaWNlbnNlZFRvIjoibWUifQ.c2lnbmF0dXJl" });
        Assert.Equal(HttpStatusCode.BadRequest, fake.StatusCode);
        Assert.Equal("Trial", (await AppInstance.JsonAsync(await c.GetAsync("/api/license"))).GetProperty("tier").GetString());

        // DELETE answers with the license state, which is still Trial because no key was
        // installed.
        var del = await AppInstance.JsonAsync(await c.DeleteAsync("/api/license"));
        Assert.Equal("Trial", del.GetProperty("tier").GetString());
    }

    [Fact]
    public async Task SeedTemplate_IsPristine_AndVerifyPristineRejectsAUsedDatabase()
    {
        var dir = Directory.CreateTempSubdirectory("dbtools-template-").FullName;
        var template = Path.Combine(dir, "template.db");
        var (code, output) = await AppInstance.RunOnceAsync(dir, "--seed-template", "--db", template);
        Assert.True(code == 0, output);
        // Seeding must not create a trial record in the data folder.
        Assert.False(File.Exists(Path.Combine(dir, "secrets", "trial.json")));

        var again = await AppInstance.RunOnceAsync(dir, "--seed-template", "--db", template);
        // Seeding is refused, with a non-zero exit, when the target file already exists.
        Assert.NotEqual(0, again.ExitCode);

        Assert.Equal(0, (await AppInstance.RunOnceAsync(dir, "--verify-pristine", template)).ExitCode);
        string JwtKey(string db)
        {
            // Pooling=False releases the file on dispose instead of keeping it in
            // Microsoft.Data.Sqlite's pool, before the next process opens it.
            using var k = new SqliteConnection($"Data Source={db};Mode=ReadOnly;Pooling=False");
            k.Open();
            using var cmd = k.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'Jwt:Key'";
            return (string)cmd.ExecuteScalar()!;
        }
        Assert.NotEqual(JwtKey(fx.App.DbPath), JwtKey(template));   // each database seeds its own signing key

        using (var conn = new SqliteConnection($"Data Source={template};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Any Connectors row marks the database as used. verify-pristine then exits 1, and it
            // exits 1 for a missing file too.
            cmd.CommandText = "INSERT INTO Connectors (Id, Label, DbKind, AllowWrites, ScheduleEnabled, ScheduleMode, ScheduleCompression) VALUES ($id, 'used', 4, 0, 0, 0, 1)";
            cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString().ToUpperInvariant());
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(1, (await AppInstance.RunOnceAsync(dir, "--verify-pristine", template)).ExitCode);
        Assert.Equal(1, (await AppInstance.RunOnceAsync(dir, "--verify-pristine", Path.Combine(dir, "missing.db"))).ExitCode);
    }

    /// <summary>DbSeeder's move of flat backup files into user folders, in this process.</summary>
    [Fact]
    public async Task BackupFolderMigration_AMoveThatFails_KeepsThePathsOfTheFilesMovedBefore()
    {
        var dir = Directory.CreateTempSubdirectory("dbtools-migrate-").FullName;
        var root = Path.Combine(dir, "backups");
        Directory.CreateDirectory(root);
        // A private SQLite file and provider, so the migration runs in this process without
        // touching the fixture's app.
        var sp = new ServiceCollection().AddDbContext<AppDbContext>(o => o.UseSqlite($"Data Source={dir}/m.db;Pooling=False")).BuildServiceProvider();
        var db = sp.GetRequiredService<AppDbContext>();
        await db.Database.EnsureCreatedAsync();
        var connector = Guid.NewGuid();
        foreach (var (id, file) in new[] { (1, "a.sql"), (2, "b.sql") })
        {
            File.WriteAllText(Path.Combine(root, file), "x");
            // Two runs point at flat files directly under the storage root, which the migration
            // moves into per-user connector folders.
            db.BackupRuns.Add(new BackupRun { Id = new Guid(id, 0, 0, new byte[8]), ConnectorId = connector, ConnectorLabel = "db", FilePath = Path.Combine(root, file) });
        }
        await db.SaveChangesAsync();
        // A folder holds the name the second file would move to, so that move throws.
        Directory.CreateDirectory(Path.Combine(BackupPathHelper.GetConnectorDirectory(root, "admin", "db", connector), "b.sql"));

        await DbSeeder.MigrateBackupsToUserFoldersAsync(sp, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Backups:StorageRoot"] = root }).Build());

        // A new context on the same file reads from disk rather than from db's tracked entities.
        // The moved a.sql must be found at its new path, and the unmoved b.sql at its old one.
        await using var check = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dir}/m.db;Pooling=False").Options);
        Assert.All(await check.BackupRuns.ToListAsync(), r => Assert.True(File.Exists(r.FilePath), r.FilePath));
    }
}

public class FreeLicenseTests(FreeAppFixture fx) : IClassFixture<FreeAppFixture>
{
    [Fact]
    public async Task ExpiredTrial_IsFree()
    {
        using var c = await fx.App.LoginAsync();
        var lic = await AppInstance.JsonAsync(await c.GetAsync("/api/license"));
        Assert.Equal("Free", lic.GetProperty("tier").GetString());
        // Free allows 2 connectors and no AI.
        Assert.Equal(2, lic.GetProperty("maxConnectors").GetInt32());
        Assert.False(lic.GetProperty("aiEnabled").GetBoolean());
    }

    /// <summary>LicenseService in this process: trial rules and the quota checks of each tier.</summary>
    [Fact]
    public void LicenseService_TrialRecord_DecidesTier_AndFreeQuotasThrow()
    {
        // LicenseService reads the trial record and the license key from secrets under
        // AppData.Root. Rewriting these files and then calling EnsureInitialized or Invalidate
        // makes it read them again.
        var secrets = Path.Combine(AppData.Root, "secrets");
        Directory.CreateDirectory(secrets);
        var trial = Path.Combine(secrets, "trial.json");
        var lic = new LicenseService();

        File.Delete(trial);
        // With no record, a trial starts now: 14 days left, with 100 connectors and AI both
        // allowed.
        lic.EnsureInitialized();
        Assert.Equal(LicenseTier.Trial, lic.Current.Tier);
        Assert.Equal(14, lic.Current.TrialDaysLeft);
        lic.EnsureCanAddConnector(100);
        lic.EnsureAiEnabled();

        // A start 13.5 days ago leaves half a day, reported as 1, so the days left are rounded up.
        File.WriteAllText(trial, $"{{\"FirstStartUtc\":\"{DateTime.UtcNow.AddDays(-13.5):O}\"}}");
        lic.Invalidate();
        Assert.Equal(1, lic.Current.TrialDaysLeft);

        File.WriteAllText(trial, "{\"FirstStartUtc\":\"2020-01-01T00:00:00Z\"}");
        lic.EnsureInitialized();   // keeps the existing record
        // A first start far beyond 14 days ago gives Free.
        Assert.Equal(LicenseTier.Free, lic.Current.Tier);
        lic.EnsureCanAddConnector(1);
        // Passing 1 is accepted and passing 2 throws, which matches the Free limit of 2 that the
        // API reports. Dashboards throw already at 1. Feature names the quota.
        Assert.Equal("connectors", Assert.Throws<LicenseQuotaException>(() => lic.EnsureCanAddConnector(2)).Feature);
        Assert.Equal("dashboards", Assert.Throws<LicenseQuotaException>(() => lic.EnsureCanAddDashboard(1)).Feature);
        Assert.Equal("ai", Assert.Throws<LicenseQuotaException>(() => lic.EnsureAiEnabled()).Feature);

        // A key file that does not verify leaves the tier at Free. It is deleted so later reads of
        // the secrets folder do not see it.
        File.WriteAllText(Path.Combine(secrets, "license.key"), "bm90LWEta2V5.bm8tc2lnbmF0dXJl");
        lic.Invalidate();
        Assert.Equal(LicenseTier.Free, lic.Current.Tier);
        File.Delete(Path.Combine(secrets, "license.key"));
    }
}

public class DesktopGateTests
{
    [Fact]
    public async Task Enabled_RefusesWithoutToken_AndLetsTheSessionTokenThrough()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 takes a free port, and app.Urls reports the real one after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        DesktopGate.Use(app);
        app.MapGet("/ping", () => "pong");
        await app.StartAsync();
        var url = app.Urls.First();
        try
        {
            // DesktopGate.Enabled is static, so the finally block resets it for other tests.
            DesktopGate.Enabled = true;
            var jar = new CookieContainer();
            using var c = new HttpClient(new HttpClientHandler { CookieContainer = jar }) { BaseAddress = new Uri(url) };
            Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/ping")).StatusCode);
            // The session token in the query lets the request through and sets exactly one cookie,
            // which then admits plain requests.
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/ping?session=" + DesktopGate.Token)).StatusCode);
            Assert.Single(jar.GetCookies(new Uri(url)));
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/ping")).StatusCode);

            DesktopGate.Enabled = false;
            // With the gate off, a client with no cookies is admitted.
            using var other = new HttpClient { BaseAddress = new Uri(url) };
            Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/ping")).StatusCode);
        }
        finally
        {
            DesktopGate.Enabled = false;
            await app.StopAsync();
        }
    }
}
