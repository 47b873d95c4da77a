/*
 * Registers admin-only user-management routes under /api/users, each taking Identity's UserManager
 * from dependency injection. Listing returns every user as a UserDto, sorted by user name.
 * Updating applies an optional password reset, then an optional role change; if either step fails,
 * its Identity errors are joined with "; " and returned as a 400. Deletion refuses the caller's
 * own id before it looks up the user.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Auth;

// Admin endpoints for multi-user management: GET/PUT/DELETE operate on
// existing users; POST (adding a new user) is disabled and returns 403.
[Authorize(Roles = AppRoles.Admin)]
public static class UsersAdminEndpoints
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Each RequireAuthorization call adds a requirement, so a request must pass the ApiPolicy
        // policy and also hold the admin role.
        var group = app.MapGroup("/api/users").WithTags("Users")
            .RequireAuthorization("ApiPolicy")
            .RequireAuthorization(new AuthorizeAttribute { Roles = AppRoles.Admin });

        group.MapGet("/", async (UserManager<AppUser> users) =>
        {
            // Sorting and projection run in the database query, and a null user name is sent as an
            // empty string.
            var list = await users.Users
                .OrderBy(u => u.UserName)
                .Select(u => new UserDto(u.Id, u.UserName ?? "", u.Role, u.CreatedAt))
                .ToListAsync();
            return Results.Ok(list);
        });

        // Adding new user accounts is disabled.
        group.MapPost("/", async ([FromBody] CreateUserRequest req, UserManager<AppUser> users, LicenseService license) =>
        {
            await Task.CompletedTask;
            return Results.Json(new { error = "Adding new user accounts is disabled. Multi-user Team management is coming soon." }, statusCode: 403);
        });

        group.MapPut("/{id}", async (string id, [FromBody] UpdateUserRequest req, UserManager<AppUser> users) =>
        {
            var u = await users.FindByIdAsync(id);
            if (u is null) return Results.NotFound();
            // A null, empty or whitespace password leaves the password unchanged, and the role
            // below follows the same rule, so a body with neither field just returns the user as
            // is.
            if (!string.IsNullOrWhiteSpace(req.Password))
            {
                // A reset validates the new password before it replaces the old one, so a rejected
                // password leaves the old one in force.
                var reset = await users.ResetPasswordAsync(u, await users.GeneratePasswordResetTokenAsync(u), req.Password);
                if (!reset.Succeeded) return Results.BadRequest(new { error = string.Join("; ", reset.Errors.Select(e => e.Description)) });
            }
            if (!string.IsNullOrWhiteSpace(req.Role))
            {
                if (req.Role != AppRoles.Admin && req.Role != AppRoles.User)
                    return Results.BadRequest(new { error = "role must be 'admin' or 'user'" });
                // The password reset has already been saved by this point, so a failed role update
                // still leaves the new password in place.
                u.Role = req.Role;
                var upd = await users.UpdateAsync(u);
                if (!upd.Succeeded) return Results.BadRequest(new { error = string.Join("; ", upd.Errors.Select(e => e.Description)) });
            }
            return Results.Ok(new UserDto(u.Id, u.UserName ?? "", u.Role, u.CreatedAt));
        });

        group.MapDelete("/{id}", async (string id, UserManager<AppUser> users, HttpContext http) =>
        {
            // If the caller has no NameIdentifier claim, meId is null and never equals the route
            // id, so the self-delete check lets the request through.
            var meId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (meId == id) return Results.BadRequest(new { error = "Cannot delete your own account." });
            var u = await users.FindByIdAsync(id);
            if (u is null) return Results.NotFound();
            var r = await users.DeleteAsync(u);
            if (!r.Succeeded) return Results.BadRequest(new { error = string.Join("; ", r.Errors.Select(e => e.Description)) });
            return Results.Ok(new { ok = true });
        });
    }
}
