/*
 * Registers the QueryLab HTTP API. It covers CRUD and ordering for pages, CRUD for the cards on a
 * page, running a card's saved SQL, and seeding demo pages. Every handler reads the caller's
 * NameIdentifier claim and the "admin" role from the request principal and passes them on, so
 * access is decided by QueryLabService, ExplorerService or QueryLabSeedService. Most handlers
 * report a null or false result as 404 and turn exceptions into 400 with the exception message.
 */
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Explorer;
using DbTools.Providers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.QueryLab;

public static class QueryLabEndpoint
{
    /// <summary>
    /// Adds every QueryLab route to the given builder through one shared group, so all routes
    /// inherit the same prefix, tag and authorization policy.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies "ApiPolicy" to each endpoint mapped from g
        // below, so no individual route declares it again.
        var g = app.MapGroup("/api/querylab").WithTags("QueryLab").RequireAuthorization("ApiPolicy");

        // ── Pages ───────────────────────────────────────────────
        g.MapGet("/pages", async (QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            // A missing NameIdentifier claim becomes an empty string rather than null, and this
            // handler still calls the service with it instead of rejecting the request.
            var userId   = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin  = http.User.IsInRole("admin");
            // The admin flag goes to the service with the user id, so the service decides which
            // pages the caller may see.
            var list     = await svc.ListPagesAsync(userId, isAdmin, ct);
            return Results.Ok(list);
        });

        g.MapGet("/pages/{id:guid}", async (Guid id, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId   = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin  = http.User.IsInRole("admin");
            var detail   = await svc.GetPageAsync(id, userId, isAdmin, ct);
            // A null detail is reported as 404; the handler does not tell a missing page apart
            // from one the service declined to return.
            return detail is null ? Results.NotFound() : Results.Ok(detail);
        });

