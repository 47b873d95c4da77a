/*
 * Drives backups, restores, cancellation and sync over HTTP against real Postgres, MariaDB and
 * SQLite databases made by TestDbs; each source starts with three rows in an items table.
 * RetentionAppFixture starts one app for the whole class with retention at three copies and
 * non-admin restore turned on. Helpers from BackupApi create connectors, queue runs and poll them
 * until they reach an end status. Backup files are also checked on disk in the folder that
 * BackupPathHelper computes, so the tests see both the database rows and the files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DbTools.Backups;
using static DbTools.Tests.BackupApi;

namespace DbTools.Tests;

/// <summary>A trial program that keeps at most three backups a connector and lets non-admins restore.</summary>
public sealed class RetentionAppFixture : IAsyncLifetime
{
    /// <summary>
    /// Set once in InitializeAsync, before any test in the class runs.
    /// </summary>
    public AppInstance App { get; private set; } = null!;
    public async Task InitializeAsync() =>
        App = await AppInstance.StartAsync(false, new Dictionary<string, string> { ["Backups__Retention__MaxCopies"] = "3", ["Backups__Restore__AllowNonAdmin"] = "true" });
    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class BackupRestoreSyncTests(RetentionAppFixture fx) : IClassFixture<RetentionAppFixture>
{
    /// <summary>
    /// Gives the same folder the server writes to: a "backups" folder under the app's data
    /// directory, then the owner "admin", then the label and connector id.
    /// </summary>
    private string ConnectorDir(string label, Guid id) =>
        BackupPathHelper.GetConnectorDirectory(Path.Combine(fx.App.DataDir, "backups"), "admin", label, id);

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MariaDb")]
    [InlineData("Sqlite")]
    public async Task Backup_EveryModeAndCompression_Retention_RestoreFromRunAndUpload(string kind)
    {
        await using var dbs = await TestDbs.CreateAsync(kind);
        using var c = await fx.App.LoginAsync();
        var label = "src-" + dbs.Tag;
        var src = await ConnectorAsync(c, dbs.Body("src", label));
        var dst = await ConnectorAsync(c, dbs.Body("dst", "dst-" + dbs.Tag));
        var modes = (await OkJson(await c.GetAsync($"/api/backups/options/{src}"))).GetProperty("modes")
            .EnumerateArray().Select(m => m.GetString()!).ToArray();
        // SQLite offers only Native mode, while the server engines offer Logical and Native in
        // that order.
        Assert.Equal(kind == "Sqlite" ? ["Native"] : ["Logical", "Native"], modes);

        // Runs are keyed by mode plus compression. TakeLast(3) below relies on this dictionary
        // giving entries back in the order they were added.
        var runs = new Dictionary<string, JsonElement>();
        foreach (var mode in modes)
            foreach (var comp in new[] { "Gzip", "None" })
            {
                var run = await BackupAsync(c, src, mode, comp);
                // Exactly one file in the folder may match the mode, compression and reported file
                // name.
                var file = Directory.GetFiles(ConnectorDir(label, src), $"*_{mode}_{comp}_{run.GetProperty("fileName").GetString()}").Single();
                var bytes = await File.ReadAllBytesAsync(file);
                // The sha256 the server reports must equal the lowercase hex hash of the bytes on
                // disk.
                Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), run.GetProperty("sha256").GetString());
                Assert.Equal(bytes, await c.GetByteArrayAsync($"/api/backups/runs/{run.GetProperty("id")}/download"));
                runs[mode + comp] = run;
            }

        // Retention keeps the newest three, rows and files.
        var kept = runs.Values.TakeLast(3).Select(r => r.GetProperty("id").GetGuid()).Order().ToList();
        var listed = await OkJson(await c.GetAsync($"/api/backups/runs?connectorId={src}"));
        Assert.Equal(kept, listed.EnumerateArray().Select(r => r.GetProperty("id").GetGuid()).Order().ToList());
        // Pruning removes files as well as rows, so the file count must equal the number of kept
        // runs.
        Assert.Equal(kept.Count, Directory.GetFiles(ConnectorDir(label, src)).Length);

        // NativeGzip is third of four runs, or first of two for SQLite, so it survives retention
        // in both cases.
        await RestoredAsync(c, await c.PostAsJsonAsync($"/api/restore/from-backup/{runs["NativeGzip"].GetProperty("id")}",
            new { targetConnectorId = dst, cleanFirst = true }));
        Assert.Equal(3, await dbs.CountAsync("dst"));

        // Emptying dst means the count of three below can only come from the uploaded restore.
        await dbs.ExecAsync("dst", "DELETE FROM items");
        // With four runs, LogicalNone is the second and still kept, so it can be downloaded.
        // SQLite uses NativeNone instead.
        var plain = kind == "Sqlite" ? "Native" : "Logical";
        // No cleanFirst field is sent with this upload.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(await c.GetByteArrayAsync($"/api/backups/runs/{runs[plain + "None"].GetProperty("id")}/download")), "file", "upload.bin" },
            { new StringContent(plain), "mode" }, { new StringContent("None"), "compression" },
        };
        var uploaded = await RestoredAsync(c, await c.PostAsync($"/api/restore/upload/{dst}", form));
        Assert.Equal(3, await dbs.CountAsync("dst"));

        if (kind != "Sqlite") return; // retry and delete take the same path for every engine
        await dbs.ExecAsync("dst", "DELETE FROM items");
        // The retry is a new restore run that records the id of the run it repeats.
        var retry = await RestoredAsync(c, await c.PostAsync($"/api/restore/runs/{uploaded.GetProperty("id")}/retry", null));
        Assert.Equal(uploaded.GetProperty("id").GetGuid(), retry.GetProperty("retryOfRestoreRunId").GetGuid());
        Assert.Equal(3, await dbs.CountAsync("dst"));
        // Deleting the retry removes only that run; the run it retried stays in the list.
        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/restore/runs/{retry.GetProperty("id")}")).StatusCode);
        var restores = (await OkJson(await c.GetAsync("/api/restore/runs"))).EnumerateArray().Select(r => r.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(uploaded.GetProperty("id").GetGuid(), restores);
        Assert.DoesNotContain(retry.GetProperty("id").GetGuid(), restores);
    }

    [Theory]
    [InlineData("Postgres", "Logical")]
    [InlineData("Sqlite", "Native")]
    public async Task Restore_OfCorruptGzip_FailsAndKeepsTheDatabase(string kind, string mode)
    {
        await using var dbs = await TestDbs.CreateAsync(kind);
        using var c = await fx.App.LoginAsync();
        var src = await ConnectorAsync(c, dbs.Body("src", "src-" + dbs.Tag));
        // A gzip header, then a deflate block of a type that does not exist: the first read fails.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent([0x1f, 0x8b, 8, 0, 0, 0, 0, 0, 0, 3, 0xff, 0xff, 0xff, 0xff]), "file", "upload.gz" },
            { new StringContent(mode), "mode" }, { new StringContent("Gzip"), "compression" }, { new StringContent("false"), "cleanFirst" },
        };
        // The upload answers straight away with the queued run, and the failure only appears when
        // it is polled.
        var queued = await OkJson(await c.PostAsync($"/api/restore/upload/{src}", form));
        await EndedAsync(c, $"/api/restore/runs/{queued.GetProperty("id")}", "Failed");
        // With cleanFirst set to false and the read failing, src still has its three rows.
        Assert.Equal(3, await dbs.CountAsync("src"));
    }

    [Fact]
    public async Task RestoreFromBackup_NonAdmin_OnlyFromOwnRuns()
    {
        await using var dbs = await TestDbs.CreateAsync("Sqlite");
        using var admin = await fx.App.LoginAsync();
        var adminRun = await BackupAsync(admin, await ConnectorAsync(admin, dbs.Body("src", "a-" + dbs.Tag)), "Native", "None");
        await fx.App.AddUserAsync("restorer", "restorer-pw1");
        using var c = await fx.App.LoginAsync("restorer", "restorer-pw1");
        var own = await ConnectorAsync(c, dbs.Body("dst", "r-" + dbs.Tag));
        // A non-admin may not restore from an admin's run, even into a connector they own.
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync($"/api/restore/from-backup/{adminRun.GetProperty("id")}",
            new { targetConnectorId = own })).StatusCode);
        var ownRun = await BackupAsync(c, own, "Native", "None");
        await RestoredAsync(c, await c.PostAsJsonAsync($"/api/restore/from-backup/{ownRun.GetProperty("id")}", new { targetConnectorId = own }));
    }

    [Fact]
    public async Task Cancel_PendingRunNeverRuns_RunningRunKillsItsTool_RunOfDeletedConnectorFails()
    {
        await using var dbs = await TestDbs.CreateAsync("Postgres");
        using var c = await fx.App.LoginAsync();
        var src = await ConnectorAsync(c, dbs.Body("src", "c-" + dbs.Tag));
        // Queues a Native backup of src and returns its run id without waiting for it.
        async Task<string> Queue() => (await OkJson(await c.PostAsJsonAsync($"/api/backups/connectors/{src}",
            new { mode = "Native", compression = "None" }))).GetProperty("runId").GetString()!;
        // Counts pg_dump sessions connected to src's database, so the test can tell when a dump
        // has started or ended.
        const string DumpSessions = "SELECT COUNT(*) FROM pg_stat_activity WHERE application_name = 'pg_dump' AND datname = current_database()";
        // Finds a live pg_dump process for src by reading its command line from /proc. The
        // IOException case covers a process that exits between being listed and being read.
        bool DumpAlive() => Process.GetProcessesByName("pg_dump").Any(p =>
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(dbs.Name("src")); } catch (IOException) { return false; }
        });

        // Uploads a single INSERT with no mode or compression fields and returns the queued
        // restore id.
        async Task<string> Restore(Guid to) => (await OkJson(await c.PostAsync($"/api/restore/upload/{to}", new MultipartFormDataContent
            { { new StringContent("INSERT INTO items VALUES (4, 'd');"), "file", "r.sql" }, { new StringContent("false"), "cleanFirst" } })))
            .GetProperty("id").GetString()!;

        string running, pending, orphan, waiting, orphanRestore;
        // An open transaction holds items, so the running run's pg_dump waits for it with its session open.
        await using (var holder = dbs.Open(dbs.Name("src")))
        {
            // The transaction stays open on the holder connection, so the table lock is held until
            // the holder is disposed.
            await using (var lk = holder.CreateCommand()) { lk.CommandText = "BEGIN; LOCK TABLE items"; await lk.ExecuteNonQueryAsync(); }
            running = await Queue();
            // Waits until the first backup's pg_dump is connected and blocked, so that run is in
            // progress and not still queued.
            await Until(async () => await dbs.CountAsync("src", DumpSessions) == 1, 60, 200);
            pending = await Queue();
            // This connector exists only to be deleted while a backup and a restore for it are
            // queued.
            var gone = await ConnectorAsync(c, dbs.Body("dst", "g-" + dbs.Tag));
            orphan = (await OkJson(await c.PostAsJsonAsync($"/api/backups/connectors/{gone}",
                new { mode = "Native", compression = "None" }))).GetProperty("runId").GetString()!;
            // The restore into src waits for items, so the one into the deleted connector is still queued.
            waiting = await Restore(src);
            orphanRestore = await Restore(gone);
            // The connector is deleted while both of its runs are still queued.
            await OkJson(await c.DeleteAsync($"/api/connectors/{gone}"));
            foreach (var run in new[] { pending, running })
                Assert.Equal("Cancelled", (await OkJson(await c.PostAsync($"/api/backups/runs/{run}/cancel", null))).GetProperty("status").GetString());
            // The pg_dump process must go away while the lock is still held, which shows that
            // cancel killed it and it did not simply finish.
            await Until(() => Task.FromResult(!DumpAlive()), 30, 200);
        }
        // Once the lock is released, no pg_dump session may remain on src.
        await Until(async () => await dbs.CountAsync("src", DumpSessions) == 0, 30, 200);
        // Queued after the cancelled one, so that one has been taken off the queue when this ends.
        await BackupAsync(c, src, "Native", "None");
        foreach (var run in new[] { pending, running })
            Assert.Equal(JsonValueKind.Null, (await EndedAsync(c, $"/api/backups/runs/{run}", "Cancelled")).GetProperty("fileName").ValueKind);
        // The backup of the deleted connector fails with an error that contains "not found".
        Assert.Contains("not found", (await EndedAsync(c, $"/api/backups/runs/{orphan}", "Failed")).GetProperty("error").GetString());
        // The blocked restore into src goes ahead and succeeds once the lock is gone.
        await EndedAsync(c, $"/api/restore/runs/{waiting}", "Succeeded");
        Assert.Contains("not found", (await EndedAsync(c, $"/api/restore/runs/{orphanRestore}", "Failed")).GetProperty("error").GetString());
        // Only the backup queued after the cancels leaves a file; the cancelled runs leave none.
        Assert.Single(Directory.GetFiles(ConnectorDir("c-" + dbs.Tag, src)));
    }

    [Theory]
    [InlineData("Postgres", "Logical")]
    [InlineData("Sqlite", "Native")]
    public async Task SyncNow_TargetGetsSourceData_AfterSafetyBackup(string kind, string mode)
    {
        await using var dbs = await TestDbs.CreateAsync(kind);
        // dst starts with one row of its own, so getting exactly three rows afterwards means
        // cleanTarget removed it and the source rows arrived.
        await dbs.ExecAsync("dst", "CREATE TABLE items (id INT PRIMARY KEY, name VARCHAR(20)); INSERT INTO items VALUES (9,'z')");
        using var c = await fx.App.LoginAsync();
        var label = "src-" + dbs.Tag;
        var src = await ConnectorAsync(c, dbs.Body("src", label));
        var dst = await ConnectorAsync(c, dbs.Body("dst", "dst-" + dbs.Tag));

        var res = await OkJson(await c.PostAsJsonAsync("/api/sync/run", new
        {
            sourceConnectorId = src, targetConnectorId = dst, takeSafetyBackup = true, cleanTarget = true, mode, compression = "Gzip",
        }));
        // The response body is used as the failure message, so a failed sync shows why.
        Assert.True(res.GetProperty("success").GetBoolean(), res.ToString());
        Assert.Equal(3, await dbs.CountAsync("dst"));
        var safety = await EndedAsync(c, $"/api/backups/runs/{res.GetProperty("safetyBackupRunId")}", "Succeeded");
        // The safety backup is taken of the target, not the source.
        Assert.Equal(dst, safety.GetProperty("connectorId").GetGuid());
        Assert.NotNull(safety.GetProperty("sha256").GetString());
        // The source snapshot is written under the backup folder (for SQLite too, not beside the database).
        Assert.Single(Directory.GetFiles(ConnectorDir(label, src)));
    }
}
