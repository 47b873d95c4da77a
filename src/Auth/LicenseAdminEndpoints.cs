/*
 * Serves the /api/license endpoints, which report the current license, remove the stored key and
 * activate a new one. Every route needs the ApiPolicy authorization, and removing or activating a
 * key also needs the admin role. Both of those routes change the key file under AppData.Root and
 * then call Invalidate before reading Current, so the response comes from the state after the
 * change.
 */
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PolyStudio;

namespace DbTools.Auth;

/// <summary>
/// Manage the paid license: activate a key, remove it, check status. An activated key is written to
/// secrets/license.key and the running service re-reads it (Invalidate). Needs an authenticated user;
/// manage-only for admins.
/// </summary>
public static class LicenseAdminEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/license").WithTags("License").RequireAuthorization("ApiPolicy");

        group.MapGet("/", (LicenseService lic) => Results.Ok(new
        {
            tier = lic.Current.Tier.ToString(),
            licensedTo = lic.Current.LicensedTo,
            expiresAt = lic.Current.ExpiresAt,
            maxConnectors = lic.Current.MaxConnectors,
            maxDashboards = lic.Current.MaxDashboards,
            aiEnabled = lic.Current.AiEnabled,
            maxUsers = lic.Current.MaxUsers,
            trialDaysLeft = lic.Current.TrialDaysLeft,
            source = lic.KeySource,
            machineId = LicenseService.MachineId()
        }));

        group.MapDelete("/", (HttpContext http, LicenseService lic) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var keyFile = Path.Combine(AppData.Root, "secrets", "license.key");
            // If no key file exists, the delete is skipped and the request still succeeds,
            // returning the current tier.
            if (File.Exists(keyFile)) File.Delete(keyFile);
            lic.Invalidate();
            return Results.Ok(new { tier = lic.Current.Tier.ToString() });
        });

        group.MapPost("/", async (HttpContext http, AppDbContext db, LicenseService lic) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var req = await http.Request.ReadFromJsonAsync<ActivateRequest>();
            // A missing body or a blank key is rejected before the key file is touched.
            if (req is null || string.IsNullOrWhiteSpace(req.Key)) return Results.BadRequest(new { error = "key is required" });

            var keyFile = Path.Combine(AppData.Root, "secrets", "license.key");
            // The secrets directory is created on the first activation, because writing the file
            // would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
            // Any existing key is overwritten, and surrounding whitespace from a pasted key is
            // trimmed off.
            await File.WriteAllTextAsync(keyFile, req.Key.Trim());
            lic.Invalidate();
            var info = lic.Current;

            // Only the Pro tier counts as a successful activation; any other tier after the reload
            // returns 400.
            if (info.Tier != LicenseTier.Pro)
                return Results.BadRequest(new { error = "That license key is not valid or has expired." });    // leave the file in place
            return Results.Ok(new { tier = info.Tier.ToString() });
        });
    }

    private record ActivateRequest(string Key);
}