        g.MapPost("/pages", async ([FromBody] CreateQueryLabPageRequest req, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            // Creating a page needs a non-blank user id, so a missing or whitespace claim gets 401
            // before the service is called.
            if (string.IsNullOrWhiteSpace(userId)) return Results.Unauthorized();
            try
            {
                var page = await svc.CreatePageAsync(userId, req, ct);
                // Only the new page's Id is sent back, not the whole entity.
                return Results.Ok(new { page.Id });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapPut("/pages/{id:guid}", async (Guid id, [FromBody] UpdateQueryLabPageRequest req, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            // A null from the service becomes 404; on success the body is just { ok = true }, not
            // the updated page.
            var page    = await svc.UpdatePageAsync(id, userId, isAdmin, req, ct);
            return page is null ? Results.NotFound() : Results.Ok(new { ok = true });
        });

        g.MapDelete("/pages/{id:guid}", async (Guid id, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var ok      = await svc.DeletePageAsync(id, userId, isAdmin, ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/pages/reorder", async ([FromBody] ReorderQueryLabPagesRequest req, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            if (string.IsNullOrWhiteSpace(userId)) return Results.Unauthorized();
            var isAdmin = http.User.IsInRole("admin");
            // A missing body or a missing Ids list is rejected with 400 before the service runs.
            if (req?.Ids is null) return Results.BadRequest(new { error = "ids is required" });
            try
            {
                var ok = await svc.ReorderPagesAsync(userId, isAdmin, req.Ids, ct);
                // The service signals failure with false, which this handler reports as 400 with a
                // fixed message about unknown or duplicate ids.
                return ok ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error = "Unknown or duplicate page id" });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ── Cards ───────────────────────────────────────────────
        g.MapPost("/pages/{pageId:guid}/cards", async (Guid pageId, [FromBody] CreateQueryLabCardRequest req, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            try
            {
                // An UnauthorizedAccessException from the service maps to 403; C# requires that
                // catch to come before the general Exception catch, which turns all other errors
                // into 400.
                var card = await svc.CreateCardAsync(pageId, userId, isAdmin, req, ct);
                return Results.Ok(new { card.Id });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapPut("/pages/{pageId:guid}/cards/{cardId:guid}", async (Guid pageId, Guid cardId, [FromBody] UpdateQueryLabCardRequest req, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var card    = await svc.UpdateCardAsync(pageId, cardId, userId, isAdmin, req, ct);
            return card is null ? Results.NotFound() : Results.Ok(new { ok = true });
        });

        g.MapDelete("/pages/{pageId:guid}/cards/{cardId:guid}", async (Guid pageId, Guid cardId, QueryLabService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var ok      = await svc.DeleteCardAsync(pageId, cardId, userId, isAdmin, ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        // ── Run a card's SQL through the explorer connector ─────
        // Fetching data comes from actually executing the saved SQL against the
        // connector's database.
        g.MapPost("/pages/{pageId:guid}/cards/{cardId:guid}/query",
            async (Guid pageId, Guid cardId, AppDbContext db, ExplorerService explorer,
                   HttpContext http, Connectors.SshTunnelService ssh, CancellationToken ct) =>
        {
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // Matching on both cardId and pageId means a real card requested under the wrong page
            // gives 404. Include loads the Page, which the ownership check below needs.
            var card = await db.QueryLabCards
                .Include(c => c.Page)
                .FirstOrDefaultAsync(c => c.Id == cardId && c.PageId == pageId, ct);
            if (card is null) return Results.NotFound();

            // Non-admins may only query cards on their own pages.
            if (!isAdmin && card.Page.CreatedById != userId) return Results.Forbid();

            // A card with no connector cannot run, so the handler answers 400 instead of calling
            // the explorer.
            if (card.ConnectorId is null)
                return Results.BadRequest(new { error = "No connector configured for this card." });

            // The card's stored connector id and SQL are wrapped in the same request type the
            // explorer endpoint uses.
            var request = new ExplorerQueryRequest(card.ConnectorId.Value, card.Sql, 1000);
            try
            {
                // The user id and admin flag go to RunAsync as well, so the explorer runs its own
                // checks. LicenseQuotaException is rethrown so it leaves this handler rather than
                // being turned into 400 by the general catch.
                var (result, chart, connector) =
                    await explorer.RunAsync(db, ssh, userId, isAdmin, request, ct);
                return Results.Ok(new ExplorerQueryResponse(
                    result, chart, connector.Label, connector.DbKind.ToString()));
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (LicenseQuotaException) { throw; }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ── Demo seeding ────────────────────────────────────────
        g.MapPost("/seed", async ([FromBody] SeedQueryLabRequest? req, QueryLabSeedService seed, HttpContext http, CancellationToken ct) =>
        {
            // Unlike the other handlers there is no "" fallback here, so IsNullOrEmpty rejects a
            // missing claim, but a whitespace-only id would still get through.
            var userId  = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrEmpty(userId)) return Results.Unauthorized();
            var isAdmin = http.User.IsInRole("admin");
            try
            {
                // The body is optional; with no body, null connector ids and a null prefix go to
                // SeedAsync.
                var (pages, cards, connUsed) = await seed.SeedAsync(userId, isAdmin, req?.ConnectorIds, req?.PageNamePrefix, ct);
                // The third tuple value is sent in the JSON as connectorsUsed.
                return Results.Ok(new { pages, cards, connectorsUsed = connUsed });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // List the connectors the current user can pick from for seeding
        g.MapGet("/seed/connectors", async (AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            // AsNoTracking fits this read-only listing, since nothing returned here is saved back.
            var q = db.Connectors.AsNoTracking().AsQueryable();
            // Non-admins see only connectors they created; admins see all of them.
            if (!isAdmin) q = q.Where(c => c.CreatedById == userId);
            var rows = await q.OrderBy(c => c.Label)
                .Select(c => new
                {
                    c.Id, c.Label, c.DbKind, c.Host, c.Database,
                    // Best-guess "looks like a local test DB" flag for the UI to pre-select
                    IsLocal = c.Host == null
                           || c.Host == ""
                           || c.Host.ToLower() == "localhost"
                           || c.Host.ToLower() == "127.0.0.1"
                           || c.Host.ToLower() == "::1"
                           || c.Host == "."
                           || c.Host == "(local)",
                })
                .ToListAsync(ct);
            // Each row is an anonymous object holding the connector fields above plus the IsLocal
            // flag.
            return Results.Ok(rows);
        });
    }
}
