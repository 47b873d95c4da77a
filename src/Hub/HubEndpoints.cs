/*
 * Serves the studio hub HTTP API under /api/hub, and every route in the group requires the
 * ApiPolicy authorization policy. Each handler reads the caller's NameIdentifier claim as the user
 * id and then hands the work to HubService. The listing, stats, download and delete handlers also
 * pass an admin flag taken from the admin role. The boards route is the only one that queries
 * AppDbContext directly. Handlers turn service results into HTTP responses: a null stream, a null
 * package or a false delete result becomes 404.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using DbTools.Auth;

namespace DbTools.Hub
{
    public static class HubEndpoints
    {
        public static void Map(IEndpointRouteBuilder app)
        {
            // Authorization and the OpenAPI tag are set on the group, so they apply to every route
            // mapped below and no handler checks authentication itself.
            var group = app.MapGroup("/api/hub")
                           .RequireAuthorization("ApiPolicy")
                           .WithTags("Studio Hub");

            group.MapGet("/assets", async ([FromQuery] AssetKind? kind, [FromQuery] string? search, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                // A missing NameIdentifier claim becomes an empty user id rather than an error,
                // and that empty id is passed on to the service unchanged.
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                // The admin flag is only forwarded; any difference it makes to the result is
                // decided inside GetAssetsAsync.
                var isAdmin = user.IsInRole("admin");
                var assets = await svc.GetAssetsAsync(uid, kind, search, ct, isAdmin);
                return Results.Ok(assets);
            });

            group.MapGet("/stats", async (HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var isAdmin = user.IsInRole("admin");
                var stats = await svc.GetStatsAsync(uid, ct, isAdmin);
                return Results.Ok(stats);
            });

            group.MapPost("/upload", async (HttpRequest request, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                // Non-form bodies are rejected before ReadFormAsync is called, so JSON or raw
                // content never reaches the form parser.
                if (!request.HasFormContentType) return Results.BadRequest(new { message = "Expected multipart/form-data" });
                
                var form = await request.ReadFormAsync(ct);
                var files = form.Files;
                if (files.Count == 0) return Results.BadRequest(new { message = "No files uploaded" });

                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                // Only the first subFolder value is used; when the field is absent this is null,
                // and null is what the service receives.
                var customSubFolder = form["subFolder"].FirstOrDefault();

                var results = new List<UserAssetDto>();
                foreach (var f in files)
                {
                    // Zero-length parts are skipped without error, so count can be lower than the
                    // number of files sent; for example, three parts with one empty give count 2.
                    if (f.Length > 0)
                    {
                        // Files go to the service one at a time in form order; if one call throws,
                        // the earlier files have already been processed and no response body
                        // listing them is returned.
                        var dto = await svc.UploadAssetAsync(uid, f, customSubFolder, ct);
                        results.Add(dto);
                    }
                }
                return Results.Ok(new { count = results.Count, assets = results });
            }).DisableAntiforgery();

            group.MapPost("/calendars/feed", async ([FromBody] AddCalendarFeedRequest req, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var asset = await svc.AddCalendarFeedAsync(uid, req, ct);
                return Results.Ok(asset);
            });

            group.MapGet("/assets/{id:guid}/download", async (Guid id, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var isAdmin = user.IsInRole("admin");
                var file = await svc.GetAssetForDownloadAsync(uid, isAdmin, id, ct);
                // Any null stream from the service becomes 404, whatever the service's reason for
                // returning it.
                if (file.Stream == null) return Results.NotFound();
                return Results.File(file.Stream, file.ContentType, file.FileName);
            });

            group.MapDelete("/assets/{id:guid}", async (Guid id, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var isAdmin = user.IsInRole("admin");
                var ok = await svc.DeleteAssetAsync(uid, isAdmin, id, ct);
                // Any false result from DeleteAssetAsync becomes 404, so the response does not say
                // why the delete did not happen.
                return ok ? Results.Ok(new { success = true }) : Results.NotFound();
            });

            group.MapGet("/widgets/{widgetId:guid}/export", async (Guid widgetId, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                // Unlike download and delete, export passes no admin flag, so only the user id and
                // widget id reach the service.
                var pkg = await svc.ExportWidgetAsync(uid, widgetId, ct);
                if (pkg == null) return Results.NotFound();
                return Results.Ok(pkg);
            });

            group.MapPost("/widgets/import", async ([FromBody] ImportWidgetRequest req, HubService svc, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var widget = await svc.ImportWidgetToBoardAsync(uid, req, ct);
                return Results.Ok(new { success = true, widgetId = widget.Id, boardId = widget.BoardId });
            });

            group.MapGet("/boards", async (AppDbContext db, ClaimsPrincipal user, CancellationToken ct) =>
            {
                var uid = user.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                // Boards are read straight from the database and limited to those the caller owns,
                // with no admin override. They are ordered by Order and projected to just id, name
                // and isDefault.
                var boards = await db.DashboardBoards
                    .Where(b => b.OwnerUserId == uid)
                    .OrderBy(b => b.Order)
                    .Select(b => new { id = b.Id, name = b.Name, isDefault = b.IsDefault })
                    .ToListAsync(ct);
                return Results.Ok(boards);
            });
        }
    }
}
