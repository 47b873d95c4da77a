/*
 * Runs queued backup jobs one at a time in a hosted background loop and records each result on its
 * BackupRun row. On start it marks rows left Running or Pending as Failed, then reads jobs from a
 * bounded in-memory channel. For each job, RunJobAsync loads the run and connector, streams the
 * provider's backup into a temp file, and moves it into a per-user, per-connector folder. It then
 * saves the outcome and prunes older successful copies. In-memory progress snapshots sit in a
 * locked dictionary, and the token source of the executing run sits in a concurrent map so Cancel
 * can reach it. A run's row must exist before its job is enqueued, or the job is skipped with a
 * warning.
 */
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.Channels;

namespace DbTools.Backups;

/// <summary>Background queue that executes backup jobs via provider-specific backup methods.</summary>
public class BackupService : BackgroundService
{
    private readonly Channel<BackupJob> _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<BackupOptions> _options;
    private readonly ILogger<BackupService> _log;
    /// <summary>
    /// A plain Dictionary, so every read and write locks on the dictionary itself; callers of
    /// TryGetProgress run on other threads than the job loop.
    /// </summary>
    private readonly Dictionary<Guid, BackupProgress> _progress = new();
    /// <summary>The token source of the run being executed, by run id, so Cancel can stop it.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();

    public BackupService(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<BackupOptions> options,
        ILogger<BackupService> log)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _log = log;
        // With capacity 8 and Wait mode, a ninth pending EnqueueAsync awaits until the loop takes
        // a job; SingleReader matches the one loop in ExecuteAsync, so jobs run strictly in
        // sequence.
        _queue = Channel.CreateBounded<BackupJob>(new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
    }

    /// <summary>
    /// The returned task completes once the job is in the channel, not when it has run.
    /// </summary>
    public ValueTask EnqueueAsync(BackupJob job) => _queue.Writer.WriteAsync(job);

    /// <summary>Stops the run if it is executing; a queued run is skipped when its row says Cancelled.</summary>
    public void Cancel(Guid runId)
    {
        // Only a run registered in _running, meaning one that is executing, is affected; an
        // unknown or finished id does nothing.
        if (_running.TryGetValue(runId, out var cts)) cts.Cancel();
    }

    /// <summary>
    /// Returns false for any run not processed since this process started, as snapshots live only
    /// in memory.
    /// </summary>
    public bool TryGetProgress(Guid runId, out BackupProgress progress)
    {
        lock (_progress)
            return _progress.TryGetValue(runId, out progress!);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Clean up orphaned runs left in Running/Pending state from a previous crash
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Pending rows are failed too, because their jobs lived only in the in-memory channel
            // and are gone after a restart.
            var orphaned = await db.BackupRuns
                .Where(r => r.Status == BackupRunStatus.Running || r.Status == BackupRunStatus.Pending)
                .ToListAsync(stoppingToken);
            if (orphaned.Count > 0)
            {
                foreach (var e in orphaned)
                {
                    e.Status = BackupRunStatus.Failed;
                    e.FinishedAt = DateTime.UtcNow;
                    e.Error = "Interrupted by server restart or crash";
                }
                // CancellationToken.None lets the marks be saved even if shutdown starts during
                // cleanup.
                await db.SaveChangesAsync(CancellationToken.None);
                _log.LogInformation("Cleaned up {Count} orphaned backup runs on startup", orphaned.Count);
            }
        }
        catch (Exception ex)
        {
            // A cleanup failure is only logged; the queue still starts.
            _log.LogWarning(ex, "Failed to clean up orphaned backup runs on startup");
        }

