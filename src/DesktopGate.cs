using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace PolyStudio;

/// <summary>
/// While Enabled, only the desktop window may use the server: a request must carry
/// ?session=&lt;Token&gt; (which sets the gate cookie), the gate cookie, or the window's user agent.
/// Anything else gets 403. Disabled, every request passes.
/// </summary>
public static class DesktopGate
{
    private const string CookieName = "polystudio_gate";

    public static bool Enabled { get; set; }

    /// <summary>A random per-process token handed to the desktop window in its start URL.</summary>
    public static string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>The user agent the desktop window sends.</summary>
    public static string UserAgent { get; } = "PolyStudioDesktop/" + Token[..12];

    public static void Use(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (!Enabled) { await next(); return; }

            var session = ctx.Request.Query["session"].FirstOrDefault();
            if (session == Token)
            {
                ctx.Response.Cookies.Append(CookieName, Token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, IsEssential = true });
                await next();
                return;
            }
            if (ctx.Request.Cookies.TryGetValue(CookieName, out var cookie) && cookie == Token
                || string.Equals(ctx.Request.Headers.UserAgent.ToString(), UserAgent, StringComparison.Ordinal))
            {
                await next();
                return;
            }
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        });
    }
}
