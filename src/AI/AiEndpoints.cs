/*
 * Registers the AI HTTP API under /api/ai, with every route behind the ApiPolicy authorization
 * policy. Most handlers follow the same path: check the required body fields, run a license gate,
 * call AiService, IcsCalendarAiService or HubService, then map the outcome to an HTTP result.
 * Routes tied to a database connector gate through EnsureAiAllowedAsync using that connector id.
 * AI routes without a connector gate through EnsureAiEnabledCheck. Calendar save, read, delete and
 * event routes and the widget listing run no license gate. The caller's identity is read from the
 * NameIdentifier claim and becomes an empty string when that claim is absent.
 */
using System.Security.Claims;
using System.Text.Json;
using DbTools.Hub;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;
using DbTools.Dashboard;
using DbTools.QueryLab;

namespace DbTools.AI;

/// <summary>
/// Static holder for the route registration and the two license gates; it keeps no state, and each
/// handler gets its services per request through parameter binding.
/// </summary>
public static class AiEndpoints
{
    /// <summary>
    /// License gate for connector-bound AI calls, with a null-or-result contract: null means the
    /// caller may proceed, and any non-null IResult is returned by the handler unchanged. The body
    /// has no await, so it finishes synchronously and returns an already completed task.
    /// </summary>
    internal static async Task<IResult?> EnsureAiAllowedAsync(LicenseService license, AppDbContext db, Guid connectorId)
    {
        try
        {
            // This call signals every refusal by throwing, so the catch clauses below are the only
            // way a refusal becomes a result.
            license.EnsureConnectorAllowed(db, connectorId);
            return null;
        }
        catch (LicenseQuotaException ex)
        {
            // A quota refusal becomes 402 with quota set to true, so a client can tell a plan
            // limit apart from an ordinary 400 error. The feature name comes from the exception,
            // and a fixed upgrade link is added to the body.
            return Results.Json(new { error = ex.Message, quota = true, feature = ex.Feature, upgradeUrl = "https://pricing-portal.example/#pricing" }, statusCode: 402);
        }
        catch (UnauthorizedAccessException)
        {
            // An access refusal on the connector becomes a forbid result, which hands the response
            // to the authentication scheme's forbid handling instead of writing a body.
            return Results.Forbid();
        }
        catch (Exception ex)
        {
            // Any other failure from the license check is reported as 400 with the exception's
            // message, so a failed check never lets the AI call run.
            return Results.BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Gate for AI features that need no connector, such as widgets, backup insights and calendar
    /// generation. It uses the same null-or-result contract. Only LicenseQuotaException is caught
    /// here, so any other exception from the check leaves the handler, because every caller runs
    /// this gate before its own try block.
    /// </summary>
    internal static IResult? EnsureAiEnabledCheck(LicenseService license)
    {
        try
        {
            license.EnsureAiEnabled();
            return null;
        }
        catch (LicenseQuotaException ex)
        {
            // Same 402 quota payload as the connector gate, so clients can handle both gates with
            // one code path.
            return Results.Json(new { error = ex.Message, quota = true, feature = ex.Feature, upgradeUrl = "https://pricing-portal.example/#pricing" }, statusCode: 402);
        }
    }

    public static void Map(IEndpointRouteBuilder app)
    {
        // Every route below inherits the AI tag and the ApiPolicy requirement from this group, so
        // a new route added to the group is authorized the same way.
        var group = app.MapGroup("/api/ai").WithTags("AI")
            .RequireAuthorization("ApiPolicy");

        // Turns a natural-language prompt into SQL for one connector. A blank prompt is rejected
        // before the license gate runs, so an empty request never reaches the quota check.
        group.MapPost("/text-to-sql", async ([FromBody] AiTextToSqlRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            // The database context is resolved from the request's service provider, so it is the
            // same scoped instance the other services in this request would get.
            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                // The HTTP context goes to the service together with the connector id. The result
                // is returned under a single sql property.
                var sql = await ai.TextToSqlAsync(req.ConnectorId, req.Prompt, http, ct);
                return Results.Ok(new { sql });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Reviews a schema comparison between two connectors for a target dialect.
        group.MapPost("/compare-review", async ([FromBody] AiCompareReviewRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            // Identical source and target ids are rejected first, before either connector is
            // license-checked.
            if (req.SourceId == req.TargetId)
                return Results.BadRequest(new { error = "Source and target must be different." });

            var dbCtx = http.RequestServices.GetRequiredService<AppDbContext>();
            // Both connectors are gated, with one context shared by both checks. The source is
            // checked first, so when both would fail, the client sees the source's refusal.
            var sourceFail = await EnsureAiAllowedAsync(license, dbCtx, req.SourceId);
            if (sourceFail is not null) return sourceFail;
            var targetFail = await EnsureAiAllowedAsync(license, dbCtx, req.TargetId);
            if (targetFail is not null) return targetFail;

            try
            {
                var text = await ai.ReviewCompareAsync(req.SourceId, req.TargetId, req.TargetDialect, http, ct);
                return Results.Ok(new { review = text });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Explains a SQL statement against a connector; blank SQL is rejected before the license
        // gate.
        group.MapPost("/explain", async ([FromBody] AiExplainRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Sql))
                return Results.BadRequest(new { error = "sql is required" });

            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var text = await ai.ExplainAsync(req.ConnectorId, req.Sql, http, ct);
                return Results.Ok(new { text });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Optimizes SQL and binds the same request type as explain, because it needs only a
        // connector id and SQL text.
        group.MapPost("/optimize", async ([FromBody] AiExplainRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Sql))
                return Results.BadRequest(new { error = "sql is required" });

            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                // The service returns a tuple. Both parts are sent, the analysis text and the
                // rewritten SQL.
                var (optimized, analysis) = await ai.OptimizeAsync(req.ConnectorId, req.Sql, http, ct);
                return Results.Ok(new { analysis, optimized });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Repairs failing SQL. The caller's error text and guidance go to the service with the
        // SQL; blank SQL is rejected first.
        group.MapPost("/fix-sql", async ([FromBody] AiFixSqlRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Sql))
                return Results.BadRequest(new { error = "sql is required" });

            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var (fixedSql, analysis) = await ai.FixSqlAsync(req.ConnectorId, req.Sql, req.Error, req.Guidance, http, ct);
                // The repaired SQL goes out under the key optimized, so this response has the same
                // shape as the optimize route and a client can render both in one way.
                return Results.Ok(new { analysis, optimized = fixedSql });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Generates markdown documentation for a connector's schemas. The body has no
        // required-field check, so the schema selection is passed through exactly as sent.
        group.MapPost("/document-schema", async ([FromBody] AiDocumentSchemaRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var markdown = await ai.DocumentSchemaAsync(req.ConnectorId, req.Schemas, http, ct);
                return Results.Ok(new { markdown });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Takes no request body and no connector, so only the global AI-enabled gate applies. The
        // result is sent as markdown.
        group.MapPost("/backup-insights", async (AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var text = await ai.BackupInsightsAsync(http, ct);
                return Results.Ok(new { markdown = text });
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Builds a QueryLab page from a prompt on a connector; the service's page object is
        // returned as the whole response body.
        group.MapPost("/generate-querylab-page", async ([FromBody] AiGenerateQueryLabPageRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var page = await ai.GenerateQueryLabPageAsync(req.ConnectorId, req.Prompt, http, ct);
                return Results.Ok(page);
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Same flow as page generation, but the service returns a single card, which again becomes
        // the response body as is.
        group.MapPost("/generate-querylab-card", async ([FromBody] AiGenerateQueryLabCardRequest req, AiService ai, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = await EnsureAiAllowedAsync(license, http.RequestServices.GetRequiredService<AppDbContext>(), req.ConnectorId);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var card = await ai.GenerateCardAsync(req.ConnectorId, req.Prompt, http, ct);
                return Results.Ok(card);
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ─── Custom dashboard widget: standalone generate.
        group.MapPost("/widget/generate", async ([FromBody] GenerateCustomWidgetRequest req, AiService ai, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                // TemplateKind is passed through as given and may be null. The full widget result
                // is returned, not only its source.
                var result = await ai.GenerateFullWidgetAsync(req.Prompt, req.TemplateKind, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ─── Custom dashboard widget: modify existing source and config.
        group.MapPost("/widget/modify", async ([FromBody] ModifyCustomWidgetRequest req, AiService ai, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                // A missing current source or config is replaced by an empty string, so the
                // service always gets non-null text to change.
                var result = await ai.ModifyFullWidgetAsync(
                    req.CurrentSource ?? "", req.CurrentConfig ?? "", req.Prompt, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ─── List the user's custom dashboard widgets.
        // Merged with Studio Hub js-kind assets (saved generated widgets) so they appear beside board widgets.
        group.MapGet("/widget/user-widgets", async (AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            // Every query below filters on this id, so the listing holds only rows tied to the
            // caller.
            var me = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";

            // The caller's boards in their stored order, reduced to id, name and default flag for
            // board pickers.
            var myBoards = await db.DashboardBoards.AsNoTracking()
                .Where(b => b.OwnerUserId == me)
                .OrderBy(b => b.Order)
                .Select(b => new { b.Id, b.Name, b.IsDefault })
                .ToListAsync(ct);

            // A widget is listed when the caller owns it, or when it sits on a board the caller
            // owns. Board is included both for that filter and for the board name. The rows are
            // materialized before the projection, so AttachScriptToConfig runs in memory for each
            // widget rather than inside the database query. A widget with no board is shown under
            // the name Dashboard.
            var rows = (await db.DashboardWidgets.AsNoTracking()
                .Include(w => w.Board)
                .Where(w => w.OwnerUserId == me || (w.Board != null && w.Board.OwnerUserId == me))
                .OrderByDescending(w => w.UpdatedAt)
                .ToListAsync(ct))
                .Select(w => new
                {
                    w.Id,
                    w.BoardId,
                    BoardName = w.Board != null ? w.Board.Name : "Dashboard",
                    w.Kind, w.Title, w.Tone, w.Icon, w.W, w.H,
                    Config = WidgetScriptStorage.AttachScriptToConfig(w.OwnerUserId, w.Id, w.ConfigJson),
                    w.CreatedAt, w.UpdatedAt
                })
                .ToList();

            // Saved Studio Hub assets of the JS project kind, newest first, which are then shaped
            // to look like board widgets.
            var hubJs = await db.UserAssets.AsNoTracking()
                .Where(a => a.UserId == me && a.Kind == AssetKind.JsProject)
                .OrderByDescending(a => a.CreatedAt)
                .ToListAsync(ct);

            var hubWidgets = hubJs.Select(a =>
            {
                // The asset's metadata JSON is the default config, and an empty JSON object is
                // used when the metadata is null.
                var raw = a.MetadataJson ?? "{}";
                // When the asset has a file on disk, the file's contents replace the metadata. A
                // read that fails falls back to the metadata instead of failing the whole listing.
                if (!string.IsNullOrEmpty(a.FilePath) && File.Exists(a.FilePath))
                {
                    try { raw = File.ReadAllText(a.FilePath); } catch { raw = a.MetadataJson ?? "{}"; }
                }

                // Each asset is given the same fields as a board widget row, so the client can
                // render both lists in one way. Guid.Empty marks that there is no real board.
                // Kind, tone, icon and the 4 by 3 size are fixed values, and UpdatedAt repeats
                // CreatedAt because only the creation time is read from the asset.
                return new
                {
                    a.Id,
                    BoardId = Guid.Empty,
                    BoardName = "Studio Hub",
                    Kind = "js",
                    Title = a.DisplayName,
                    Tone = "violet",
                    Icon = "fa-solid fa-box-archive",
                    W = 4,
                    H = 3,
                    Config = raw,
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.CreatedAt,
                };
            }).ToList();

            // Boards, board widgets and hub widgets are returned as three separate lists for the
            // client to merge.
            return Results.Ok(new { boards = myBoards, widgets = rows, hubWidgets });
        });

        // Generates a widget with no template kind and returns only its source, dropping whatever
        // else the full result carries.
        group.MapPost("/generate-widget", async ([FromBody] AiGenerateWidgetRequest req, AiService ai, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var result = await ai.GenerateFullWidgetAsync(req.Prompt, null, ct);
                return Results.Ok(new { source = result.Source });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // ─── Fix a JS Studio widget error: rewrite existing source using caller error text + guidance ───

        group.MapPost("/fix-widget", async ([FromBody] AiFixWidgetRequest req, AiService ai, LicenseService license, CancellationToken ct) =>
        {
            // Only the source is required; the error text and the guidance may both be blank.
            if (string.IsNullOrWhiteSpace(req.Source))
                return Results.BadRequest(new { error = "source is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                // The error text and the guidance are both sent, each when not blank; the fixed
                // default only when both are blank.
                var prompt = string.Join("\n", new[] { req.Error, req.Guidance }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // The config is passed as empty because only source is edited here. Example: error
                // "x is undefined" plus guidance "keep colors" gives a two-line prompt joined by a
                // newline, and a blank guidance leaves only the error line.
                var result = await ai.ModifyFullWidgetAsync(
                    req.Source,
                    "",
                    prompt == "" ? "Fix issues" : prompt,
                    ct);
                return Results.Ok(new { source = result.Source });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Creates a calendar from a prompt. The caller's id is read inside the try block and
        // passed to the service with the whole request.
        group.MapPost("/ics/generate", async ([FromBody] GenerateIcsRequest req, IcsCalendarAiService icsAi, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Prompt))
                return Results.BadRequest(new { error = "prompt is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.GenerateIcsAsync(uid, req, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Changes an existing calendar. The modification prompt is required, while the other
        // request fields are passed through unchecked.
        group.MapPost("/ics/modify", async ([FromBody] ModifyIcsRequest req, IcsCalendarAiService icsAi, HttpContext http, LicenseService license, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.ModificationPrompt))
                return Results.BadRequest(new { error = "modificationPrompt is required" });

            var quotaFail = EnsureAiEnabledCheck(license);
            if (quotaFail is not null) return quotaFail;

            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.ModifyIcsAsync(uid, req, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Persists raw ICS text for the caller; this route runs no license gate, so saving works
        // even when AI generation is refused.
        group.MapPost("/ics/save", async ([FromBody] SaveIcsRequest req, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.RawIcs))
                return Results.BadRequest(new { error = "rawIcs is required" });

            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.SaveIcsAsync(uid, req, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Lists calendars for the caller. The admin role flag goes to the service, which decides
        // how far the listing reaches.
        group.MapGet("/ics/user-calendars", async (IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");
                var result = await icsAi.GetUserCalendarsAsync(uid, isAdmin, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // The guid route constraint rejects a non-guid id at routing, before this handler runs.
        group.MapGet("/ics/content/{id:guid}", async (Guid id, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.GetCalendarContentAsync(uid, id, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // A calendar is deleted through the hub asset service, so it goes through the same
        // ownership and admin rules as other hub assets. The deleted flag is echoed back.
        group.MapDelete("/ics/{id:guid}", async (Guid id, HubService hub, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var isAdmin = http.User.IsInRole("admin");
                var deleted = await hub.DeleteAssetAsync(uid, isAdmin, id, ct);
                return Results.Ok(new { deleted });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Adds an event to a stored calendar found by id, with null for the raw text. Because the
        // null-conditional Summary check returns first when the body is null, the Start check that
        // follows never dereferences a null body.
        group.MapPost("/ics/{id:guid}/events", async (Guid id, [FromBody] IcsCalendarAiService.EventUpsertRequest evt, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(evt?.Summary))
                return Results.BadRequest(new { error = "summary is required" });
            if (string.IsNullOrWhiteSpace(evt.Start))
                return Results.BadRequest(new { error = "start is required (YYYYMMDD or YYYY-MM-DD)" });
            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.AddEventAsync(uid, id, null, evt, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Adds an event to ICS text sent in the body instead of a stored calendar, so the id is
        // null. The raw text, the summary and the start are each checked before the service runs.
        group.MapPost("/ics/events", async ([FromBody] RawIcsEventRequest req, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.RawIcs))
                return Results.BadRequest(new { error = "rawIcs is required" });
            if (string.IsNullOrWhiteSpace(req.Event?.Summary))
                return Results.BadRequest(new { error = "event.summary is required" });
            if (string.IsNullOrWhiteSpace(req.Event.Start))
                return Results.BadRequest(new { error = "event.start is required (YYYYMMDD or YYYY-MM-DD)" });
            try
            {
                var uid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.AddEventAsync(uid, null, req.RawIcs, req.Event, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // The route's uid is the event's own identifier; the caller's id is read separately, as
        // callerUid, from the claims.
        group.MapPut("/ics/{id:guid}/events/{uid}", async (Guid id, string uid, [FromBody] IcsCalendarAiService.EventUpsertRequest evt, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(evt?.Summary))
                return Results.BadRequest(new { error = "summary is required" });
            if (string.IsNullOrWhiteSpace(evt.Start))
                return Results.BadRequest(new { error = "start is required (YYYYMMDD or YYYY-MM-DD)" });
            try
            {
                var callerUid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                // A stored calendar is chosen by id, so no raw text is passed.
                var result = await icsAi.UpdateEventAsync(callerUid, id, null, uid, evt, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Updates an event inside ICS text carried in the body. The event payload is passed to the
        // service exactly as it arrived.
        group.MapPut("/ics/events/{uid}", async (string uid, [FromBody] RawIcsEventRequest req, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.RawIcs))
                return Results.BadRequest(new { error = "rawIcs is required" });
            try
            {
                var callerUid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.UpdateEventAsync(callerUid, null, req.RawIcs, uid, req.Event, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // Deletes one event, found by its event uid, from a stored calendar.
        group.MapDelete("/ics/{id:guid}/events/{uid}", async (Guid id, string uid, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var callerUid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.DeleteEventAsync(callerUid, id, null, uid, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        // This delete route reads a JSON body, because the ICS text to change travels with the
        // request instead of being looked up by id.
        group.MapDelete("/ics/events/{uid}", async (string uid, [FromBody] RawIcsEventRequest req, IcsCalendarAiService icsAi, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.RawIcs))
                return Results.BadRequest(new { error = "rawIcs is required" });
            try
            {
                var callerUid = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
                var result = await icsAi.DeleteEventAsync(callerUid, null, req.RawIcs, uid, ct);
                return Results.Ok(result);
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
    }
}