        // When stoppingToken trips, ReadAllAsync throws OperationCanceledException, which ends
        // this method.
        await foreach (var job in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                // The linked source trips on host shutdown, on Cancel, or after the 30-minute
                // limit below.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(30));
                // Registered before the job starts so Cancel can find it, and removed in the
                // finally before the source is disposed.
                _running[job.RunId] = timeoutCts;
                try { await RunJobAsync(job, timeoutCts.Token); }
                finally { _running.TryRemove(job.RunId, out _); }
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // Reached only when cancellation escapes RunJobAsync, such as while loading the
                // run row outside its try, and the host is not stopping.
                _log.LogError("Backup job {RunId} timed out after 30 minutes", job.RunId);
            }
            catch (OperationCanceledException)
            {
                // On shutdown the exception is rethrown, ending the loop.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged so the loop moves on to the next job.
                _log.LogError(ex, "Backup job {RunId} crashed", job.RunId);
            }
        }
    }

    private async Task RunJobAsync(BackupJob job, CancellationToken ct)
    {
        // Taken once and reused as StartedAt, in the stored file name, and therefore as the order
        // retention sorts by.
        var started = DateTime.UtcNow;
        // CurrentValue is read per job, so changed options apply from the next job on.
        var opts = _options.CurrentValue;
        var storageRoot = Path.GetFullPath(opts.StorageRoot);
        Directory.CreateDirectory(storageRoot);

        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ssh = scope.ServiceProvider.GetRequiredService<SshTunnelService>();

        var run = await db.BackupRuns.FirstOrDefaultAsync(r => r.Id == job.RunId, ct);
        if (run is null)
        {
            _log.LogWarning("Backup run {RunId} not found", job.RunId);
            return;
        }
        // A run cancelled while it waited in the queue is not started.
        if (run.Status == BackupRunStatus.Cancelled) return;

        // The name is built from the run id with the "N" format, and FileMode.Create below
        // overwrites a file left by an earlier attempt of the same run.
        var tempFile = Path.Combine(Path.GetTempPath(), $"polyStudioBackup_{run.Id:N}.bin");

        // A connector deleted after the run was queued, or a folder that cannot be created, fails
        // the run like any later error.
        try
        {
            var connector = await db.Connectors.AsNoTracking()
                .Include(c => c.SshTunnel)
                .FirstOrDefaultAsync(c => c.Id == job.ConnectorId, ct);
            if (connector is null)
                throw new InvalidOperationException($"Connector {job.ConnectorId} not found.");

            // Falls back from the triggering user to the connector's creator to "system"; for
            // example, a whitespace TriggeredById with CreatedById "u1" gives "u1".
            var userId = !string.IsNullOrWhiteSpace(job.TriggeredById) ? job.TriggeredById
                         : !string.IsNullOrWhiteSpace(connector.CreatedById) ? connector.CreatedById : "system";

            // Resolve username for folder structure
            var backupUser = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct);
            // If no user row matches, the id itself names the folder.
            var userName = backupUser?.UserName ?? userId;
            var userConnectorDir = BackupPathHelper.GetConnectorDirectory(storageRoot, userName, connector.Label, connector.Id);
            Directory.CreateDirectory(userConnectorDir);

            // Running is saved before the provider starts, so a crash leaves a row for the startup
            // cleanup to fail.
            run.Status = BackupRunStatus.Running;
            run.StartedAt = started;
            run.TriggeredById = userId;
            await db.SaveChangesAsync(ct);

            SetProgress(run.Id, new BackupProgress(run.Id, BackupRunStatus.Running, 0, null, null));

            // The provider is disposed at the end of the try block, after retention.
            await using var provider = ProviderRegistry.Create(connector, ssh);
            var request = new BackupRequest
            {
                Mode = job.Mode,
                Compression = job.Compression,
                Tools = job.Tools
            };

            BackupArtifact artifact;
            await using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None, bufferSize: 65536, useAsync: true))
            {
                artifact = await provider.BackupAsync(request, fs, ct);
                await fs.FlushAsync(ct);
            }

            // Metadata is set on the tracked row before the size check, so the catch's save stores
            // it even when the check fails.
            run.FileName = artifact.SuggestedFileName;
            run.ContentType = artifact.ContentType;
            run.BytesWritten = artifact.BytesWritten;
            run.Sha256 = artifact.Sha256;
            run.Notes = artifact.Notes;

            // The size is checked only after the whole file is written; an oversize file is then
            // deleted by the finally.
            if (File.Exists(tempFile) && new FileInfo(tempFile).Length > opts.MaxFileBytes)
                throw new InvalidOperationException($"Backup file exceeds MaxFileBytes ({opts.MaxFileBytes}).");

            // GetFileName drops any directory part of the provider's suggested name, so
            // "../x/db.sql" becomes "db.sql" and stays inside the connector folder.
            var safeFileName = Path.GetFileName(run.FileName);
            var safeTimestamp = started.ToString("yyyyMMdd_HHmmss");
            var safeMode = job.Mode.ToString();
            var safeCompression = job.Compression.ToString();
            // Names follow "{timestamp}_{Mode}_{Compression}_{name}", with the timestamp in
            // yyyyMMdd_HHmmss form.
            var storedFile = $"{safeTimestamp}_{safeMode}_{safeCompression}_{safeFileName}";
            var finalPath = Path.Combine(userConnectorDir, storedFile);
            // With overwrite false, an existing file of the same name throws and the run fails.
            File.Move(tempFile, finalPath, overwrite: false);
            // Clearing the path makes the finally skip deletion, since the file now lives at
            // finalPath.
            tempFile = "";

            run.FilePath = finalPath;
            run.TriggeredById = userId;
            run.Status = BackupRunStatus.Succeeded;
            run.FinishedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);

            SetProgress(run.Id, new BackupProgress(run.Id, BackupRunStatus.Succeeded, run.BytesWritten, run.FileName, null));
            _log.LogInformation("Backup {RunId} succeeded for {Connector}: {Bytes} bytes, path={Path}, sha256={Sha}",
                run.Id, connector.Label, run.BytesWritten, finalPath, run.Sha256);

            // Retention runs after success is saved, so the new backup is counted among the copies
            // kept. Its failure leaves the run Succeeded, as its file is stored.
            try { await ApplyRetentionAsync(db, job.ConnectorId, opts.Retention.MaxCopies, ct); }
            catch (Exception ex) { _log.LogWarning(ex, "Retention after backup {RunId} failed", run.Id); }
        }
        // A killed tool may fail with its own error rather than OperationCanceledException.
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Any exception raised while the token is cancelled, whether from shutdown, Cancel or
            // the timeout, is recorded as Cancelled; the save uses None because ct is already
            // tripped.
            run.Status = BackupRunStatus.Cancelled;
            run.FinishedAt = DateTime.UtcNow;
            run.Error = "Backup timed out or was cancelled.";
            await db.SaveChangesAsync(CancellationToken.None);
            SetProgress(run.Id, new BackupProgress(run.Id, BackupRunStatus.Cancelled, 0, null, "Cancelled"));
        }
        catch (Exception ex)
        {
            run.Status = BackupRunStatus.Failed;
            run.FinishedAt = DateTime.UtcNow;
            // Only the message is stored; the full exception goes to the log.
            run.Error = ex.Message;
            await db.SaveChangesAsync(CancellationToken.None);
            SetProgress(run.Id, new BackupProgress(run.Id, BackupRunStatus.Failed, 0, null, ex.Message));
            _log.LogError(ex, "Backup {RunId} failed", run.Id);
        }
        finally
        {
            if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
            {
                // Delete errors are ignored, so cleanup never replaces the original exception.
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    private async Task ApplyRetentionAsync(
        AppDbContext db,
        Guid connectorId,
        int maxCopies,
        CancellationToken ct)
    {
        // Zero or a negative value turns retention off.
        if (maxCopies <= 0) return;

        // Rows are ordered newest first, so Skip keeps the newest; with maxCopies 3 and 5
        // successful rows, the two oldest are removed.
        var rows = await db.BackupRuns
            .Where(r => r.ConnectorId == connectorId && r.Status == BackupRunStatus.Succeeded)
            .OrderByDescending(r => r.StartedAt)
            .ToListAsync(ct);

        if (rows.Count <= maxCopies) return;

        var toRemove = rows.Skip(maxCopies).ToList();
        foreach (var r in toRemove)
        {
            try
            {
                if (!string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath))
                    File.Delete(r.FilePath);
            }
            catch { /* best effort */ }

            // The row is removed even if deleting its file failed.
            db.BackupRuns.Remove(r);
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Each call replaces the previous snapshot for the run.
    /// </summary>
    private void SetProgress(Guid runId, BackupProgress p)
    {
        lock (_progress)
            _progress[runId] = p;
    }
}
