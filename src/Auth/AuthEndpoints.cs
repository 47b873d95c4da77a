/*
 * Maps the /api/auth group. Login checks the password through Identity, signs in a cookie whose
 * claims match the bearer token, and returns that token. Logout clears the cookie, and /me echoes
 * the caller's claims.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;

namespace DbTools.Auth;

/// <summary>Sign-in with the session cookie and a bearer token, sign-out, and who am I.</summary>
public static class AuthEndpoints
{
    public record LoginRequest(string UserName, string Password);

    public static void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/auth").WithTags("Auth");

        g.MapPost("/login", async (LoginRequest req, HttpContext http, UserManager<AppUser> users,
            SignInManager<AppUser> signIn, JwtTokenService jwt) =>
        {
            // An unknown user, an empty password and a wrong password all get the same 401 body.
            var user = string.IsNullOrWhiteSpace(req.UserName) ? null : await users.FindByNameAsync(req.UserName);
            if (user is null || string.IsNullOrEmpty(req.Password))
                return Results.Json(new { error = "Invalid user name or password." }, statusCode: 401);
            // With lockoutOnFailure false, failed attempts here never lock the account.
            var check = await signIn.CheckPasswordSignInAsync(user, req.Password, lockoutOnFailure: false);
            if (!check.Succeeded)
                return Results.Json(new { error = "Invalid user name or password." }, statusCode: 401);

            // The cookie carries the same claims as the JWT, so /me reads the same values for
            // either scheme.
            var identity = new ClaimsIdentity(JwtTokenService.UserClaims(user), "Cookies");
            await http.SignInAsync("Cookies", new ClaimsPrincipal(identity));
            var (token, expiresAt) = jwt.CreateToken(user);
            return Results.Ok(new { token, expiresAt, user = new { id = user.Id, userName = user.UserName, role = user.Role } });
        }).AllowAnonymous().DisableAntiforgery();

        g.MapPost("/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync("Cookies");
            return Results.Ok(new { ok = true });
        }).AllowAnonymous().DisableAntiforgery();

        // Each field comes from the current principal's claims and is null when that claim is
        // absent.
        g.MapGet("/me", (HttpContext http) => Results.Ok(new
        {
            id = http.User.FindFirstValue(ClaimTypes.NameIdentifier),
            userName = http.User.Identity?.Name,
            role = http.User.FindFirstValue(ClaimTypes.Role),
        })).RequireAuthorization("ApiPolicy");
    }
}
