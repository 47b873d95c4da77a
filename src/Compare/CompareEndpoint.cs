/*
 * Handles an authenticated POST that compares the schemas of two stored database connectors and
 * returns the differences along with a change script in a chosen SQL dialect. The handler runs its
 * checks in order: distinct IDs, both connectors exist, caller ownership, licence quota, and a
 * supported dialect. Only after all of them pass does it open provider connections, passing the
 * SSH tunnel service through. It then reads both schemas, diffs them with SchemaComparer, and
 * hands the diffs and both schemas to the dialect's script generator.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;
using System.Security.Claims;

namespace DbTools.Compare;

/// <summary>
/// A null TargetDialect falls back to the target connector's DbKind. Schemas is passed unchanged to
/// both providers as a filter.
/// </summary>
public record CompareRequest(Guid SourceId, Guid TargetId, string? TargetDialect, IReadOnlyList<string>? Schemas);
/// <summary>
/// Dialect echoes the name actually used, and the table counts come from the fetched schemas.
/// </summary>
public record CompareResponse(List<DiffNode> Diffs, string Script, string Dialect, int SourceTableCount, int TargetTableCount);

public static class CompareEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/compare", async ([FromBody] CompareRequest req, AppDbContext db, SshTunnelService ssh, LicenseService license, HttpContext http) =>
        {
            // Identical IDs are rejected before any database lookup.
            if (req.SourceId == req.TargetId)
                return Results.BadRequest(new { error = "Source and target must be different." });

            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            var src = await db.Connectors.AsNoTracking().Include(c => c.SshTunnel).FirstOrDefaultAsync(c => c.Id == req.SourceId);
            var tgt = await db.Connectors.AsNoTracking().Include(c => c.SshTunnel).FirstOrDefaultAsync(c => c.Id == req.TargetId);
            if (src is null || tgt is null) return Results.NotFound(new { error = "Connector not found." });
            // Admins may compare any connectors; anyone else must be the creator of both,
            // otherwise 403.
            if (!isAdmin && (src.CreatedById != userId || tgt.CreatedById != userId)) return Results.Forbid();

            // Licence enforcement for both connectors.
            try
            {
                // The source is checked first, so a quota failure on it returns 402 without
                // checking the target. The JSON body carries the exception's message and feature
                // so a client can show an upgrade prompt.
                license.EnsureConnectorAllowed(db, req.SourceId);
                license.EnsureConnectorAllowed(db, req.TargetId);
            }
            catch (LicenseQuotaException ex)
            {
                // 402 is expected for unlicensed / over-quota users.
                return Results.Json(new
                {
                    error = ex.Message,
                    upgradeRequired = true,
                    limit = ex.Feature,
                    pricingUrl = "https://vendor.example/#pricing",
                }, statusCode: 402);
            }

            // An explicit dialect overrides the target's own kind; names must match the cases
            // exactly, and any other value gets 400.
            var dialect = req.TargetDialect ?? tgt.DbKind.ToString();
            ScriptGenerators.IScriptGenerator? gen = dialect switch
            {
                "SqlServer" => new ScriptGenerators.SqlServerScriptGenerator(),
                "Postgres" => new ScriptGenerators.PostgresScriptGenerator(),
                "MySql" => new ScriptGenerators.MySqlScriptGenerator(isMariaDb: false),
                "MariaDb" => new ScriptGenerators.MySqlScriptGenerator(isMariaDb: true),
                "Sqlite" => new ScriptGenerators.SqliteScriptGenerator(),
                _ => null,
            };
            if (gen is null) return Results.BadRequest(new { error = $"Unsupported target dialect: {dialect}" });

            // `await using` disposes both providers when the handler exits, including when a
            // schema read throws.
            await using var sourceProvider = ProviderRegistry.Create(src, ssh);
            await using var targetProvider = ProviderRegistry.Create(tgt, ssh);

            // The same schema filter applies to both sides, and the reads run one after the other:
            // source, then target.
            var source = await sourceProvider.GetSchemaAsync(req.Schemas);
            var target = await targetProvider.GetSchemaAsync(req.Schemas);

            var comparer = new SchemaComparer();
            var diffs = comparer.Compare(source, target);
            // The generator receives both full schemas as well as the diffs.
            var script = gen.Generate(diffs, source, target);

            return Results.Ok(new CompareResponse(diffs, script, dialect, source.Tables.Count, target.Tables.Count));
        }).RequireAuthorization("ApiPolicy").WithTags("Compare");
    }
}
