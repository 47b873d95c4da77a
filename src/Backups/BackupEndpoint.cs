/*
 * Registers the HTTP endpoints under /api/backups for backups of database connectors. Callers can
 * read which backup modes a connector supports, queue runs, list, inspect, download, cancel and
 * delete runs, and view or trigger scheduled backups. Every handler reads the caller's
 * name-identifier claim and admin role, then grants access to admins, to the connector's creator,
 * or, for run routes, to the user who triggered the run. Both queuing routes follow the same
 * order: ownership check, license check, a Pending BackupRun row saved to the database, then a
 * BackupJob handed to BackupService. Live progress and cancellation go through BackupService,
 * keyed by run id, and scheduler timing comes from BackupScheduler.
 */
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;

namespace DbTools.Backups;

/// <summary>Minimal-API endpoints for the backup feature.</summary>
public static class BackupEndpoint
{
    /// <summary>
    /// Builds every route on one group, so each gets the same prefix, the "Backups" tag and the
    /// "ApiPolicy" authorization policy. Handlers get AppDbContext, BackupService and the other
    /// services as parameters.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/backups")
                       .WithTags("Backups")
                       .RequireAuthorization("ApiPolicy");

        // ---- per-connector backup options (which modes this DB supports) ----
        group.MapGet("/options/{connectorId:guid}", async (
            Guid connectorId, AppDbContext db, HttpContext http) =>
        {
            // A missing name-identifier claim becomes an empty string rather than null, so the
            // string comparisons below never see null.
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // The connector is only read here, so change tracking is turned off.
            var c = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == connectorId);
            // An unknown id returns 404 before ownership is checked, and an existing connector
            // that is not the caller's returns 403.
            if (c is null) return Results.NotFound();
            if (!isAdmin && c.CreatedById != me) return Results.Forbid();

            // The modes depend only on the connector's DbKind and are returned as enum names so
            // clients can send them back to the enqueue route.
            var modes = ProviderRegistry.SupportedBackupModesFor(c.DbKind)
                                       .Select(m => m.ToString())
                                       .ToArray();
            return Results.Ok(new BackupOptionsDto(modes));
        });

        // ---- enqueue a backup run for a connector ----
        group.MapPost("/connectors/{connectorId:guid}", async (
            Guid connectorId,
            [FromBody] CreateBackupRequest req,
            AppDbContext db,
            HttpContext http,
            LicenseService license,
            BackupService svc,
            Microsoft.Extensions.Options.IOptions<BackupOptions> options) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            var c = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == connectorId);
            if (c is null) return Results.NotFound();
            if (!isAdmin && c.CreatedById != me) return Results.Forbid();

            // License quota check — HTTP 402, override=true.
            try
            {
                // EnsureConnectorAllowed signals a quota breach by throwing LicenseQuotaException.
                // It is caught here and turned into a 402 response, so no run row is created when
                // the quota is exceeded.
                license.EnsureConnectorAllowed(db, connectorId);
            }
            catch (LicenseQuotaException lex)
            {
                // The 402 body carries the exception message, the feature that hit the quota, an
                // override flag set to true and an upgrade link.
                return Results.Json(new
                {
                    error    = lex.Message,
                    @override = true,
                    feature  = lex.Feature,
                    upgradeUrl = "https://product.example/#pricing"
                }, statusCode: 402);
            }

            // The mode is matched to a BackupMode name ignoring case, so "logical" selects
            // BackupMode.Logical. Text that does not parse returns 400 before anything is written.
            if (!Enum.TryParse<BackupMode>(req.Mode, ignoreCase: true, out var mode))
                return Results.BadRequest(new { error = $"unknown mode '{req.Mode}'" });

            // Gzip is the default. A blank or missing compression keeps it, while non-blank text
            // that does not parse returns 400. When the text parses, TryParse overwrites the
            // default through the out argument.
            var compression = BackupCompression.Gzip;
            if (!string.IsNullOrWhiteSpace(req.Compression) &&
                !Enum.TryParse<BackupCompression>(req.Compression, ignoreCase: true, out compression))
                return Results.BadRequest(new { error = $"unknown compression '{req.Compression}'" });

            // The connector's label and DbKind are copied into the run, so list and detail
            // responses can be built from the run row alone.
            var run = new BackupRun
            {
                ConnectorId    = c.Id,
                ConnectorLabel = c.Label,
                DbKind         = c.DbKind.ToString(),
                Mode           = mode,
                Compression    = compression,
                TriggeredBy    = BackupTriggerKind.Manual,
                TriggeredById  = me,
                Status         = BackupRunStatus.Pending,
                StartedAt      = DateTime.UtcNow
            };
            db.BackupRuns.Add(run);
            // The run is saved before the job is queued, so the row already exists when the job
            // refers to it by RunId.
            await db.SaveChangesAsync();

            // The job takes the tool settings from the current BackupOptions and the mode and
            // compression checked above.
            await svc.EnqueueAsync(new BackupJob(
                RunId:             run.Id,
                ConnectorId:       c.Id,
                TriggeredById:     me,
                TriggeredBy:       BackupTriggerKind.Manual,
                Mode:              mode,
                Compression:       compression,
                Tools:             options.Value.Tools));

            return Results.Ok(new { runId = run.Id });
        });

        // ---- list runs (own connectors only unless admin) ----
        group.MapGet("/runs", async (
            AppDbContext db,
            HttpContext http,
            Guid? connectorId,
            string? status,
            int take = 0) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            // Limits the page size: take 0 or below becomes 50, 800 becomes 500, and 120 stays
            // 120.
            take = take <= 0 ? 50 : Math.Min(take, 500);

            var q = db.BackupRuns.AsNoTracking().AsQueryable();

            // Non-admins see backups from their owned connectors and their own runs.
            if (!isAdmin)
            {
                // The caller's connector ids are loaded first so the run filter below can test
                // them with Contains against an in-memory list.
                var userConnectorIds = await db.Connectors.AsNoTracking()
                    .Where(c => c.CreatedById == me)
                    .Select(c => c.Id)
                    .ToListAsync();
                // A non-admin sees a run they triggered even on a connector they do not own, and
                // every run on a connector they created.
                q = q.Where(r => r.TriggeredById == me
                              || userConnectorIds.Contains(r.ConnectorId));
            }

            // The optional connector filter narrows the ownership filter further; it never widens
            // what a non-admin can see.
            if (connectorId.HasValue)
                q = q.Where(r => r.ConnectorId == connectorId.Value);

            // A status that does not parse is ignored, and the list is returned without a status
            // filter instead of a 400.
            if (!string.IsNullOrWhiteSpace(status) &&
                Enum.TryParse<BackupRunStatus>(status, true, out var st))
                q = q.Where(r => r.Status == st);

            // Returns the newest runs first, by StartedAt, up to the clamped take.
            var rows = await q.OrderByDescending(r => r.StartedAt).Take(take).ToListAsync();
            return Results.Ok(rows.Select(ToDto).ToList());
        });

        // ---- run detail ----
        group.MapGet("/runs/{runId:guid}", async (
            Guid runId, AppDbContext db, HttpContext http, BackupService svc) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // Run routes look up the run first, because access can come from the run's triggering
            // user as well as from connector ownership.
            var run = await db.BackupRuns.AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == runId);
            if (run is null) return Results.NotFound();

            // Admin, triggering user, or owner of the connector
            if (!isAdmin && run.TriggeredById != me)
            {
                // Connector ownership is only queried when the caller is neither an admin nor the
                // triggering user.
                var owns = await db.Connectors.AsNoTracking()
                    .AnyAsync(c => c.Id == run.ConnectorId && c.CreatedById == me);
                if (!owns) return Results.Forbid();
            }

            // Progress is added only when BackupService has a non-null entry for this run.
            // Otherwise the response holds just the stored run.
            if (svc.TryGetProgress(runId, out var p) && p is not null)
                return Results.Ok(new { run = ToDto(run), progress = p });

            return Results.Ok(new { run = ToDto(run) });
        });

        // ---- download artifact ----
        group.MapGet("/runs/{runId:guid}/download", async (
            Guid runId, AppDbContext db, HttpContext http) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            var run = await db.BackupRuns.AsNoTracking()
                .FirstOrDefaultAsync(r => r.Id == runId);
            if (run is null) return Results.NotFound();

            // If the connector no longer exists, owner is null. Access then depends only on admin
            // role or on having triggered the run.
            var owner = await db.Connectors.AsNoTracking()
                .Where(c => c.Id == run.ConnectorId)
                .Select(c => c.CreatedById)
                .FirstOrDefaultAsync();
            var isAllowed = isAdmin
                || run.TriggeredById == me
                || (!string.IsNullOrEmpty(owner) && owner == me);
            if (!isAllowed) return Results.Forbid();

            // Only a Succeeded run can be downloaded. Any other status returns 400 with the
            // current status named.
            if (run.Status != BackupRunStatus.Succeeded)
                return Results.BadRequest(new { error = $"Run status is {run.Status}" });

            // The stored path goes through BackupPathHelper. An empty or null result means there
            // is no file to serve and returns 404.
            var full = BackupPathHelper.ResolveFilePath(run.FilePath);
            if (string.IsNullOrEmpty(full))
                return Results.NotFound(new { error = "Artifact file is missing." });

            // The stored file name and content type are used when set. Otherwise the name comes
            // from the resolved path and the type is application/octet-stream.
            var fileName = !string.IsNullOrWhiteSpace(run.FileName)
                ? run.FileName!
                : Path.GetFileName(full);
            var ct = !string.IsNullOrWhiteSpace(run.ContentType)
                ? run.ContentType!
                : "application/octet-stream";

            return Results.File(full, ct, fileName);
        });

        // ---- cancel a running backup ----
        group.MapPost("/runs/{runId:guid}/cancel", async (
            Guid runId, AppDbContext db, HttpContext http, BackupService svc) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // This query is tracked, unlike the read-only ones, because the run's status is
            // changed and saved below.
            var run = await db.BackupRuns.FirstOrDefaultAsync(r => r.Id == runId);
            if (run is null) return Results.NotFound();

            var owner = await db.Connectors.AsNoTracking()
                .Where(c => c.Id == run.ConnectorId)
                .Select(c => c.CreatedById)
                .FirstOrDefaultAsync();
            var isAllowed = isAdmin
                || run.TriggeredById == me
                || (!string.IsNullOrEmpty(owner) && owner == me);
            if (!isAllowed) return Results.Forbid();

            // Only Pending or Running runs change. A run in any other status is left as it is, and
            // its current status is returned.
            if (run.Status == BackupRunStatus.Running || run.Status == BackupRunStatus.Pending)
            {
                run.Status     = BackupRunStatus.Cancelled;
                run.FinishedAt = DateTime.UtcNow;
                run.Error      = "Cancelled by user";
                await db.SaveChangesAsync();
                // Stops the job if it is running; a queued one sees Cancelled and is skipped.
                svc.Cancel(runId);
            }
            // The response reports the status after the request, so an already finished run shows
            // its real outcome rather than Cancelled.
            return Results.Ok(new { ok = true, status = run.Status.ToString() });
        });

        // ---- delete a run and its artifact file ----
        group.MapDelete("/runs/{runId:guid}", async (Guid runId, AppDbContext db, HttpContext http) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // The run is tracked so it can be removed from the context below.
            var run = await db.BackupRuns.FirstOrDefaultAsync(r => r.Id == runId);
            if (run is null) return Results.NotFound();

            var owner = await db.Connectors.AsNoTracking()
                .Where(c => c.Id == run.ConnectorId)
                .Select(c => c.CreatedById)
                .FirstOrDefaultAsync();
            var isAllowed = isAdmin
                || run.TriggeredById == me
                || (!string.IsNullOrEmpty(owner) && owner == me);
            if (!isAllowed) return Results.Forbid();

            try
            {
                // File deletion uses run.FilePath as stored. Any exception is swallowed, so the
                // database row is removed even when the file cannot be deleted.
                if (!string.IsNullOrEmpty(run.FilePath) && File.Exists(run.FilePath))
                    File.Delete(run.FilePath);
            }
            catch { /* best-effort */ }

            db.BackupRuns.Remove(run);
            await db.SaveChangesAsync();
            return Results.Ok(new { deleted = true });
        });

        // ---- scheduler status (per-connector last/next fire, any user sees their own) ----
        group.MapGet("/scheduler", async (
            AppDbContext db,
            HttpContext http,
            [FromServices] BackupScheduler scheduler,
            Microsoft.Extensions.Options.IOptions<BackupOptions> options) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // Non-admins only see the schedules of connectors they created.
            var q = db.Connectors.AsNoTracking().AsQueryable();
            if (!isAdmin) q = q.Where(c => c.CreatedById == me);

            var connectors = await q.OrderBy(c => c.Label).ToListAsync();
            var rows = connectors.Select(c =>
            {
                // NextFireUtc is keyed by connector id. A connector with no entry reports a null
                // next fire time.
                var hasNext = scheduler.NextFireUtc.TryGetValue(c.Id, out var next);
                return new SchedulerConnectorStatus(
                    c.Id, c.Label, c.DbKind.ToString(), c.ScheduleEnabled,
                    c.ScheduleCron,
                    c.ScheduleMode.ToString(),
                    c.ScheduleCompression.ToString(),
                    c.LastScheduledAt,
                    hasNext ? next : null);
            }).ToList();

            // TickIntervalSeconds is reported as the fixed value 30, not read from options.
            return Results.Ok(new SchedulerStatusResponse(
                GlobalEnabled:       options.Value.Scheduler.Enabled,
                LastTickUtc:         scheduler.LastTickUtc,
                TickIntervalSeconds: 30,
                Connectors:          rows));
        });

        // ---- manually trigger an immediate backup with the connector's schedule settings ----
        group.MapPost("/scheduler/run-now/{connectorId:guid}", async (
            Guid connectorId,
            AppDbContext db,
            HttpContext http,
            LicenseService license,
            [FromServices] BackupService svc,
            Microsoft.Extensions.Options.IOptions<BackupOptions> options) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // Run-now uses the same access and license checks as the manual enqueue route. Mode
            // and compression come from the connector's settings instead of the request body.
            var c = await db.Connectors.FirstOrDefaultAsync(x => x.Id == connectorId);
            if (c is null) return Results.NotFound();
            if (!isAdmin && c.CreatedById != me) return Results.Forbid();

            try
            {
                license.EnsureConnectorAllowed(db, connectorId);
            }
            catch (LicenseQuotaException lex)
            {
                return Results.Json(new
                {
                    error    = lex.Message,
                    @override = true,
                    feature  = lex.Feature,
                    upgradeUrl = "https://product.example/#pricing"
                }, statusCode: 402);
            }

            // When scheduling is off for the connector, the run uses Logical mode with Gzip instead
            // of the stored schedule settings.
            var mode        = c.ScheduleEnabled ? c.ScheduleMode        : BackupMode.Logical;
            var compression = c.ScheduleEnabled ? c.ScheduleCompression : BackupCompression.Gzip;

            // The run is recorded as Manual with the caller as TriggeredById, and Notes marks it
            // as started from the scheduler panel.
            var run = new BackupRun
            {
                ConnectorId    = c.Id,
                ConnectorLabel = c.Label,
                DbKind         = c.DbKind.ToString(),
                Mode           = mode,
                Compression    = compression,
                TriggeredBy    = BackupTriggerKind.Manual,
                TriggeredById  = me,
                Status         = BackupRunStatus.Pending,
                StartedAt      = DateTime.UtcNow,
                Notes          = "Manual run-now (admin from scheduler panel)"
            };
            db.BackupRuns.Add(run);
            await db.SaveChangesAsync();

            // The job carries the mode and compression chosen above, so it matches the stored run
            // row.
            await svc.EnqueueAsync(new BackupJob(
                RunId:             run.Id,
                ConnectorId:       c.Id,
                TriggeredById:     me,
                TriggeredBy:       BackupTriggerKind.Manual,
                Mode:              mode,
                Compression:       compression,
                Tools:             options.Value.Tools));

            return Results.Ok(new { runId = run.Id });
        });
    }

    /// <summary>
    /// Turns enums into their names and an empty Sha256 into null, so clients see either a hash or
    /// nothing.
    /// </summary>
    private static BackupRunDto ToDto(BackupRun r) => new(
        r.Id, r.ConnectorId, r.ConnectorLabel, r.DbKind,
        r.Mode.ToString(), r.Compression.ToString(), r.Status.ToString(),
        r.StartedAt, r.FinishedAt, r.BytesWritten, r.FileName, r.ContentType,
        string.IsNullOrEmpty(r.Sha256) ? null : r.Sha256,
        r.Error, r.Notes,
        r.TriggeredBy.ToString(), r.TriggeredById);
}
