/*
 * Copies one database into another of the same engine by writing a backup file of the source and
 * restoring that file into the destination, optionally backing up the destination first.
 * ExecuteSyncAsync opens its own service scope for the database context and SSH tunnel service,
 * checks both connectors, then calls CreateBackupSnapshotAsync and ExecuteRestoreAsync in that
 * order. Each helper inserts a Running row, does the work, then saves Succeeded or Failed on that
 * row and returns it instead of throwing. The first failed step ends the sync, and when the
 * request names a schedule, that schedule's last-sync fields are updated with the outcome.
 */
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.AspNetCore.Identity;

namespace DbTools.Backups;

public class SyncService
{
    /// <summary>
    /// Used to create a new scope per sync, so each call resolves its own AppDbContext and
    /// SshTunnelService and disposes them when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BackupService _backupSvc;
    private readonly RestoreService _restoreSvc;
    private readonly IOptionsMonitor<BackupOptions> _options;
    private readonly ILogger<SyncService> _log;

    public SyncService(
        IServiceScopeFactory scopeFactory,
        BackupService backupSvc,
        RestoreService restoreSvc,
        IOptionsMonitor<BackupOptions> options,
        ILogger<SyncService> log)
    {
        _scopeFactory = scopeFactory;
        _backupSvc = backupSvc;
        _restoreSvc = restoreSvc;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// Returns a result carrying the ids of every run created before the sync stopped, so a caller
    /// can find a failed safety, snapshot or restore row; validation failures return before any run
    /// exists and carry no ids.
    /// </summary>
    public async Task<DirectSyncResult> ExecuteSyncAsync(DirectSyncRequest req, string userId, CancellationToken ct = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ssh = scope.ServiceProvider.GetRequiredService<SshTunnelService>();

        var source = await db.Connectors
            .AsNoTracking()
            .Include(c => c.SshTunnel)
            .FirstOrDefaultAsync(c => c.Id == req.SourceConnectorId, ct);
        
        // The source is looked up first, so a missing source returns without querying the target.
        if (source is null) return new DirectSyncResult(false, null, null, null, 0, "Source connector not found.", "Failed");

        var target = await db.Connectors
            .AsNoTracking()
            .Include(c => c.SshTunnel)
            .FirstOrDefaultAsync(c => c.Id == req.TargetConnectorId, ct);

        if (target is null) return new DirectSyncResult(false, null, null, null, 0, "Destination connector not found.", "Failed");
        // Checked only after both connectors exist, so a missing connector is reported in
        // preference to this error.
        if (source.Id == target.Id) return new DirectSyncResult(false, null, null, null, 0, "Source and destination connector cannot be the same.", "Failed");

        // Validation: Both connectors must be of the same engine type
        if (!string.Equals(source.DbKind.ToString(), target.DbKind.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return new DirectSyncResult(false, null, null, null, 0, $"Engine mismatch: Source is {source.DbKind} but Destination is {target.DbKind}.", "Failed");
        }

        Guid? safetyBackupId = null;
        Guid? snapshotBackupId = null;
        Guid? restoreId = null;
        long bytesSynced = 0;
        // A schedule id marks every run of this sync as System-triggered; without one they are
        // Manual.
        var trigger = req.SyncScheduleId is not null ? BackupTriggerKind.System : BackupTriggerKind.Manual;

        try
        {
            // Safety Snapshot of Target
            if (req.TakeSafetyBackup)
            {
                _log.LogInformation("Taking pre-sync safety backup of destination connector {Target}...", target.Label);
                // The safety backup uses the request's mode and compression, the same settings as
                // the source snapshot.
                var safetySnapshot = await CreateBackupSnapshotAsync(
                    db, ssh, target,
                    req.Mode, req.Compression,
                    $"Pre-sync safety backup before sync from {source.Label}",
                    trigger, userId, ct);

                // The id is kept before the status check so a failed result still points at the
                // failed run row.
                safetyBackupId = safetySnapshot.Id;
                if (safetySnapshot.Status != BackupRunStatus.Succeeded)
                {
                    var err = safetySnapshot.Error ?? "Safety backup of destination failed.";
                    await RecordScheduleFailureAsync(db, req.SyncScheduleId, err);
                    return new DirectSyncResult(false, safetyBackupId, null, null, 0, err, "Pre-sync safety backup failed");
                }
            }

            // Snapshot of Source
            _log.LogInformation("Taking source backup of connector {Source} for direct sync...", source.Label);
            // Runs even when no safety backup was taken; its file is what the restore step reads.
            var sourceSnapshot = await CreateBackupSnapshotAsync(
                db, ssh, source,
                req.Mode, req.Compression,
                $"Source snapshot for direct sync to {target.Label}",
                trigger, userId, ct);

            snapshotBackupId = sourceSnapshot.Id;
            if (sourceSnapshot.Status != BackupRunStatus.Succeeded)
            {
                var err = sourceSnapshot.Error ?? "Source backup snapshot failed.";
                await RecordScheduleFailureAsync(db, req.SyncScheduleId, err);
                return new DirectSyncResult(false, safetyBackupId, snapshotBackupId, null, 0, err, "Source snapshot failed");
            }

            // The reported byte count is the size of the source backup file, not the number of
            // bytes the restore reads.
            bytesSynced = sourceSnapshot.BytesWritten;

            // Restore into Target
            _log.LogInformation("Restoring source snapshot into destination connector {Target} (CleanTarget: {Clean})...", target.Label, req.CleanTarget);
            // The restore takes its mode, compression and file path from this snapshot row.
            var restoreRun = await ExecuteRestoreAsync(
                db, ssh, target,
                sourceSnapshot,
                req.CleanTarget,
                userId, ct);

            restoreId = restoreRun.Id;
            if (restoreRun.Status != RestoreRunStatus.Succeeded)
            {
                var err = restoreRun.Error ?? "Restore to destination failed.";
                await RecordScheduleFailureAsync(db, req.SyncScheduleId, err);
                return new DirectSyncResult(false, safetyBackupId, snapshotBackupId, restoreId, bytesSynced, err, "Restore to destination failed");
            }

            // Synchronize schedule record if triggered by a schedule
            if (req.SyncScheduleId.HasValue)
            {
                // Success is written here with the caller's token; failures go through
                // RecordScheduleFailureAsync instead, which writes without one. A schedule id with
                // no matching row is skipped silently.
                var sched = await db.SyncSchedules.FirstOrDefaultAsync(s => s.Id == req.SyncScheduleId.Value, ct);
                if (sched is not null)
                {
                    sched.LastSyncAt = DateTime.UtcNow;
                    sched.LastSyncStatus = "Succeeded";
                    sched.LastSyncError = null;
                    await db.SaveChangesAsync(ct);
                }
            }

            _log.LogInformation("Direct sync from {Source} to {Target} completed successfully ({Bytes} bytes).", source.Label, target.Label, bytesSynced);
            return new DirectSyncResult(true, safetyBackupId, snapshotBackupId, restoreId, bytesSynced, null, $"Synced {source.Label} -> {target.Label} successfully.");
        }
        catch (Exception e)
        {
            // Helpers catch their own provider errors, so this mainly receives exceptions from the
            // initial run inserts, the schedule lookups or cancellation of those calls.
            _log.LogError(e, "Direct sync from {Source} to {Target} failed", source.Label, target.Label);
            await RecordScheduleFailureAsync(db, req.SyncScheduleId, e.Message);
            return new DirectSyncResult(false, safetyBackupId, snapshotBackupId, restoreId, bytesSynced, e.Message, "Sync execution failed");
        }
    }

    /// <summary>
    /// Writes the backup file under the storage root and keeps the BackupRun row in step with it;
    /// callers must check Status, because errors are stored on the row instead of being thrown.
    /// </summary>
    private async Task<BackupRun> CreateBackupSnapshotAsync(
        AppDbContext db,
        SshTunnelService ssh,
        Connector connector,
        BackupMode mode,
        BackupCompression compression,
        string notes,
        BackupTriggerKind trigger,
        string userId,
        CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var run = new BackupRun
        {
            ConnectorId = connector.Id,
            ConnectorLabel = connector.Label,
            DbKind = connector.DbKind.ToString(),
            Mode = mode,
            Compression = compression,
            TriggeredBy = trigger,
            TriggeredById = userId,
            Status = BackupRunStatus.Running,
            StartedAt = started
        };
        db.BackupRuns.Add(run);
        // Saved with the caller's token before the try block, so cancellation here escapes to the
        // caller and no file is written.
        await db.SaveChangesAsync(ct);

        try
        {
            await using var provider = ProviderRegistry.Create(connector, ssh);
            var req = new BackupRequest
            {
                Mode = mode,
                Compression = compression,
                Tools = _options.CurrentValue.Tools
            };

            // The folder is named after the user's UserName; if no user matches the id, the raw id
            // is used instead.
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
            string safeUserName = user?.UserName ?? userId;

            var root = Path.GetFullPath(_options.CurrentValue.StorageRoot);
            var connectorDir = BackupPathHelper.GetConnectorDirectory(root, safeUserName, connector.Label, connector.Id);
            Directory.CreateDirectory(connectorDir);

            // Native SqlServer gives .bak and native Postgres gives .dump; any other engine or
            // mode depends only on compression, so native MySql with Gzip gives .sql.gz.
            string ext = mode == BackupMode.Native && (connector.DbKind == DbKind.SqlServer || connector.DbKind == DbKind.Postgres)
                ? connector.DbKind == DbKind.SqlServer ? ".bak" : ".dump"
                : compression == BackupCompression.Gzip ? ".sql.gz" : ".sql";

            // Only the last path segment of Database is kept, so a value like "/data/app.db"
            // becomes "app.db"; an empty or blank value becomes "backup".
            var dbName = string.IsNullOrWhiteSpace(connector.Database) ? "backup" : Path.GetFileName(connector.Database);
            // Names follow the pattern dbname_yyyyMMdd_HHmmss.ext from the start time;
            // FileMode.Create below overwrites an existing file with the same name.
            var fileName = $"{dbName}_{started:yyyyMMdd_HHmmss}{ext}";
            var finalPath = Path.Combine(connectorDir, fileName);

            await using var fs = new FileStream(finalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024, useAsync: true);
            var artifact = await provider.BackupAsync(req, fs, ct);

            run.FileName = fileName;
            run.FilePath = finalPath;
            run.ContentType = artifact.ContentType;
            run.BytesWritten = artifact.BytesWritten;
            run.Sha256 = artifact.Sha256;
            run.Notes = notes + (string.IsNullOrWhiteSpace(artifact.Notes) ? "" : " - " + artifact.Notes);
            run.Status = BackupRunStatus.Succeeded;
            run.FinishedAt = DateTime.UtcNow;
            // CancellationToken.None lets the final status be saved even if the caller's token was
            // cancelled after the backup finished.
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            // The partial-failure path keeps the row's FileName and FilePath unset, since they are
            // assigned only after the provider returns.
            run.Status = BackupRunStatus.Failed;
            run.FinishedAt = DateTime.UtcNow;
            run.Error = e.Message;
            await db.SaveChangesAsync(CancellationToken.None);
        }

        return run;
    }

    /// <summary>
    /// Restores a finished BackupRun's file into the target connector, recording a RestoreRun row
    /// linked to that backup through SourceBackupRunId.
    /// </summary>
    private async Task<RestoreRun> ExecuteRestoreAsync(
        AppDbContext db,
        SshTunnelService ssh,
        Connector target,
        BackupRun sourceBackup,
        bool cleanTarget,
        string userId,
        CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var run = new RestoreRun
        {
            ConnectorId = target.Id,
            ConnectorLabel = target.Label,
            DbKind = target.DbKind.ToString(),
            SourceBackupRunId = sourceBackup.Id,
            SourceFileName = sourceBackup.FileName,
            FilePath = sourceBackup.FilePath,
            Mode = sourceBackup.Mode,
            Compression = sourceBackup.Compression,
            Status = RestoreRunStatus.Running,
            TriggeredById = userId,
            StartedAt = started
        };
        db.RestoreRuns.Add(run);
        await db.SaveChangesAsync(ct);

        try
        {
            await using var provider = ProviderRegistry.Create(target, ssh);
            var req = new RestoreRequest
            {
                Mode = sourceBackup.Mode,
                Compression = sourceBackup.Compression,
                Tools = _options.CurrentValue.Tools,
                CleanFirst = cleanTarget
            };

            // Opened read-only with FileShare.Read, so other readers can share the backup file
            // while the restore streams it.
            await using var fs = new FileStream(sourceBackup.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            var artifact = await provider.RestoreAsync(req, fs, ct);

            run.BytesRead = artifact.BytesRead;
            // Notes name the source connector label, so the restore row shows which connector the
            // data came from.
            run.Notes = "Direct sync from " + sourceBackup.ConnectorLabel + " - " + artifact.Notes;
            run.Status = RestoreRunStatus.Succeeded;
            run.FinishedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            run.Status = RestoreRunStatus.Failed;
            run.FinishedAt = DateTime.UtcNow;
            run.Error = e.Message;
            await db.SaveChangesAsync(CancellationToken.None);
        }

        return run;
    }

    /// <summary>
    /// Called without a cancellation token, so the failure is still recorded after the sync was
    /// cancelled; it does nothing without a schedule id or when no schedule row matches.
    /// </summary>
    private static async Task RecordScheduleFailureAsync(AppDbContext db, Guid? schedId, string error)
    {
        if (!schedId.HasValue) return;
        var sched = await db.SyncSchedules.FirstOrDefaultAsync(s => s.Id == schedId.Value);
        if (sched is not null)
        {
            sched.LastSyncAt = DateTime.UtcNow;
            sched.LastSyncStatus = "Failed";
            sched.LastSyncError = error;
            await db.SaveChangesAsync();
        }
    }
}
