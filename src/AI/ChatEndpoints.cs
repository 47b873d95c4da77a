/*
 * Registers an authorized group of AI chat HTTP routes: sending a chat message, reading and
 * clearing a user's history for one connector, and fetching a connector's schema as text. The
 * message and schema routes first check the connector against the license service, then hand the
 * work to ChatService. User identity is read from the NameIdentifier claim and passed into the
 * history and chat calls. Service exceptions become 403 or 400 responses. The schema route turns
 * the returned schema into a plain-text listing with a private helper.
 */
using System.Security.Claims;
using DbTools.Auth;
using DbTools.Providers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.AI;

public static class ChatEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/ai/chat")
            .WithTags("AI Assistant")
            .RequireAuthorization("ApiPolicy");

        // An empty or whitespace-only message is rejected with 400 before the license check or any
        // service call.
        group.MapPost("/", async ([FromBody] ChatApiRequest req, ChatService svc, LicenseService license, AppDbContext db, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Message))
                return Results.BadRequest(new { error = "Message is required." });

            // A quota exception becomes HTTP 402 carrying an upgrade flag and the feature name, so
            // the client can offer an upgrade.
            try { license.EnsureConnectorAllowed(db, req.ConnectorId); }
            catch (LicenseQuotaException ex) { return Results.Json(new { error = ex.Message, upgrade = true, feature = ex.Feature, pricingUrl = "https://app.example/#pricing" }, statusCode: 402); }
            catch { /* swallow — let service surface its own error */ }

            // A missing claim gives an empty-string user id, not null.
            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            // UnauthorizedAccessException maps to 403 and every other exception maps to 400 with
            // its message.
            try
            {
                var response = await svc.AskAsync(new ChatRequest
                {
                    ConnectorId = req.ConnectorId,
                    Message = req.Message,
                    History = req.History,
                    HttpUser = http.User
                }, userId, ct);
                return Results.Ok(response);
            }
            catch (UnauthorizedAccessException) { return Results.Forbid(); }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });

        group.MapGet("/history", async ([FromQuery] Guid connectorId, [FromQuery] int? limit,
            ChatService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            // A null, zero or negative limit falls back to 100, so limit=-5 gives 100 and limit=20
            // gives 20.
            var items = await svc.GetHistoryAsync(userId, connectorId, limit > 0 ? limit.Value : 100, ct);
            return Results.Ok(items);
        });

        group.MapDelete("/history", async ([FromQuery] Guid connectorId,
            ChatService svc, HttpContext http, CancellationToken ct) =>
        {
            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            await svc.ClearHistoryAsync(userId, connectorId, ct);
            return Results.Ok(new { ok = true });
        });

        // The guid route constraint only matches GUID segments, and a refresh value of null or
        // false both pass false to the service.
        group.MapGet("/schema/{connectorId:guid}", async (Guid connectorId, [FromQuery] bool? refresh, ChatService svc, LicenseService license, AppDbContext db, CancellationToken ct) =>
        {
            try { license.EnsureConnectorAllowed(db, connectorId); }
            catch (LicenseQuotaException ex) { return Results.Json(new { error = ex.Message, upgrade = true, feature = ex.Feature, pricingUrl = "https://app.example/#pricing" }, statusCode: 402); }
            catch { /* swallow — let service surface its own error */ }

            try
            {
                // TableCount is read from the schema object itself, not from the rendered text.
                var (schema, updatedAt) = await svc.GetSchemaAsync(connectorId, refresh is true, ct);
                var schemaText = RenderSchemaForClient(schema);
                return Results.Ok(new ChatSchemaDto
                {
                    SchemaText = schemaText,
                    TableCount = schema.Tables.Count,
                    UpdatedAt = updatedAt
                });
            }
            catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
    }

    /// <summary>
    /// Writes a database-kind header, then each table in full-name order with its columns in their
    /// stored order.
    /// </summary>
    private static string RenderSchemaForClient(DatabaseSchema schema)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Database: {schema.DbKind}");
        foreach (var t in schema.Tables.OrderBy(t => t.FullName))
        {
            sb.AppendLine($"TABLE:{t.FullName}");
            foreach (var c in t.Columns)
            {
                var flags = new List<string>();
                if (c.IsPrimary) flags.Add("PK");
                if (!c.IsNullable) flags.Add("NOT NULL");
                // A primary, non-nullable int column id renders as "- id int (PK, NOT NULL)", and
                // a nullable non-key text column note renders as "- note text ()".
                sb.AppendLine($"- {c.Name} {c.DataType} ({string.Join(", ", flags)})");
            }
        }
        return sb.ToString();
    }
}

public record ChatApiRequest(Guid ConnectorId, string Message, List<ChatHistoryItem> History);
