/*
 * Maps an authorized route group over saved SSH tunnel records: list, fetch one, create, update,
 * delete and a connection test. Each per-id handler loads the row, returns 404 when it is absent,
 * then 403 unless the caller is in the admin role or their name-identifier claim equals the row's
 * CreatedById. Secrets from request bodies pass through Dpapi.Protect before they are stored, and
 * the test handler hands the stored record to SshTunnelService.TestConnection, which builds and
 * connects its own SSH client.
 */
using System.Security.Claims;
using DbTools.Auth;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Connectors;

// Lightweight CRUD over the saved SSH-tunnel identities. The only operation the
// browser is allowed on a tunnel secret is "set" (PUT) - there is never a GET
// that surfaces the plaintext password. Listing returns identity + endpoint
// only; the secret bytes stay stored as DPAPI ciphertext.
public static class SshTunnelsEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var grp = app.MapGroup("/api/ssh-tunnels")
            .WithTags("SshTunnels")
            .RequireAuthorization("ApiPolicy");

        grp.MapGet("/", async (AppDbContext db, HttpContext http) =>
        {
            // A caller with no name-identifier claim gets an empty string, so for a non-admin the
            // filter below then matches only rows whose CreatedById is also empty.
            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            // No tracking is needed because rows are only projected and read; nothing is saved in
            // this handler.
            IQueryable<SshTunnel> q = db.SshTunnels.AsNoTracking();
            if (!isAdmin)
                q = q.Where(c => c.CreatedById == userId);

            // The Select projection keeps both secret columns out of the list item, and rows come
            // back sorted by Label.
            var rows = await q.OrderBy(c => c.Label)
                .Select(c => new SshTunnelListItem(c.Id, c.Label, c.Host, c.Port, c.Username))
                .ToListAsync();
            return Results.Ok(rows);
        });

        // One tunnel for the Edit screen: identity, endpoint and key path,
        // without any secret.
        grp.MapGet("/{id:guid}", async (Guid id, AppDbContext db, HttpContext http) =>
        {
            var c = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            // The existence check runs before the ownership check, so an unknown id gives 404 and
            // another user's id gives 403.
            if (c == null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            return Results.Ok(new SshTunnelDetail(c.Id, c.Label, c.Host, c.Port, c.Username, c.PrivateKeyPath));
        });

        grp.MapPost("/", async ([FromBody] CreateSshTunnelRequest req, AppDbContext db, HttpContext http) =>
        {
            if (string.IsNullOrWhiteSpace(req.Label))
                return Results.BadRequest(new { error = "label is required" });
            if (string.IsNullOrWhiteSpace(req.Host))
                return Results.BadRequest(new { error = "host is required" });

            // The label check spans every stored tunnel, not just the caller's, so two users
            // cannot save the same label.
            var dup = await db.SshTunnels.AnyAsync(x => x.Label == req.Label);
            if (dup) return Results.BadRequest(new { error = "label already exists" });

            // This claim value becomes CreatedById, the owner that every later per-id handler
            // compares against.
            var userId = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            var c = new SshTunnel
            {
                Label              = req.Label,
                Host               = req.Host,
                Port               = req.Port,
                Username           = req.Username,
                PasswordProtected  = Dpapi.Protect(req.Password),
                PrivateKeyPath     = req.PrivateKeyPath,
                PassphraseProtected = Dpapi.Protect(req.Passphrase),
                CreatedById        = userId
            };
            db.SshTunnels.Add(c);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = c.Id });
        });

        grp.MapPut("/{id:guid}", async (Guid id, [FromBody] UpdateSshTunnelRequest req, AppDbContext db, HttpContext http) =>
        {
            // The row is loaded with tracking so the assignments below are written by
            // SaveChangesAsync.
            var c = await db.SshTunnels.FirstOrDefaultAsync(x => x.Id == id);
            if (c == null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();

            // Excluding this row's own id lets a request resend the tunnel's current label without
            // failing as a duplicate.
            if (req.Label != null && await db.SshTunnels.AnyAsync(x => x.Label == req.Label && x.Id != id))
                return Results.BadRequest(new { error = "label already exists" });
            // Each field is applied only when sent, so a body of {"port":2222} changes Port alone
            // and leaves every other column, secrets included, as stored.
            if (req.Label    != null) c.Label    = req.Label;
            if (req.Host     != null) c.Host     = req.Host;
            if (req.Port     is { } p) c.Port    = p;
            if (req.Username != null) c.Username = req.Username;
            if (req.Password != null) c.PasswordProtected = Dpapi.Protect(req.Password);
            if (req.PrivateKeyPath != null) c.PrivateKeyPath = req.PrivateKeyPath;
            if (req.Passphrase != null) c.PassphraseProtected = Dpapi.Protect(req.Passphrase);

            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        grp.MapDelete("/{id:guid}", async (Guid id, AppDbContext db, HttpContext http) =>
        {
            var c = await db.SshTunnels.FirstOrDefaultAsync(x => x.Id == id);
            if (c == null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();

            db.SshTunnels.Remove(c);
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        // Quick reachability probe used by the Edit screen's "Test" button.
        // Opens a short-lived SSH client, connects, disconnects, returns 200.
        grp.MapPost("/{id:guid}/test", async (Guid id, AppDbContext db, SshTunnelService ssh, HttpContext http) =>
        {
            var t = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (t == null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                t.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            // The stopwatch spans connect and disconnect inside Task.Run, so ms reports the whole
            // probe in both the success and the failure response.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // TestConnection blocks on the network, so it runs on a thread-pool thread while
                // the request awaits it.
                await Task.Run(() => ssh.TestConnection(t));
                sw.Stop();
                return Results.Ok(new { ok = true, message = "Connected.", ms = (int)sw.ElapsedMilliseconds });
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A failed probe still answers 200, with ok false and the exception text, so the
                // client reads one response shape for both outcomes.
                return Results.Ok(new { ok = false, message = ex.Message, ms = (int)sw.ElapsedMilliseconds });
            }
        });
    }
}
