/*
 * Exposes the HTTP API for restoring database dumps onto connectors. A restore can come from a
 * succeeded backup run, from an uploaded dump file, or from retrying an earlier restore. Each
 * start endpoint runs the same sequence: check the caller's access, load and authorize the target
 * connector, and check the license quota. It then writes a Pending RestoreRun row and hands a
 * RestoreJob to RestoreService, returning only the new run id. Read and delete endpoints cover
 * RestoreRun history, and a connector list marks which targets the license allows.
 */
using System;
using DbTools;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DbTools.Auth;
using DbTools.Backups;
using DbTools.Connectors;
using DbTools.Providers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace DbTools.Backups;

/// <summary>
/// Static holder for the route registrations; Map must be called once during startup with the
/// application's route builder.
/// </summary>
public static class RestoreEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Every route below inherits the "/api/restore" prefix, the "Restore" tag and the
        // "ApiPolicy" authorization requirement from this group.
        var group = app.MapGroup("/api/restore")
            .WithTags("Restore")
            .RequireAuthorization("ApiPolicy");

        // Restore a finished backup run against a (possibly different) connector.
        group.MapPost("/from-backup/{backupRunId:guid}",
            async (Guid backupRunId, [FromBody] RestoreFromBackupRequest req,
                    AppDbContext db, HttpContext http, RestoreService svc,
                    LicenseService license, IOptions<BackupOptions> options) =>
            {
                // CheckAccess only applies the admin/AllowNonAdmin gate; the per-resource
                // ownership checks that follow still apply to non-admins.
                var (allow, me) = CheckAccess(http, options.Value.Restore);
                if (!allow) return Results.Forbid();

                var backup = await db.BackupRuns.AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Id == backupRunId);
                if (backup is null) return Results.NotFound(new { error = "Backup run not found." });
                // As for downloading it: admin, the user who ran the backup, or the owner of its connector.
                if (!http.User.IsInRole("admin") && backup.TriggeredById != me
                    && !await db.Connectors.AnyAsync(c => c.Id == backup.ConnectorId && c.CreatedById == me))
                    return Results.Forbid();
                // Only Succeeded runs are restorable, so pending or failed backups are rejected
                // before any target lookup.
                if (backup.Status != BackupRunStatus.Succeeded)
                    return Results.BadRequest(new { error = $"Backup run status is {backup.Status}, must be Succeeded." });
                // The database row can outlive its artifact, so the file is checked on disk before
                // a RestoreRun is created for it.
                if (string.IsNullOrEmpty(backup.FilePath) || !File.Exists(backup.FilePath))
                    return Results.NotFound(new { error = "Backup artifact file is missing." });

                var connector = await db.Connectors.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == req.TargetConnectorId);
                if (connector is null) return Results.NotFound(new { error = "Target connector not found." });

                // The source backup and the target connector are authorized separately, so a user
                // may restore a backup they can read only onto a connector they created.
                if (!http.User.IsInRole("admin") && connector.CreatedById != me)
                    return Results.Forbid();

                try { license.EnsureConnectorAllowed(db, req.TargetConnectorId); }
                catch (LicenseQuotaException ex)
                {
                    // A quota failure is reported as HTTP 402 with limitReached and the feature
                    // name, so a client can tell it apart from a 403.
                    return Results.Json(new { error = ex.Message, limitReached = true, feature = ex.Feature, upgradeUrl = "https://product.example/#pricing" }, statusCode: 402);
                }

                // The backup's engine must match the target connector's engine.
                if (!string.Equals(backup.DbKind, connector.DbKind.ToString(), StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest(new { error = $"Engine mismatch: backup is {backup.DbKind} but target connector is {connector.DbKind}." });

                // The restore reuses the backup's file in place instead of copying it, and takes
                // Mode and Compression from the backup row.
                var run = new RestoreRun
                {
                    ConnectorId = connector.Id,
                    ConnectorLabel = connector.Label,
                    DbKind = connector.DbKind.ToString(),
                    SourceBackupRunId = backup.Id,
                    SourceFileName = backup.FileName,
                    FilePath = backup.FilePath,
                    Mode = backup.Mode,
                    Compression = backup.Compression,
                    Status = RestoreRunStatus.Pending,
                    TriggeredById = me,
                    StartedAt = DateTime.UtcNow,
                };
                db.RestoreRuns.Add(run);
                // Saving before enqueueing means the job refers to a run that the status endpoints
                // below can already find.
                await db.SaveChangesAsync();

                // The client's CleanFirst flag is passed through unchanged; the job runs
                // asynchronously and the response carries only the run id.
                await svc.EnqueueAsync(new RestoreJob(
                    run.Id, connector.Id, me, backup.FilePath,
                    backup.Mode, backup.Compression, options.Value.Tools, req.CleanFirst));

                return Results.Ok(new { id = run.Id });
            });

        // Upload an arbitrary dump file (.sql / .sql.gz / .zip) and restore it against a connector.
        group.MapPost("/upload/{connectorId:guid}",
            async (Guid connectorId, HttpContext http, AppDbContext db, RestoreService svc,
                    LicenseService license, IOptions<BackupOptions> options) =>
            {
                var (allow, me) = CheckAccess(http, options.Value.Restore);
                if (!allow) return Results.Forbid();

                var connector = await db.Connectors.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == connectorId);
                if (connector is null) return Results.NotFound(new { error = "Connector not found." });

                if (!http.User.IsInRole("admin") && connector.CreatedById != me)
                    return Results.Forbid();

                try { license.EnsureConnectorAllowed(db, connectorId); }
                catch (LicenseQuotaException ex)
                {
                    return Results.Json(new { error = ex.Message, limitReached = true, feature = ex.Feature, upgradeUrl = "https://product.example/#pricing" }, statusCode: 402);
                }

                // Authorization and the quota check come before the form is read, so rejected
                // callers never have their upload body processed.
                if (!http.Request.HasFormContentType)
                    return Results.BadRequest(new { error = "Expected multipart form upload." });

                var form = await http.Request.ReadFormAsync();
                var file = form.Files.GetFile("file");
                // A missing "file" part and a zero-byte file are both rejected with the same
                // message.
                if (file is null || file.Length <= 0)
                    return Results.BadRequest(new { error = "No file uploaded." });
                // MaxUploadBytes is compared against the reported length after ReadFormAsync has
                // already buffered the form.
                if (file.Length > options.Value.Restore.MaxUploadBytes)
                    return Results.BadRequest(new { error = $"File exceeds max upload size ({options.Value.Restore.MaxUploadBytes} bytes)." });

                // A missing mode field falls back to the string "Logical", which still has to
                // parse as a BackupMode below.
                var modeStr = form["mode"].FirstOrDefault() ?? "Logical";
                var compStr = form["compression"].FirstOrDefault();
                // cleanFirst defaults to true. A missing or unparsable value such as "yes" gives
                // true, and only a parsable "false" turns it off.
                var cleanFirst = !bool.TryParse(form["cleanFirst"].FirstOrDefault(), out var cf) || cf;

                // Parsing ignores case, so "logical" and "LOGICAL" are both accepted.
                if (!Enum.TryParse<BackupMode>(modeStr, true, out var mode))
                    return Results.BadRequest(new { error = $"Unknown mode '{modeStr}'." });

                // An explicit compression field takes precedence. Without one, a name ending in
                // ".gz" (for example "dump.sql.gz") selects Gzip, and anything else, including
                // ".zip", stays None.
                BackupCompression comp = BackupCompression.None;
                if (!string.IsNullOrWhiteSpace(compStr))
                {
                    if (!Enum.TryParse<BackupCompression>(compStr, true, out comp))
                        return Results.BadRequest(new { error = $"Unknown compression '{compStr}'." });
                }
                else if (file.FileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                {
                    comp = BackupCompression.Gzip;
                }

                // Save uploaded file under the connector's restores folder.
                var startedAt = DateTime.UtcNow;
                // The directory is keyed by username when the user row exists. Otherwise it falls
                // back to the raw caller id.
                var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == me);
                var username = user?.UserName ?? me;
                // StorageRoot is made absolute so the stored FilePath does not depend on the
                // process working directory.
                var fullRoot = Path.GetFullPath(options.Value.StorageRoot);
                var dir = Path.Combine(BackupPathHelper.GetConnectorDirectory(fullRoot, username, connector.Label, connector.Id), "restores");
                // CreateDirectory is a no-op when the folder already exists, so repeated uploads
                // for one connector are fine.
                Directory.CreateDirectory(dir);
                // Path.GetFileName drops any directory part of the client-supplied name. The
                // timestamp prefix gives a name like "<yyyyMMdd_HHmmss>_dump.sql", so uploads with
                // the same name land in different files unless they arrive within the same second.
                var safeUploaded = $"{startedAt:yyyyMMdd_HHmmss}_{Path.GetFileName(file.FileName)}";
                var finalPath = Path.Combine(dir, safeUploaded);

                // FileMode.Create overwrites an existing file of the same name. FileShare.None
                // keeps other readers out until the copy completes.
                await using (var fs = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                {
                    await file.CopyToAsync(fs);
                }

                // Upload runs leave SourceBackupRunId null. The delete endpoint uses this to
                // recognize files it may remove from disk.
                var run = new RestoreRun
                {
                    ConnectorId = connector.Id,
                    ConnectorLabel = connector.Label,
                    DbKind = connector.DbKind.ToString(),
                    SourceFileName = file.FileName,
                    FilePath = finalPath,
                    Mode = mode,
                    Compression = comp,
                    Status = RestoreRunStatus.Pending,
                    TriggeredById = me,
                    StartedAt = startedAt,
                };
                db.RestoreRuns.Add(run);
                await db.SaveChangesAsync();

                await svc.EnqueueAsync(new RestoreJob(
                    run.Id, connector.Id, me, finalPath,
                    mode, comp, options.Value.Tools, cleanFirst));

                return Results.Ok(new { id = run.Id });
            }).DisableAntiforgery();

        // ---- Retry Restore ----
        group.MapPost("/runs/{runId:guid}/retry",
            async (Guid runId, AppDbContext db, HttpContext http, RestoreService svc, IOptions<BackupOptions> options) =>
            {
                var (allow, me) = CheckAccess(http, options.Value.Restore);
                if (!allow) return Results.Forbid();

                // The previous run is read without tracking because a fresh run is created instead
                // of mutating it.
                var previousRun = await db.RestoreRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId);
                if (previousRun is null) return Results.NotFound(new { error = "Restore run not found." });

                var connector = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(c => c.Id == previousRun.ConnectorId);
                if (connector is null) return Results.NotFound(new { error = "Target connector no longer exists." });

                // Retry ownership is looser than for reading a run: the original triggerer or the
                // connector owner may retry, besides admins.
                if (!http.User.IsInRole("admin") && previousRun.TriggeredById != me && connector.CreatedById != me)
                    return Results.Forbid();

                // The file recorded on the previous run is preferred. If it is gone, a
                // backup-based run falls back to its source backup's current file.
                string? sourceFile = previousRun.FilePath;
                if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile))
                {
                    if (previousRun.SourceBackupRunId.HasValue)
                    {
                        var srcBackup = await db.BackupRuns.AsNoTracking().FirstOrDefaultAsync(b => b.Id == previousRun.SourceBackupRunId.Value);
                        if (srcBackup != null && !string.IsNullOrEmpty(srcBackup.FilePath) && File.Exists(srcBackup.FilePath))
                        {
                            sourceFile = srcBackup.FilePath;
                        }
                    }
                }

                // This check is repeated because the fallback may not have found a file either,
                // and upload-based runs have no fallback at all.
                if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile))
                {
                    return Results.NotFound(new { error = "The source backup/restore file is missing or has been deleted from disk." });
                }

                // RetryOfRestoreRunId links the new row to the one it retries, while Mode and
                // Compression are copied so the dump is read the same way.
                var newRun = new RestoreRun
                {
                    ConnectorId = connector.Id,
                    ConnectorLabel = connector.Label,
                    DbKind = connector.DbKind.ToString(),
                    SourceBackupRunId = previousRun.SourceBackupRunId,
                    RetryOfRestoreRunId = previousRun.Id,
                    SourceFileName = previousRun.SourceFileName,
                    FilePath = sourceFile,
                    Mode = previousRun.Mode,
                    Compression = previousRun.Compression,
                    Status = RestoreRunStatus.Pending,
                    TriggeredById = me,
                    StartedAt = DateTime.UtcNow,
                    Notes = $"Retry of restore run #{previousRun.Id:N}"
                };

                db.RestoreRuns.Add(newRun);
                await db.SaveChangesAsync();

                // Retries always pass cleanFirst as true, whatever the original run used.
                await svc.EnqueueAsync(new RestoreJob(
                    newRun.Id,
                    connector.Id,
                    me,
                    sourceFile,
                    previousRun.Mode,
                    previousRun.Compression,
                    options.Value.Tools,
                    true
                ));

                return Results.Ok(new { id = newRun.Id });
            });

        group.MapGet("/runs",
            async (AppDbContext db, HttpContext http, Guid? connectorId, string? status, int take = 0) =>
            {
                // A caller with no NameIdentifier claim gets an empty id, which matches no
                // triggerer unless a row stores an empty id.
                var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");
                // take is clamped: 0 or negative gives 50, 20 stays 20, and 1000 becomes 500.
                take = take <= 0 ? 50 : Math.Min(take, 500);

                var q = db.RestoreRuns.AsNoTracking().AsQueryable();
                // Non-admins see only runs they triggered, even on connectors they own.
                if (!isAdmin) q = q.Where(r => r.TriggeredById == me);
                if (connectorId.HasValue) q = q.Where(r => r.ConnectorId == connectorId.Value);

                // An unknown status string is ignored rather than rejected, so the list comes back
                // unfiltered by status.
                if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<RestoreRunStatus>(status, true, out var st))
                    q = q.Where(r => r.Status == st);

                // Newest runs come first, and the limit is applied in the database before mapping
                // to DTOs.
                var rows = await q.OrderByDescending(r => r.StartedAt).Take(take).ToListAsync();
                return Results.Ok(rows.Select(ToDto).ToList());
            });

        group.MapGet("/runs/{runId:guid}",
            async (Guid runId, AppDbContext db, HttpContext http, RestoreService svc) =>
            {
                var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");

                var run = await db.RestoreRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId);
                if (run is null) return Results.NotFound();
                if (!isAdmin && run.TriggeredById != me) return Results.Forbid();

                // Live progress is included only while RestoreService holds an entry for the run.
                // Otherwise just the stored row is returned.
                if (svc.TryGetProgress(runId, out var p) && p is not null)
                    return Results.Ok(new { run = ToDto(run), progress = p });

                return Results.Ok(new { run = ToDto(run) });
            });

        group.MapDelete("/runs/{runId:guid}",
            async (Guid runId, AppDbContext db, HttpContext http) =>
            {
                var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");

                // The run is tracked here, unlike the other lookups, because it is removed through
                // this context below.
                var run = await db.RestoreRuns.FirstOrDefaultAsync(r => r.Id == runId);
                if (run is null) return Results.NotFound();

                if (!isAdmin && run.TriggeredById != me) return Results.Forbid();

                // If an uploaded restore file is not shared with another restore, delete it from disk.
                if (!string.IsNullOrEmpty(run.FilePath) && File.Exists(run.FilePath))
                {
                    // Files of backup-based runs belong to the backup and are never deleted here.
                    // Only uploaded files are candidates.
                    if (run.SourceBackupRunId == null)
                    {
                        // Retries of an upload point at the same path, so the file is kept while
                        // any other run still references it.
                        var isSharedRestore = await db.RestoreRuns.AnyAsync(r => r.Id != run.Id && r.FilePath == run.FilePath);
                        if (!isSharedRestore)
                        {
                            // A failed file delete is swallowed so the database row is still
                            // removed.
                            try { File.Delete(run.FilePath); } catch { /* best effort */ }
                        }
                    }
                }

                // The row is deleted even when no file existed or the file was kept.
                db.RestoreRuns.Remove(run);
                await db.SaveChangesAsync();
                return Results.Ok(new { deleted = true });
            });

        // Lightweight list of connectors the caller can target for restore.
        group.MapGet("/connectors",
            async (AppDbContext db, HttpContext http, string? dbKind, LicenseService license) =>
            {
                var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");
                var q = db.Connectors.AsNoTracking().AsQueryable();
                if (!isAdmin) q = q.Where(c => c.CreatedById == me);
                if (!string.IsNullOrWhiteSpace(dbKind) && Enum.TryParse<DbKind>(dbKind, true, out var kind))
                    q = q.Where(c => c.DbKind == kind);
                // The projection to Id, Label and DbKind text runs in the database, ordered by
                // label.
                var rows = await q.OrderBy(c => c.Label).Select(c => new { c.Id, c.Label, DbKind = c.DbKind.ToString() }).ToListAsync();
                var allowed = license.AllowedConnectorIds(db);
                // An empty allowed set marks every connector accessible. Otherwise only listed ids
                // are, and inaccessible ones are still returned with accessible false.
                return Results.Ok(rows.Select(c => new { c.Id, c.Label, c.DbKind, accessible = allowed.Count == 0 || allowed.Contains(c.Id) }).ToList());
            });
    }

    /// <summary>
    /// Returns the caller id alongside the decision so endpoints do not read the claim twice.
    /// Admins are always allowed, and others only when AllowNonAdmin is set.
    /// </summary>
    private static (bool Allow, string Me) CheckAccess(HttpContext http, RestoreOptions opts)
    {
        var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
        var isAdmin = http.User.IsInRole("admin");
        if (isAdmin) return (true, me);
        if (opts.AllowNonAdmin) return (true, me);
        return (false, me);
    }

    /// <summary>
    /// Enums are sent as their names, so clients receive "Succeeded" rather than a number.
    /// </summary>
    private static RestoreRunDto ToDto(RestoreRun r) => new(
        Id: r.Id,
        ConnectorId: r.ConnectorId,
        ConnectorLabel: r.ConnectorLabel,
        DbKind: r.DbKind,
        SourceBackupRunId: r.SourceBackupRunId,
        RetryOfRestoreRunId: r.RetryOfRestoreRunId,
        SourceFileName: r.SourceFileName,
        Mode: r.Mode.ToString(),
        Compression: r.Compression.ToString(),
        Status: r.Status.ToString(),
        StartedAt: r.StartedAt,
        FinishedAt: r.FinishedAt,
        BytesRead: r.BytesRead,
        Error: r.Error,
        Notes: r.Notes);
}
