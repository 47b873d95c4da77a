/*
 * Tests the hub asset API through HTTP. One upload test follows assets through kind detection,
 * filtered listing, stats, download, per-user visibility and deletion, and also checks the files
 * on disk under the data directory. Two further tests cover calendar feeds registered by URL and
 * backup runs that show up as assets. All three share one AppFixture app.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace DbTools.Tests;

public class HubTests(AppFixture fx) : IClassFixture<AppFixture>
{
    /// <summary>
    /// The query argument, when given, must start with "?" because it is appended straight to the
    /// path.
    /// </summary>
    private static async Task<List<JsonElement>> AssetsAsync(HttpClient c, string query = "") =>
        (await AppInstance.JsonAsync(await c.GetAsync("/api/hub/assets" + query))).EnumerateArray().ToList();

    /// <summary>
    /// The names are sorted so assertions do not depend on the order in which the server lists
    /// assets.
    /// </summary>
    private static IEnumerable<string?> Names(IEnumerable<JsonElement> assets) =>
        assets.Select(a => a.GetProperty("fileName").GetString()).Order();

    [Fact]
    public async Task Upload_KindByExtension_ListWithFilterAndSearch_Stats_Download_Delete()
    {
        await fx.App.AddUserAsync("hubuser", "hubuser-pass");
        using var c = await fx.App.LoginAsync("hubuser", "hubuser-pass");
        var files = new Dictionary<string, string>
        {
            ["team_days.ics"] = "BEGIN:VCALENDAR\nX-WR-CALNAME:Team\nBEGIN:VEVENT\nEND:VEVENT\nEND:VCALENDAR\n",
            ["report.sql"] = "SELECT 1;\nSELECT 2;\n",
            ["notes.txt"] = "hello hub",
            ["empty.txt"] = "",
        };
        using var form = new MultipartFormDataContent();
        // Every file goes under the same form field, "files", so one request uploads all four.
        foreach (var (name, text) in files) form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "files", name);
        form.Add(new StringContent("Projects/Q3"), "subFolder");
        var up = await AppInstance.JsonAsync(await c.PostAsync("/api/hub/upload", form));
        Assert.Equal(3, up.GetProperty("count").GetInt32()); // the empty file is skipped

        var all = await AssetsAsync(c);
        var byName = all.ToDictionary(a => a.GetProperty("fileName").GetString()!);
        // Kind follows the extension: .ics gives Calendar, .txt gives Generic and .sql gives
        // SqlScript.
        Assert.Equal(["Calendar", "Generic", "SqlScript"], new[] { "team_days.ics", "notes.txt", "report.sql" }.Select(n => byName[n].GetProperty("kind").GetString()));
        // The expected display name is the file name without its extension, with the underscore
        // turned into a space.
        Assert.Equal("team days", byName["team_days.ics"].GetProperty("displayName").GetString());
        // The metadata records one event, matching the single VEVENT block in the upload.
        Assert.Contains("\"eventCount\":1", byName["team_days.ics"].GetProperty("metadataJson").GetString());
        // The subfolder was sent as "Projects/Q3" and is expected back lowercased.
        Assert.All(all, a => Assert.Equal("projects/q3", a.GetProperty("subFolder").GetString()));

        Assert.Equal(["team_days.ics"], Names(await AssetsAsync(c, "?kind=Calendar")));
        // "REP" finds report.sql, so the search ignores case.
        Assert.Equal(["report.sql"], Names(await AssetsAsync(c, "?kind=SqlScript&search=REP")));
        Assert.Empty(await AssetsAsync(c, "?kind=Widget"));
        // No file name contains "q3", so all three matches must come from the subfolder.
        Assert.Equal(["notes.txt", "report.sql", "team_days.ics"], Names(await AssetsAsync(c, "?search=q3")));

        var stats = await AppInstance.JsonAsync(await c.GetAsync("/api/hub/stats"));
        Assert.Equal((3, 1, 1, 0), (stats.GetProperty("totalAssets").GetInt32(), stats.GetProperty("calendarCount").GetInt32(),
            stats.GetProperty("scriptCount").GetInt32(), stats.GetProperty("widgetCount").GetInt32()));
        // The sum includes the skipped empty file, but it adds 0 bytes, so the total equals the
        // three stored files.
        Assert.Equal(files.Values.Sum(v => Encoding.UTF8.GetByteCount(v)), stats.GetProperty("totalSizeBytes").GetInt64());

        var notes = byName["notes.txt"].GetProperty("id").GetGuid();
        var dl = await c.GetAsync($"/api/hub/assets/{notes}/download");
        Assert.Equal("hello hub", await dl.Content.ReadAsStringAsync());
        // The download names the file through the Content-Disposition header.
        Assert.Equal("notes.txt", dl.Content.Headers.ContentDisposition?.FileName);

        // Another user neither sees, downloads nor deletes them; an admin sees them.
        await fx.App.AddUserAsync("hubother", "hubother-pass");
        using var o = await fx.App.LoginAsync("hubother", "hubother-pass");
        Assert.Empty(await AssetsAsync(o));
        Assert.Equal(HttpStatusCode.NotFound, (await o.GetAsync($"/api/hub/assets/{notes}/download")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await o.DeleteAsync($"/api/hub/assets/{notes}")).StatusCode);
        using var admin = await fx.App.LoginAsync();
        Assert.Contains(notes, (await AssetsAsync(admin)).Select(a => a.GetProperty("id").GetGuid()));

        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/hub/assets/{notes}")).StatusCode);
        Assert.Equal(["report.sql", "team_days.ics"], Names(await AssetsAsync(c)));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/hub/assets/{notes}/download")).StatusCode);
        // Stored file names carry something before the original name, hence the leading wildcard.
        // Deletion must remove notes.txt from disk and leave report.sql in place.
        Assert.Empty(Directory.GetFiles(fx.App.DataDir, "*notes.txt", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(fx.App.DataDir, "*report.sql", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task CalendarFeedWithoutName_IsStoredNamedAfterItsUrl()
    {
        using var c = await fx.App.LoginAsync();
        // With no displayName, the name is taken from the last path segment of the URL, without
        // its extension and query.
        var r = await c.PostAsJsonAsync("/api/hub/calendars/feed", new { feedUrl = "https://calendars.invalid/team/holidays.ics?key=1" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var feed = await AppInstance.JsonAsync(r);
        Assert.Equal(("holidays", "Calendar", "https://calendars.invalid/team/holidays.ics?key=1"),
            (feed.GetProperty("displayName").GetString(), feed.GetProperty("kind").GetString(), feed.GetProperty("remoteUrl").GetString()));
        // A URL with no path falls back to its host name.
        var host = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/hub/calendars/feed", new { feedUrl = "https://feeds.invalid/" }));
        Assert.Equal("feeds.invalid", host.GetProperty("displayName").GetString());
        var listed = await AssetsAsync(c, "?kind=Calendar&search=holidays");
        // The search narrows the list to the one holidays feed, which is expected in the calendars
        // subfolder.
        Assert.Equal("calendars", Assert.Single(listed).GetProperty("subFolder").GetString());

        // A feed named with a slash, saved over as a file, lands in the user's calendars folder.
        var team = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/hub/calendars/feed", new { feedUrl = "https://calendars.invalid/ab.ics", displayName = "Team A/B" }));
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:k1\r\nDTSTART:20260301T090000Z\r\nSUMMARY:Kickoff\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        // The save passes the feed's id with overwriteExisting, so it writes over that asset
        // rather than adding a new one.
        var saved = await c.PostAsJsonAsync("/api/ai/ics/save", new { displayName = "Team", rawIcs = ics, overwriteExisting = true, existingAssetId = team.GetProperty("id").GetGuid() });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        // Exactly one stored file whose name ends in "_B.ics" must exist anywhere under the assets
        // folder.
        Assert.Single(Directory.GetFiles(Path.Combine(fx.App.DataDir, "App_Data", "Assets"), "*_B.ics", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task SucceededBackupRun_IsListedAsBackupAsset_AndDownloads()
    {
        using var c = await fx.App.LoginAsync();
        await using var dbs = await TestDbs.CreateAsync("Sqlite");
        var connector = await BackupApi.ConnectorAsync(c, dbs.Body("src", "hub-backup-" + dbs.Tag));
        var run = await BackupApi.BackupAsync(c, connector, "Native", "None");

        // The backup asset shares its id with the run, which is how the test picks it out of any
        // other backups.
        var asset = Assert.Single(await AssetsAsync(c, "?kind=Backup"), a => a.GetProperty("id").GetString() == run.GetProperty("id").GetString());
        var bytes = await c.GetByteArrayAsync($"/api/hub/assets/{asset.GetProperty("id").GetString()}/download");
        // The download length must equal the bytes the run reports having written.
        Assert.Equal(run.GetProperty("bytesWritten").GetInt64(), bytes.LongLength);
    }
}
