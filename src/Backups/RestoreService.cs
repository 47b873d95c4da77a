/*
 * Runs database restore jobs one at a time in the background. Callers add jobs with EnqueueAsync
 * to a small bounded queue. On start, ExecuteAsync first marks runs left Pending or Running as
 * Failed, then reads jobs in order, giving each a 30-minute limit tied to host shutdown.
 * RunJobAsync streams each job's source file into a provider restore and records the outcome in
 * the run's database row and in an in-memory progress map, which TryGetProgress reads under the
 * same lock SetProgress writes with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DbTools.Backups;

public class RestoreService : BackgroundService
{
    private readonly Channel<RestoreJob> _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<BackupOptions> _options;
    private readonly ILogger<RestoreService> _log;

    /// <summary>
    /// The worker loop writes this map and outside callers read it, so every access locks on the
    /// dictionary itself. It holds only runs that reached RunJobAsync in this process.
    /// </summary>
    private readonly Dictionary<Guid, RestoreProgress> _progress = new();

    public RestoreService(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<BackupOptions> options,
        ILogger<RestoreService> log)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _log = log;
        // With capacity 4 and Wait mode, a fifth waiting job holds EnqueueAsync until the worker
        // takes one. SingleReader matches the one loop in ExecuteAsync, while several callers may
        // write at once.
        _queue = Channel.CreateBounded<RestoreJob>(new BoundedChannelOptions(capacity: 4)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });
    }

    /// <summary>
    /// Completes once the job is queued, not when it finishes. No token is passed, so a caller
    /// waits as long as the queue stays full.
    /// </summary>
    public ValueTask EnqueueAsync(RestoreJob job) => _queue.Writer.WriteAsync(job);

    /// <summary>
    /// Returns false for a run that is still queued, was never found, or belongs to an earlier
    /// process; its state then exists only in the database.
    /// </summary>
    public bool TryGetProgress(Guid runId, out RestoreProgress? progress)
    {
        lock (_progress)
        {
            return _progress.TryGetValue(runId, out progress);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If cleanup fails, only a warning is logged and the worker still goes on to serve the
        // queue.
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var orphans = await db.RestoreRuns
                .Where(r => r.Status == RestoreRunStatus.Running || r.Status == RestoreRunStatus.Pending)
                .ToListAsync(stoppingToken);
            if (orphans.Count > 0)
            {
                foreach (var r in orphans)
                {
                    r.Status = RestoreRunStatus.Failed;
                    r.FinishedAt = DateTime.UtcNow;
                    r.Error = "Interrupted by server restart or crash";
                }
                await db.SaveChangesAsync(stoppingToken);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to clean up orphaned restore runs on startup");
        }

        await foreach (var job in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                // The linked source cancels on host shutdown or after 30 minutes, whichever comes
                // first, and is disposed after each job.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(30));
                await RunJobAsync(job, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                // RunJobAsync handles cancellation inside its own try, so this catch is reached
                // only when cancellation escapes it, for example while loading the run row.
                // Because shutdown was not requested, the timer must have fired.
                _log.LogError("Restore job {RunId} timed out after 30 minutes", job.RunId);
            }
            catch (OperationCanceledException)
            {
                // Shutdown cancellation ends the loop and the service.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged, and the loop moves on to the next job.
                _log.LogError(ex, "Restore job {RunId} crashed", job.RunId);
            }
        }
    }

    private async Task RunJobAsync(RestoreJob job, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // Each job gets its own scope, so the DbContext and tunnel service live only for that job.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db   = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ssh  = scope.ServiceProvider.GetRequiredService<SshTunnelService>();

        var run = await db.RestoreRuns.FirstOrDefaultAsync(r => r.Id == job.RunId, ct);
        // A missing run row leaves no database change and no progress entry.
        if (run is null)
        {
            _log.LogWarning("Restore run {RunId} not found", job.RunId);
            return;
        }

        try
        {
            var connector = await db.Connectors
                .AsNoTracking()
                .Include(c => c.SshTunnel)
                .FirstOrDefaultAsync(c => c.Id == job.ConnectorId, ct);
            if (connector is null)
            {
                // A connector deleted after the run was queued fails the run like any later error.
                throw new InvalidOperationException($"Connector {job.ConnectorId} not found.");
            }

            run.Status = RestoreRunStatus.Running;
            run.StartedAt = started;
            await db.SaveChangesAsync(ct);
            SetProgress(run.Id, new RestoreProgress(run.Id, RestoreRunStatus.Running, 0, null));

            await using var provider = ProviderRegistry.Create(connector, ssh);

            var request = new RestoreRequest
            {
                Mode          = job.Mode,
                Compression   = job.Compression,
                Tools         = job.Tools,
                CleanFirst    = job.CleanFirst,
            };

            // The file is opened after the run is marked Running, so a missing file fails the run
            // with the IO error's message.
            await using var fs = new FileStream(
                job.SourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, useAsync: true);

            var artifact = await provider.RestoreAsync(request, fs, ct);

            run.BytesRead = artifact.BytesRead;
            run.Notes     = artifact.Notes;
            run.Status    = RestoreRunStatus.Succeeded;
            run.FinishedAt = DateTime.UtcNow;
            // Uses CancellationToken.None so that a timeout firing after the restore has finished
            // cannot stop the success from being saved.
            await db.SaveChangesAsync(CancellationToken.None);
            SetProgress(run.Id, new RestoreProgress(run.Id, RestoreRunStatus.Succeeded, run.BytesRead, null));
            _log.LogInformation(
                "Restore {RunId} succeeded for {Connector}: {Bytes} bytes",
                run.Id, connector.Label, run.BytesRead);
        }
        catch (OperationCanceledException)
        {
            // The same message covers both a timeout and host shutdown, because this catch cannot
            // tell them apart.
            run.Status     = RestoreRunStatus.Failed;
            run.FinishedAt = DateTime.UtcNow;
            run.Error      = "Restore timed out after 30 minutes or was cancelled.";
            await db.SaveChangesAsync(CancellationToken.None);
            // Progress reports 0 bytes on failure, even if part of the file was read.
            SetProgress(run.Id, new RestoreProgress(run.Id, RestoreRunStatus.Failed, 0, run.Error));
        }
        catch (Exception ex)
        {
            run.Status     = RestoreRunStatus.Failed;
            run.FinishedAt = DateTime.UtcNow;
            run.Error      = ex.Message;
            await db.SaveChangesAsync(CancellationToken.None);
            SetProgress(run.Id, new RestoreProgress(run.Id, RestoreRunStatus.Failed, 0, ex.Message));
            _log.LogError(ex, "Restore {RunId} failed: {Error}", run.Id, ex.Message);
        }
    }

    private void SetProgress(Guid runId, RestoreProgress p)
    {
        lock (_progress)
        {
            _progress[runId] = p;
        }
    }
}
