using System.Net;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using static DbTools.Tests.BackupApi;

namespace DbTools.Tests;

public class BackupLicenceTests(FreeAppFixture fx) : IClassFixture<FreeAppFixture>
{
    [Fact]
    public async Task ConnectorPastFreeLimit_Gets402_OnBackupRestoreAndSync()
    {
        await using var dbs = await TestDbs.CreateAsync("Sqlite");
        using var c = await fx.App.LoginAsync();
        var allowed = await ConnectorAsync(c, dbs.Body("src", "one"));
        await ConnectorAsync(c, dbs.Body("dst", "two"));
        // Free lets no third connector be added, so one is written straight into the database.
        var third = Guid.NewGuid();
        using (var db = new SqliteConnection($"Data Source={fx.App.DbPath};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "INSERT INTO Connectors (Id, Label, DbKind, Database, AllowWrites, ScheduleEnabled, ScheduleMode, ScheduleCompression) " +
                              "VALUES ($id, 'three', 4, $db, 1, 0, 0, 1)";
            cmd.Parameters.AddWithValue("$id", third.ToString().ToUpperInvariant());
            cmd.Parameters.AddWithValue("$db", dbs.Name("dst"));
            cmd.ExecuteNonQuery();
        }
        var backup = await BackupAsync(c, allowed, "Native", "None");

        var calls = new Func<Task<HttpResponseMessage>>[]
        {
            () => c.PostAsJsonAsync($"/api/backups/connectors/{third}", new { mode = "Native", compression = "None" }),
            () => c.PostAsync($"/api/backups/scheduler/run-now/{third}", null),
            () => c.PostAsJsonAsync($"/api/restore/from-backup/{backup.GetProperty("id")}", new { targetConnectorId = third }),
            () => c.PostAsync($"/api/restore/upload/{third}", new MultipartFormDataContent { { new ByteArrayContent([1]), "file", "x.db" } }),
            () => c.PostAsJsonAsync("/api/sync/run", new { sourceConnectorId = allowed, targetConnectorId = third }),
            () => c.PostAsJsonAsync("/api/sync/schedules", new { label = "s", sourceConnectorId = allowed, targetConnectorId = third, cron = "0 3 * * *" }),
        };
        foreach (var call in calls)
            Assert.Equal(HttpStatusCode.PaymentRequired, (await call()).StatusCode);
    }
}
