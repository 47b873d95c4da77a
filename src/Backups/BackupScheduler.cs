/*
 * A background service that runs a tick every 30 seconds. Each tick opens a DI scope for the
 * database and licence, then makes two passes. The backup pass computes each scheduled connector's
 * next cron time and publishes it in NextFireUtc. When a backup is due and scheduling is enabled,
 * it saves a Pending BackupRun together with LastScheduledAt and queues the job. The sync pass
 * does the same for enabled sync schedules, starting each due sync as a background task and
 * tracking running ones so they never overlap. The public dictionaries and LastTickUtc expose this
 * state to other readers.
 */
using System.Collections.Concurrent;
using DbTools.Auth;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DbTools.Backups;

/// <summary>
/// Every 30 seconds: queues the scheduled backups of connectors whose cron is due (when
/// Backups:Scheduler:Enabled is on) and starts the due sync schedules. Cron times are UTC.
/// </summary>
public class BackupScheduler : BackgroundService
{
    /// <summary>
    /// A due time can be acted on up to one interval late.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The database and licence service are resolved from a fresh scope on each tick instead of
    /// being held in fields.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BackupService _backups;
    private readonly SyncService _sync;
    private readonly IOptionsMonitor<BackupOptions> _options;
    private readonly ILogger<BackupScheduler> _log;
    /// <summary>When a scheduled connector without LastScheduledAt was first seen.</summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _firstSeen = new();
    /// <summary>When each sync schedule was last fired by this process.</summary>
    private readonly ConcurrentDictionary<Guid, DateTime> _syncFired = new();
    /// <summary>The sync schedules whose run has not finished.</summary>
    private readonly ConcurrentDictionary<Guid, bool> _syncRunning = new();

    /// <summary>Next scheduled backup of each scheduled connector (connector id → UTC).</summary>
    public ConcurrentDictionary<Guid, DateTime> NextFireUtc { get; } = new();

    /// <summary>Next run of each enabled sync schedule (schedule id → UTC).</summary>
    public ConcurrentDictionary<Guid, DateTime> NextSyncFireUtc { get; } = new();

    /// <summary>When the last tick started; null before the first one.</summary>
    public DateTime? LastTickUtc { get; private set; }

