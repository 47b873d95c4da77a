/*
 * Exposes authenticated HTTP endpoints under /api/sync for connector-to-connector syncs, both run
 * immediately and stored as cron schedules. Each endpoint that starts or creates a sync first
 * passes its source and target connector ids through EnsureDirectSyncAllowed, which returns a 402
 * result or null. Immediate runs hand a DirectSyncRequest to SyncService.ExecuteSyncAsync and map
 * its result to 200 or 400. Schedule endpoints read and write SyncSchedules through AppDbContext,
 * and the listing also reads next fire times from BackupScheduler.
 */
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;

using System.Security.Claims;


namespace DbTools.Backups;

/// <summary>
/// Direct one-to-one (connector-to-connector) synchronization. Unlike the
/// drive-based pipeline (Connector → drive file → Connector), this streams a
/// live dump/restore through SyncService so no intermediate file is kept.
/// Endpoints live here to keep the backup server's Program.cs minimally touched.
/// </summary>
public static class SyncEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Every route in this group inherits RequireAuthorization, so the user claim lookups below
        // normally find a signed-in principal.
        var group = app.MapGroup("/api/sync").RequireAuthorization();

        // Run a direct sync right now.
        // License gate is centralized here (once) rather than scattered inside
        // SyncService — every direct-sync caller (manual + both schedule paths)
        // funnels through this one method.
        group.MapPost("/run", async ([FromBody] DirectSyncRequest req, HttpContext http,
            [FromServices] SyncService syncSvc, AppDbContext db, LicenseService license) =>
        {
            // Only the license is checked here: same-connector and engine-match checks exist only
            // on schedule creation.
            var guard = EnsureDirectSyncAllowed(license, db, req.SourceConnectorId, req.TargetConnectorId);
            if (guard is not null) return guard;

            // The NameIdentifier claim becomes the acting user id, with "anonymous" as the
            // fallback when the claim is absent.
            var userId = http.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "anonymous";
            // Passing RequestAborted lets a client disconnect cancel the running sync.
            var result = await syncSvc.ExecuteSyncAsync(req, userId, http.RequestAborted);
            // A failed sync becomes a 400 carrying only Error and Message, while success returns
            // the whole result object.
            return result.Success
                ? Results.Ok(result)
                : Results.BadRequest(new { error = result.Error, message = result.Message });
        });

        // List schedules
        group.MapGet("/schedules", async (AppDbContext db, [FromServices] BackupScheduler scheduler) =>
        {
            // Both connectors are eagerly loaded so their labels and engine kinds can go into the
            // DTO without extra queries; newest schedules come first.
            var schedules = await db.SyncSchedules
                .Include(s => s.SourceConnector)
                .Include(s => s.TargetConnector)
                .OrderByDescending(s => s.CreatedAt)
                .ToListAsync();

            // A deleted or missing connector shows as "Unknown" with an empty engine kind. A
            // schedule absent from the scheduler's NextSyncFireUtc map gets a null next-fire time.
            var result = schedules.Select(s => new SyncScheduleDto(
                s.Id, s.Label,
                s.SourceConnectorId, s.SourceConnector?.Label ?? "Unknown", s.SourceConnector?.DbKind.ToString() ?? "",
                s.TargetConnectorId, s.TargetConnector?.Label ?? "Unknown", s.TargetConnector?.DbKind.ToString() ?? "",
                s.Cron, s.Enabled, s.TakeSafetyBackup, s.CleanTarget,
                s.Mode.ToString(), s.Compression.ToString(),
                s.LastSyncAt,
                scheduler.NextSyncFireUtc.TryGetValue(s.Id, out var nx) ? nx : null,
                s.LastSyncStatus, s.LastSyncError)).ToList();

            return Results.Ok(result);
        });

        // Create a schedule
        group.MapPost("/schedules", async ([FromBody] CreateSyncScheduleRequest req, AppDbContext db, HttpContext http, LicenseService license) =>
        {
            var userId = http.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "anonymous";

            // The license gate runs before the existence checks, so a quota failure returns 402
            // even for unknown connector ids.
            var guard = EnsureDirectSyncAllowed(license, db, req.SourceConnectorId, req.TargetConnectorId);
            if (guard is not null) return guard;

            // Verify both connectors exist
            var source = await db.Connectors.FindAsync(req.SourceConnectorId);
            if (source is null) return Results.BadRequest(new { error = "Source connector not found." });
            var target = await db.Connectors.FindAsync(req.TargetConnectorId);
            if (target is null) return Results.BadRequest(new { error = "Destination connector not found." });

            // Same connector check
            if (source.Id == target.Id)
                return Results.BadRequest(new { error = "Source and destination cannot be the same connector." });

            // Engine match
            if (!string.Equals(source.DbKind.ToString(), target.DbKind.ToString(), StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = $"Engine mismatch: {source.DbKind} cannot sync directly to {target.DbKind}." });

            // Cron validation
            try { CronExpression.Parse(req.Cron); }
            catch (Exception e) { return Results.BadRequest(new { error = "Invalid cron expression: " + e.Message }); }

            // A blank label defaults to "<source label> -> <target label>". Label and cron are
            // trimmed after validation, so the stored cron is the trimmed form of the string that
            // was parsed.
            var sched = new SyncSchedule
            {
                Label = string.IsNullOrWhiteSpace(req.Label) ? $"{source.Label} -> {target.Label}" : req.Label.Trim(),
                SourceConnectorId = req.SourceConnectorId, TargetConnectorId = req.TargetConnectorId,
                Cron = req.Cron.Trim(), Enabled = req.Enabled,
                TakeSafetyBackup = req.TakeSafetyBackup, CleanTarget = req.CleanTarget,
                Mode = req.Mode, Compression = req.Compression,
                CreatedById = userId, CreatedAt = DateTime.UtcNow,
            };
            db.SyncSchedules.Add(sched);
            await db.SaveChangesAsync();
            // The saved entity itself is returned, including its generated Id.
            return Results.Ok(sched);
        });

        // Toggle enabled
        group.MapPut("/schedules/{id:guid}/toggle", async (Guid id, AppDbContext db) =>
        {
            var sched = await db.SyncSchedules.FindAsync(id);
            if (sched is null) return Results.NotFound();
            // This flips the current state rather than setting a requested value, so two
            // concurrent calls cancel each other out.
            sched.Enabled = !sched.Enabled;
            await db.SaveChangesAsync();
            return Results.Ok(new { id = sched.Id, enabled = sched.Enabled });
        });

        // Delete schedule
        group.MapDelete("/schedules/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            var sched = await db.SyncSchedules.FindAsync(id);
            if (sched is null) return Results.NotFound();
            // Removal is immediate; nothing here tells BackupScheduler, so any cached next-fire
            // entry for this id stays until the scheduler refreshes.
            db.SyncSchedules.Remove(sched);
            await db.SaveChangesAsync();
            return Results.Ok(new { message = "Sync schedule deleted." });
        });

        // Manual run of an existing schedule
        group.MapPost("/schedules/{id:guid}/run-now", async (Guid id, AppDbContext db, HttpContext http, LicenseService license, [FromServices] SyncService syncSvc) =>
        {
            var sched = await db.SyncSchedules.FindAsync(id);
            if (sched is null) return Results.NotFound();

            // The license is rechecked at run time, so a schedule created under an earlier license
            // can be refused with 402.
            var guard = EnsureDirectSyncAllowed(license, db, sched.SourceConnectorId, sched.TargetConnectorId);
            if (guard is not null) return guard;

            var userId = http.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "anonymous";
            // The request is rebuilt from the stored settings and carries the schedule's Id as
            // SyncScheduleId, which /run leaves null unless the body sets it.
            var req = new DirectSyncRequest(sched.SourceConnectorId, sched.TargetConnectorId, sched.TakeSafetyBackup, sched.CleanTarget, sched.Mode, sched.Compression, sched.Id);
            var result = await syncSvc.ExecuteSyncAsync(req, userId, http.RequestAborted);
            return result.Success
                ? Results.Ok(result)
                : Results.BadRequest(new { error = result.Error, message = result.Message });
        });
    }

    /// <summary>
    /// Licensing gate for the ability to sync at all. A LicenseQuotaException thrown
    /// by EnsureConnectorAllowed is what turns this into a 402
    /// (the codebase's standard "paywalled" signal) instead of a generic 500.
    /// Returns null when allowed, else the 402 result.
    /// </summary>
    internal static IResult? EnsureDirectSyncAllowed(LicenseService license, AppDbContext db, params Guid[] connectorIds)
    {
        try
        {
            // Ids are checked in order, and the first refused id throws and ends the loop. An
            // empty array allows the sync.
            foreach (var id in connectorIds)
                license.EnsureConnectorAllowed(db, id);
            return null;
        }
        catch (LicenseQuotaException e)
        {
            // The 402 body marks paywall true and names the refused feature, so callers can tell
            // it apart from other errors.
            return Results.Json(new
            {
                error = e.Message,
                paywall = true,
                feature = e.Feature,
                upgradeUrl = "https://polystudio.example/#pricing",
            }, statusCode: StatusCodes.Status402PaymentRequired);
        }
    }
}

/// <summary>Request body for direct sync (one-to-one connector migration/sync).</summary>
public record DirectSyncRequest(
    Guid SourceConnectorId,
    Guid TargetConnectorId,
    bool TakeSafetyBackup = true,
    bool CleanTarget = true,
    BackupMode Mode = BackupMode.Logical,
    BackupCompression Compression = BackupCompression.Gzip,
    Guid? SyncScheduleId = null);
