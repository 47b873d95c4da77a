/*
 * Registers the dashboard HTTP API under a single route group that requires the "ApiPolicy"
 * authorization policy. Most handlers take the caller's id and admin role from claims through
 * UserId and IsAdmin, pass them to DashboardService, and turn a null or false result into a 404. A
 * few handlers use AppDbContext directly. The SQL widget handler reads a widget's JSON config and
 * runs it through ExplorerService, and the embed-allowlist pair reads and upserts one global
 * security policy row. The proxy handler fetches an outside http(s) URL and opens a connection
 * only when every resolved address passes IsPublicAddress.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Explorer;
using DbTools.Providers;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;

namespace DbTools.Dashboard;

/// <summary>
/// Holds no state; each handler receives its services, HttpContext and cancellation token as
/// parameters on every request.
/// </summary>
public static class DashboardEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Every route below inherits the "/api/dashboard" prefix and the ApiPolicy requirement;
        // handlers limited to admins add their own IsAdmin check on top of it.
        var g = app.MapGroup("/api/dashboard").WithTags("Dashboard").RequireAuthorization("ApiPolicy");

        g.MapGet("/boards", async (DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var uid = UserId(http);
            // Both calls finish before the list is read, so the response reflects whatever they
            // changed.
            await svc.EnsureDefaultBoardAsync(uid, ct);
            await svc.CleanupPlaceholderColorsAsync(ct);
            return Results.Ok(await svc.ListBoardsAsync(uid, ct));
        });

        g.MapGet("/boards/{id:guid}", async (Guid id, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var b = await svc.GetBoardAsync(id, UserId(http), ct);
            return b is null ? Results.NotFound() : Results.Ok(b);
        });

        g.MapPost("/boards", async ([FromBody] CreateBoardRequest req, DashboardService svc, LicenseService license, AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            var uid = UserId(http);
            // The count covers only boards the caller already owns and is taken before creation,
            // so the quota check sees the total without the new board.
            var existing = await db.DashboardBoards.CountAsync(b => b.OwnerUserId == uid, ct);
            license.EnsureCanAddDashboard(existing);
            // The quota check above sits outside this try, so anything it throws never becomes a
            // 400. Inside, a LicenseQuotaException is rethrown rather than reported, and any other
            // exception becomes a 400 carrying its message.
            try
            {
                var b = await svc.CreateBoardAsync(uid, req, ct);
                return Results.Ok(new { id = b.Id });
            }
            catch (LicenseQuotaException) { throw; }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapPut("/boards/{id:guid}", async (Guid id, [FromBody] UpdateBoardRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var b = await svc.UpdateBoardAsync(id, UserId(http), req, ct);
            // Only an ok flag is returned, not the updated board.
            return b is null ? Results.NotFound() : Results.Ok(new { ok = true });
        });

        g.MapDelete("/boards/{id:guid}", async (Guid id, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var ok = await svc.DeleteBoardAsync(id, UserId(http), ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/boards/reorder", async ([FromBody] ReorderBoardsRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            // The service returns nothing, so this always answers 200 unless it throws.
            await svc.ReorderBoardsAsync(UserId(http), req.Order, ct);
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/boards/{boardId:guid}/widgets", async (Guid boardId, [FromBody] CreateWidgetRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                // The admin flag lets the service decide access beyond ownership; a null widget
                // gives 404, and any exception gives a 400 with its message.
                var w = await svc.CreateWidgetAsync(boardId, UserId(http), IsAdmin(http), req, ct);
                return w is null ? Results.NotFound() : Results.Ok(new { id = w.Id });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapPut("/boards/{boardId:guid}/widgets/{widgetId:guid}", async (Guid boardId, Guid widgetId, [FromBody] UpdateWidgetRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var w = await svc.UpdateWidgetAsync(boardId, widgetId, UserId(http), IsAdmin(http), req, ct);
            return w is null ? Results.NotFound() : Results.Ok(new { ok = true });
        });

        g.MapPut("/boards/{boardId:guid}/widgets/{widgetId:guid}/layout", async (Guid boardId, Guid widgetId, [FromBody] UpdateWidgetLayoutRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var ok = await svc.UpdateWidgetLayoutAsync(boardId, widgetId, UserId(http), IsAdmin(http), req, ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapDelete("/boards/{boardId:guid}/widgets/{widgetId:guid}", async (Guid boardId, Guid widgetId, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var ok = await svc.DeleteWidgetAsync(boardId, widgetId, UserId(http), IsAdmin(http), ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPut("/widgets/{widgetId:guid}/publish", async (Guid widgetId, [FromBody] PublishWidgetRequest req, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            // The role check comes before the service call, so non-admins get 403 without the
            // widget being looked up.
            if (!IsAdmin(http)) return Results.Forbid();
            var ok = await svc.PublishWidgetAsync(widgetId, UserId(http), req, ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/boards/{boardId:guid}/widgets/{widgetId:guid}/duplicate", async (Guid boardId, Guid widgetId, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var newId = await svc.DuplicateWidgetAsync(boardId, widgetId, UserId(http), IsAdmin(http), ct);
                return newId is null ? Results.NotFound() : Results.Ok(new { id = newId });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapGet("/boards/{boardId:guid}/export", async (Guid boardId, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            var export = await svc.ExportBoardAsync(boardId, UserId(http), ct);
            return export is null ? Results.NotFound() : Results.Ok(export);
        });

        g.MapPost("/import", async ([FromBody] ImportBoardRequest req, DashboardService svc, LicenseService license, AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            var uid = UserId(http);
            // Same quota pattern as board creation: count owned boards, check, then rethrow quota
            // exceptions from the import itself.
            var existing = await db.DashboardBoards.CountAsync(b => b.OwnerUserId == uid, ct);
            license.EnsureCanAddDashboard(existing);
            try
            {
                return Results.Ok(await svc.ImportBoardAsync(uid, req, ct));
            }
            catch (LicenseQuotaException) { throw; }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapGet("/catalog", (DashboardService svc, HttpContext http) =>
        {
            // Synchronous handler; the catalog is built without awaiting and takes no cancellation
            // token.
            return Results.Ok(svc.GetCatalog(UserId(http), IsAdmin(http)));
        });

        g.MapGet("/reddit-presets", () =>
        {
            // Each preset maps a key to a tuple; Item1 is sent as name and Item2 as url.
            var presets = Builtins.RedditWidget.GetEffectivePresets()
                .Select(kv => new { key = kv.Key, name = kv.Value.Item1, url = kv.Value.Item2 });
            return Results.Ok(presets);
        });

        // Stock symbol autocomplete for the stock widget config panel.
        g.MapGet("/stocks/search", async ([FromQuery] string? q, [FromQuery] string? exchange, CancellationToken ct) =>
        {
            // A blank or whitespace query returns an empty array without any lookup.
            if (string.IsNullOrWhiteSpace(q)) return Results.Ok(Array.Empty<object>());
            try
            {
                return Results.Ok(await Builtins.IndiaStockWidget.SearchSymbolsAsync(q, exchange ?? "all", ct));
            }
            catch (Exception)
            {
                // Swallow and return empty on a lookup failure.
                return Results.Ok(Array.Empty<object>());
            }
        });

        g.MapGet("/widgets/{widgetId:guid}/render", async (Guid widgetId, [FromQuery] bool? force, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            // Only an explicit force=true forces a refresh; an absent or false parameter gives
            // false.
            var render = await svc.RenderAsync(widgetId, UserId(http), IsAdmin(http), ct, forceRefresh: force == true);
            return render is null ? Results.NotFound() : Results.Ok(render);
        });

        g.MapPost("/widgets/{widgetId:guid}/sql", async (Guid widgetId, AppDbContext db, ExplorerService explorer, SshTunnelService ssh, HttpContext http, CancellationToken ct) =>
        {
            var uid = UserId(http);
            var isAdmin = IsAdmin(http);
            // Board is included because the access check reads Board.OwnerUserId; the widget is
            // only read, so it is not tracked.
            var widget = await db.DashboardWidgets
                .Include(x => x.Board)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == widgetId, ct);

            if (widget is null) return Results.NotFound();

            // Non-admins may query widgets on their own boards or published widgets.
            var hasAccess = isAdmin
                || widget.Board.OwnerUserId == uid
                || widget.IsPublished;
            if (!hasAccess)
                return Results.Forbid();

            // Parse widget config
            string? connectorIdStr = null;
            string? sql = null;
            string chartType = "bar";

            // A malformed config, or a property that is not a JSON string (GetString throws on
            // other kinds), is swallowed and leaves the defaults. The check below then returns a
            // 400. A JSON null chartType falls back to "bar".
            if (!string.IsNullOrWhiteSpace(widget.ConfigJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(widget.ConfigJson);
                    if (doc.RootElement.TryGetProperty("connectorId", out var cid)) connectorIdStr = cid.GetString();
                    if (doc.RootElement.TryGetProperty("sql", out var s)) sql = s.GetString();
                    if (doc.RootElement.TryGetProperty("chartType", out var chart)) chartType = chart.GetString() ?? "bar";
                }
                catch { }
            }

            // Example: {"connectorId":"abc","sql":"select 1"} fails Guid.TryParse and returns 400,
            // as does a valid id with blank sql.
            if (string.IsNullOrWhiteSpace(connectorIdStr) || !Guid.TryParse(connectorIdStr, out var connectorId) || string.IsNullOrWhiteSpace(sql))
                return Results.BadRequest(new { error = "SQL widget needs connectorId and sql in config." });

            var req = new ExplorerQueryRequest(connectorId, sql, 1000);

            try
            {
                // RunAsync receives the same uid and isAdmin, so it can refuse on its own after
                // the widget check passes. Its UnauthorizedAccessException maps to 403, a quota
                // exception propagates, and any other exception becomes a 400.
                var (result, suggestion, connector) = await explorer.RunAsync(db, ssh, uid, isAdmin, req, ct);
                return Results.Ok(new
                {
                    result = result,
                    suggestion = suggestion,
                    connectorName = connector.Label,
                    connectorKind = connector.DbKind.ToString(),
                    chartType = chartType
                });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (LicenseQuotaException) { throw; }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Reset a widget's working state back to the latest published snapshot —
        // discards unpublished edits.
        g.MapPost("/boards/{boardId:guid}/widgets/{widgetId:guid}/reset", async (Guid boardId, Guid widgetId, DashboardService svc, HttpContext http, CancellationToken ct) =>
        {
            // Only the caller's id is passed here, with no admin flag, unlike the other widget
            // routes.
            var ok = await svc.ResetToPublishedAsync(boardId, widgetId, UserId(http), ct);
            return ok ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapGet("/proxy", async (HttpContext http, CancellationToken ct) =>
        {
            var url = http.Request.Query["url"].ToString();
            if (string.IsNullOrWhiteSpace(url))
                return Results.BadRequest(new { error = "url is required." });

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return Results.BadRequest(new { error = "Only http(s) URLs are allowed." });

            // With no proxy, the callback below sees the real destination host rather than a
            // proxy's address. Redirects open new connections through the same callback, so their
            // targets are checked too.
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectCallback = async (ctx, token) =>
                {
                    // The host is resolved here, and the socket connects to exactly this list. The
                    // addresses that were checked are the ones connected to, with no second lookup
                    // in between.
                    var addresses = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, token);
                    if (addresses.Length == 0 || !addresses.All(IsPublicAddress))
                        throw new HttpRequestException("Destination address is not allowed.");
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        await socket.ConnectAsync(addresses, ctx.DnsEndPoint.Port, token);
                        // The stream owns the socket, so disposing it closes the socket; on
                        // failure no stream exists yet, so the catch disposes the socket itself.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }
            };
            // The 15-second timeout covers the whole request, and the client and its handler are
            // disposed at the end of each call.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
            // Send a generic non-browser User-Agent.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PolyStudio/1.0 (dashboard-widget-proxy)");
            try
            {
                var resp = await client.GetAsync(uri, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                // The limit counts UTF-8 bytes of the fully read body. Example: 1,500,000
                // characters such as "é" take two bytes each, 3,000,000 in all, which is over
                // 2,000,000 and gives a 400.
                if (Encoding.UTF8.GetByteCount(body) > 2_000_000)
                    return Results.BadRequest(new { error = "Response too large." });
                // The upstream media type and charset are echoed back, defaulting to text/plain
                // and utf-8. The upstream status is not forwarded, so a non-success response still
                // returns 200 with its body.
                var media = resp.Content.Headers.ContentType?.MediaType ?? "text/plain";
                var charset = resp.Content.Headers.ContentType?.CharSet ?? "utf-8";
                // Widgets read the body with fetch(); opened as a page, it runs in no origin and without scripts.
                http.Response.Headers.ContentSecurityPolicy = "sandbox";
                // Makes the browser keep the declared media type instead of guessing one from the
                // body.
                http.Response.Headers.XContentTypeOptions = "nosniff";
                return Results.Text(body, $"{media}; charset={charset}");
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        g.MapGet("/embed-allowlist", async (AppDbContext db, CancellationToken ct) =>
        {
            // Reads the single global row keyed by Category "EmbedAllowlist" and Scope "Global";
            // there is no admin check, so any caller who passes the group policy can read it.
            var policy = await db.SecurityPolicies.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Category == "EmbedAllowlist" && x.Scope == "Global", ct);
            
            var list = new List<string>();
            if (policy != null && !string.IsNullOrWhiteSpace(policy.AllowedRulesJson))
            {
                try
                {
                    // A stored JSON null deserializes to null and becomes an empty list, and
                    // malformed JSON is swallowed, also leaving it empty. With no row at all,
                    // strict is reported as false.
                    list = JsonSerializer.Deserialize<List<string>>(policy.AllowedRulesJson) ?? new List<string>();
                }
                catch {}
            }
            return Results.Ok(new { allowed = list, strict = policy?.EnforceStrictAllowlist ?? false });
        });

        g.MapPut("/embed-allowlist", async ([FromBody] UpdateEmbedAllowlistRequest req, AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            if (!IsAdmin(http)) return Results.Forbid();

            // Tracked query, unlike the GET, so edits to the loaded row are written by
            // SaveChangesAsync below.
            var policy = await db.SecurityPolicies
                .FirstOrDefaultAsync(x => x.Category == "EmbedAllowlist" && x.Scope == "Global", ct);
            
            // A null Allowed list is stored as "[]".
            var json = JsonSerializer.Serialize(req.Allowed ?? new List<string>());

            if (policy != null)
            {
                policy.AllowedRulesJson = json;
                policy.EnforceStrictAllowlist = req.Strict;
                // Each update overwrites CreatedById with the current caller.
                policy.CreatedById = UserId(http);
                policy.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                // The first PUT inserts the row; later ones find it by the same Category and Scope
                // pair and update it in place.
                db.SecurityPolicies.Add(new DbTools.Auth.SecurityPolicy
                {
                    Category = "EmbedAllowlist",
                    Scope = "Global",
                    TargetId = null,
                    AllowedRulesJson = json,
                    EnforceStrictAllowlist = req.Strict,
                    CreatedById = UserId(http),
                    UpdatedAt = DateTime.UtcNow
                });
            }

            await db.SaveChangesAsync(ct);
            return Results.Ok(new { ok = true });
        });
    }

    /// <summary>
    /// Reads the name-identifier claim and falls back to an empty string rather than null when the
    /// claim is absent.
    /// </summary>
    internal static string UserId(HttpContext http) => http.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "";

    internal static bool IsAdmin(HttpContext http) => http.User.IsInRole("admin");

    private static bool IsPublicAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6None))
            return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || b[0] >= 224);
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return !(ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast || ip.IsIPv6UniqueLocal);
        // Any address family other than IPv4 or IPv6 is treated as not public.
        return false;
    }

    /// <summary>
    /// Allowed may still arrive null from the request body; the PUT handler stores an empty list in
    /// that case.
    /// </summary>
    public record UpdateEmbedAllowlistRequest(List<string> Allowed, bool Strict);
}
