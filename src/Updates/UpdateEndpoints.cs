namespace DbTools.Updates;

/// <summary>
/// Minimal API endpoints for the in-app update checker.
/// </summary>
public static class UpdateEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/update").WithTags("Updates");

        group.MapGet("/check", async (UpdateCheckService svc, CancellationToken ct) =>
        {
            var info = await svc.CheckAsync(ct);
            // Always 200, even when the manifest could not be fetched.
            return Results.Ok(info);
        })
        .RequireAuthorization("ApiPolicy");
    }
}