    public BackupScheduler(
        IServiceScopeFactory scopeFactory,
        BackupService backups,
        SyncService sync,
        IOptionsMonitor<BackupOptions> options,
        ILogger<BackupScheduler> log)
    {
        _scopeFactory = scopeFactory;
        _backups = backups;
        _sync = sync;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// The first tick comes one interval after start, once BackupService has failed the runs an
    /// earlier process left Pending.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first tick comes one interval after start.
        using var timer = new PeriodicTimer(TickInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Stopping ends the loop; any other failure is logged and the next tick still runs.
            try { await TickAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "Backup scheduler tick failed"); }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // This is set before any work, so it changes even when the tick then fails.
        LastTickUtc = now;
        var opts = _options.CurrentValue;
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var license = scope.ServiceProvider.GetRequiredService<LicenseService>();

        // ---- scheduled backups ----
        var connectors = await db.Connectors
            .Where(c => c.ScheduleEnabled && c.ScheduleCron != null && c.ScheduleCron != "")
            .ToListAsync(ct);
        // Connectors that are no longer scheduled lose their entries, so if they are re-enabled
        // the first-seen time starts fresh.
        foreach (var gone in NextFireUtc.Keys.Except(connectors.Select(c => c.Id)).ToList())
        {
            NextFireUtc.TryRemove(gone, out _);
            _firstSeen.TryRemove(gone, out _);
        }
        foreach (var c in connectors)
        {
            var cron = TryParse(c.ScheduleCron!, c.Id);
            // With no LastScheduledAt, the basis is the time this process first saw the connector,
            // so the schedule counts from then and not from some past slot.
            var next = cron?.NextAfter(c.LastScheduledAt ?? _firstSeen.GetOrAdd(c.Id, now));
            // An unparsable cron or one with no later time removes the entry and skips the
            // connector.
            if (next is null) { NextFireUtc.TryRemove(c.Id, out _); continue; }
            NextFireUtc[c.Id] = next.Value;
            // Next times are published even while the scheduler is disabled; only queuing depends
            // on it.
            if (next > now || !opts.Scheduler.Enabled) continue;

            // A connector refused by the licence keeps its old LastScheduledAt, so it stays due
            // and logs a warning every tick.
            try { license.EnsureConnectorAllowed(db, c.Id); }
            catch (LicenseQuotaException ex)
            {
                _log.LogWarning("Scheduled backup of {Connector} skipped: {Error}", c.Label, ex.Message);
                continue;
            }

            var run = new BackupRun
            {
                ConnectorId    = c.Id,
                ConnectorLabel = c.Label,
                DbKind         = c.DbKind.ToString(),
                Mode           = c.ScheduleMode,
                Compression    = c.ScheduleCompression,
                TriggeredBy    = BackupTriggerKind.Scheduled,
                TriggeredById  = c.CreatedById,
                Status         = BackupRunStatus.Pending,
                StartedAt      = now
            };
            db.BackupRuns.Add(run);
            // LastScheduledAt and the new run are saved together before queuing, so the next tick
            // counts from now and does not queue the same slot again.
            c.LastScheduledAt = now;
            await db.SaveChangesAsync(ct);

            // A connector without a creator is queued with an empty TriggeredById.
            await _backups.EnqueueAsync(new BackupJob(
                RunId:         run.Id,
                ConnectorId:   c.Id,
                TriggeredById: c.CreatedById ?? "",
                TriggeredBy:   BackupTriggerKind.Scheduled,
                Mode:          c.ScheduleMode,
                Compression:   c.ScheduleCompression,
                Tools:         opts.Tools));

            // After queuing, the published time moves on to the next slot after now.
            if (cron!.NextAfter(now) is { } after) NextFireUtc[c.Id] = after;
            else NextFireUtc.TryRemove(c.Id, out _);
        }

        // ---- sync schedules ----
        var schedules = await db.SyncSchedules.AsNoTracking().Where(s => s.Enabled).ToListAsync(ct);
        // Disabled or deleted schedules are dropped from the published times.
        foreach (var gone in NextSyncFireUtc.Keys.Except(schedules.Select(s => s.Id)).ToList())
            NextSyncFireUtc.TryRemove(gone, out _);
        foreach (var s in schedules)
        {
            // One run per schedule at a time; its next fire was moved on when it started.
            if (_syncRunning.ContainsKey(s.Id)) continue;
            // If this process fired the schedule after LastSyncAt (or CreatedAt), the basis
            // becomes that firing, so the same slot is not fired twice.
            var basis = s.LastSyncAt ?? s.CreatedAt;
            if (_syncFired.TryGetValue(s.Id, out var fired) && fired > basis) basis = fired;
            var cron = TryParse(s.Cron, s.Id);
            var next = cron?.NextAfter(basis);
            if (next is null) { NextSyncFireUtc.TryRemove(s.Id, out _); continue; }
            NextSyncFireUtc[s.Id] = next.Value;
            if (next > now) continue;

            // The firing is recorded before the licence check, so a schedule skipped for licence
            // waits for its next slot instead of retrying every tick.
            _syncFired[s.Id] = now;
            if (cron!.NextAfter(now) is { } after) NextSyncFireUtc[s.Id] = after;
            else NextSyncFireUtc.TryRemove(s.Id, out _);

            // A non-null result means a source or target connector is beyond the licence.
            if (SyncEndpoint.EnsureDirectSyncAllowed(license, db, s.SourceConnectorId, s.TargetConnectorId) is not null)
            {
                _log.LogWarning("Sync schedule {Schedule} skipped: a connector is beyond the licence", s.Label);
                continue;
            }

            var req = new DirectSyncRequest(s.SourceConnectorId, s.TargetConnectorId, s.TakeSafetyBackup,
                s.CleanTarget, s.Mode, s.Compression, s.Id);
            // The schedule is marked running before the task starts, so the next tick skips it;
            // the finally block clears the mark even when the sync fails.
            _syncRunning[s.Id] = true;
            // The tick does not wait for the sync; CancellationToken.None keeps the task start
            // from being cancelled, while the sync itself still gets ct.
            _ = Task.Run(async () =>
            {
                try { await _sync.ExecuteSyncAsync(req, s.CreatedById, ct); }
                catch (Exception ex) { _log.LogError(ex, "Scheduled sync {Schedule} failed", s.Label); }
                finally { _syncRunning.TryRemove(s.Id, out _); }
            }, CancellationToken.None);
        }
    }

    /// <summary>The parsed cron, or null (logged) when a stored expression does not parse.</summary>
    private CronExpression? TryParse(string cron, Guid id)
    {
        // Only ArgumentException is handled here; any other exception falls through to the tick's
        // catch.
        try { return CronExpression.Parse(cron); }
        catch (ArgumentException ex)
        {
            // An invalid stored cron is logged again on every tick until it is changed.
            _log.LogWarning("Cron '{Cron}' of {Id} is invalid: {Error}", cron, id, ex.Message);
            return null;
        }
    }
}
