/*
 * Starts its own app with the scheduler enabled and tests scheduled backups and sync schedules
 * through the API. A SQLite source with an every-minute backup schedule and a destination are
 * registered first. Manual run-now and sync schedule validation, toggling, running and deleting
 * are then checked. Finally the test waits for the scheduler itself to produce a scheduled backup
 * and a due sync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static DbTools.Tests.BackupApi;

namespace DbTools.Tests;

public class BackupSchedulerTests
{
    /// <summary>
    /// Turns a JSON null into a null DateTime.
    /// </summary>
    private static DateTime? Utc(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : e.GetDateTime();

    [Fact]
    public async Task ScheduledBackupAndDueSync_RunByThemselves_RunNow_SyncScheduleCrud()
    {
        // A separate instance is needed because the scheduler must be on.
        await using var app = await AppInstance.StartAsync(false, new Dictionary<string, string> { ["Backups__Scheduler__Enabled"] = "true" });
        await using var dbs = await TestDbs.CreateAsync("Sqlite");
        using var c = await app.LoginAsync();
        var body = dbs.Body("src", "src");
        body["scheduleEnabled"] = true;
        body["scheduleCron"] = "* * * * *";
        body["scheduleMode"] = "Native";
        body["scheduleCompression"] = "None";
        var src = await ConnectorAsync(c, body);
        var dst = await ConnectorAsync(c, dbs.Body("dst", "dst"));

        var queued = await OkJson(await c.PostAsync($"/api/backups/scheduler/run-now/{src}", null));
        var manual = await EndedAsync(c, $"/api/backups/runs/{queued.GetProperty("runId")}", "Succeeded");
        // A run started through run-now is recorded as Manual, not Scheduled.
        Assert.Equal(("Native", "Manual"), (manual.GetProperty("mode").GetString(), manual.GetProperty("triggeredBy").GetString()));

        object Schedule(string cron) => new { label = "", sourceConnectorId = src, targetConnectorId = dst, cron, mode = "Native", takeSafetyBackup = false };
        // Minute 61 is outside the cron range, so creation must be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/sync/schedules", Schedule("61 * * * *"))).StatusCode);
        var nightly = (await OkJson(await c.PostAsJsonAsync("/api/sync/schedules", Schedule("0 3 * * *")))).GetProperty("id").GetGuid();
        // Toggling returns enabled false, so a new schedule starts enabled.
        Assert.False((await OkJson(await c.PutAsync($"/api/sync/schedules/{nightly}/toggle", null))).GetProperty("enabled").GetBoolean());
        var ran = await OkJson(await c.PostAsync($"/api/sync/schedules/{nightly}/run-now", null));
        Assert.True(ran.GetProperty("success").GetBoolean(), ran.ToString());
        Assert.Equal(3, await dbs.CountAsync("dst"));
        // Deleting this schedule leaves the every-minute one as the only schedule, which the
        // Single() call below relies on.
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/sync/schedules/{nightly}")).StatusCode);

        // Emptying dst means the final count of 3 must come from the scheduled sync.
        await dbs.ExecAsync("dst", "DELETE FROM items");
        await OkJson(await c.PostAsJsonAsync("/api/sync/schedules", Schedule("* * * * *")));

        // Within a minute and a tick or two: a Scheduled backup, NextFireUtc moved on, the due sync run
        // (the only schedule left, so the deleted one is gone).
        DateTime? firstNext = null;
        JsonElement status = default, schedule = default;
        await Until(async () =>
        {
            status = await OkJson(await c.GetAsync("/api/backups/scheduler"));
            var next = Utc(status.GetProperty("connectors").EnumerateArray()
                .Single(x => x.GetProperty("connectorId").GetGuid() == src).GetProperty("nextFireUtc"));
            // Keeps the first nextFireUtc seen; a later value means a tick has fired and moved it
            // on.
            firstNext ??= next;
            var runs = await OkJson(await c.GetAsync($"/api/backups/runs?connectorId={src}"));
            var scheduled = runs.EnumerateArray().Any(r =>
                r.GetProperty("triggeredBy").GetString() == "Scheduled" && r.GetProperty("status").GetString() == "Succeeded");
            schedule = (await OkJson(await c.GetAsync("/api/sync/schedules"))).EnumerateArray().Single();
            return scheduled && next > firstNext && schedule.GetProperty("lastSyncStatus").GetString() == "Succeeded";
        }, 150, 2000);

        Assert.True(status.GetProperty("globalEnabled").GetBoolean());
        Assert.Equal(30, status.GetProperty("tickIntervalSeconds").GetInt32());
        Assert.NotNull(Utc(status.GetProperty("lastTickUtc")));
        Assert.NotNull(Utc(schedule.GetProperty("nextFireUtc")));
        Assert.Equal(3, await dbs.CountAsync("dst"));
    }
}
