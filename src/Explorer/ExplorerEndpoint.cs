/*
 * Maps the explorer HTTP API: running a query against a connector, listing and deleting query
 * history, and reading a connector's schema. All routes sit in one group that requires the
 * ApiPolicy authorization policy. The query route hands the work to ExplorerService, times it, and
 * writes successes and most failures to the QueryHistory table. The admin role unlocks every
 * user's history, history deletion and any connector's schema. Other callers reach only their own.
 */
using System.Diagnostics;
using DbTools.AI;
using DbTools.Auth;
using DbTools.Connectors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Explorer;

public static class ExplorerEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/explorer").WithTags("Explorer").RequireAuthorization("ApiPolicy");

        g.MapPost("/query", async (
            [FromBody] ExplorerQueryRequest req,
            AppDbContext db, SshTunnelService ssh, ExplorerService svc,
            HttpContext http, CancellationToken ct) =>
        {
            // A missing name identifier claim yields an empty user id rather than null.
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var sw = Stopwatch.StartNew();
            // The catch order matters. A denied connector becomes 403 with no history row. A
            // licence quota error is rethrown unchanged, so it is neither logged here nor turned
            // into a 400. Anything else is recorded and returned as 400.
            try
            {
                var (result, chart, c) = await svc.RunAsync(db, ssh, userId, isAdmin, req, ct);
                sw.Stop();
                // Successful runs store the resolved connector's id, the result's row count and a
                // null error.
                await svc.RecordHistory(db, userId, c.Id, req.Sql, (int)sw.ElapsedMilliseconds, result.RowCount, null, ct);
                return Results.Ok(new ExplorerQueryResponse(result, chart, c.Label, c.DbKind.ToString()));
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (DbTools.Auth.LicenseQuotaException) { throw; }
            catch (Exception ex)
            {
                sw.Stop();
                // Failures store the id from the request, zero rows and the exception message,
                // which is also sent back to the client.
                await svc.RecordHistory(db, userId, req.ConnectorId, req.Sql, (int)sw.ElapsedMilliseconds, 0, ex.Message, ct);
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The caller's queries (every user's for an admin), newest first.
        g.MapGet("/history", async ([FromQuery] Guid? connectorId, [FromQuery] int? take, AppDbContext db, HttpContext http) =>
        {
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var q = db.QueryHistory.AsNoTracking().AsQueryable();
            if (!http.User.IsInRole("admin")) q = q.Where(h => h.UserId == userId);
            if (connectorId is Guid cid) q = q.Where(h => h.ConnectorId == cid);
            // take defaults to 100 and is raised to at least 1, so 0 or -5 returns one entry.
            return Results.Ok(await q.OrderByDescending(h => h.Id).Take(Math.Max(1, take ?? 100)).ToListAsync());
        });

        g.MapDelete("/history/{id:long}", async (long id, AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var e = await db.QueryHistory.FirstOrDefaultAsync(h => h.Id == id);
            if (e is null) return Results.NotFound(new { error = "History entry not found." });
            db.QueryHistory.Remove(e);
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        g.MapDelete("/history", async (AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // Deletes every history row in one database statement without loading the entities.
            await db.QueryHistory.ExecuteDeleteAsync();
            return Results.Ok(new { ok = true });
        });

        g.MapGet("/schema/{connectorId:guid}", async (
            Guid connectorId,
            [FromQuery] bool? refresh,
            AppDbContext db, ChatService chatSvc, LicenseService license, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var c = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(c => c.Id == connectorId, ct);
            if (c is null) return Results.NotFound(new { error = "Connector not found." });
            // Non-admins may read only connectors they created.
            if (!isAdmin && c.CreatedById != userId) return Results.Forbid();
            // A quota failure is answered with status 402 and a quotaExceeded flag for the client.
            try { license.EnsureConnectorAllowed(db, connectorId); }
            catch (DbTools.Auth.LicenseQuotaException lex) { return Results.Json(new { error = lex.Message, quotaExceeded = true, feature = lex.Feature, upgradeUrl = "https://vendor.example/#pricing" }, statusCode: 402); }
            try
            {
                // refresh defaults to false. The schema comes back with its cache time and is
                // flattened below into plain table, column and view lists.
                var (schema, cachedAt) = await chatSvc.GetSchemaAsync(connectorId, refresh ?? false, ct);
                var tables = schema.Tables.Select(t => new
                {
                    name = t.Name, schema = t.Schema, fullName = t.FullName,
                    columns = t.Columns.Select(col => new { name = col.Name, type = col.DataType, isPrimary = col.IsPrimary, nullable = col.IsNullable }).ToList()
                }).ToList();
                var views = schema.Views.Select(v => new { name = v.Name, schema = v.Schema, fullName = v.FullName }).ToList();
                return Results.Ok(new { connectorId, dbKind = schema.DbKind, cachedAt, tableCount = tables.Count, viewCount = views.Count, tables, views });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
    }
}
