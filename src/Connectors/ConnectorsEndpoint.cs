/*
 * Serves the HTTP API for database connector records under /api/connectors, with every route in
 * the group requiring the "ApiPolicy" authorization policy. Each handler reads or writes the
 * Connectors set of AppDbContext. The single-connector routes let admins act on any row, and let
 * everyone else act only on rows whose CreatedById equals their NameIdentifier claim. Passwords
 * are written through Dpapi.Protect and returned in clear text only by the /full route via
 * Dpapi.Unprotect. Discovery lists databases through a provider built over an unsaved Connector,
 * and /discover/create then saves one connector per chosen database. LicenseService gates how many
 * connectors may be added and decides which ones are reported as active.
 */
using System.Security.Claims;
using DbTools.Auth;
using DbTools.Backups;
using DbTools.Providers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace DbTools.Connectors;

/// <summary>
/// Connector CRUD — backed by the master EF <see cref="AppDbContext.Connectors"/>
/// table.
/// </summary>
public static class ConnectorsEndpoint
{
    public static void Map(IEndpointRouteBuilder app)
    {
        // Routes added to g inherit the prefix, the "Connectors" tag and the authorization policy,
        // so a new route needs no separate auth setup.
        var g = app.MapGroup("/api/connectors").WithTags("Connectors").RequireAuthorization("ApiPolicy");

        g.MapGet("/", async (AppDbContext db, HttpContext http, LicenseService license) =>
        {
            // A missing NameIdentifier claim becomes an empty string, so the non-admin filter
            // below then matches only rows whose CreatedById is empty.
            var me = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var q = db.Connectors.AsNoTracking();
            // Non-admins only see their own; admins see all.
            if (!isAdmin) q = q.Where(c => c.CreatedById == me);
            // Ordering and projection run in the database query; Active starts as true and is
            // replaced below once the license's allowed id set is known.
            var rows = await q.OrderBy(c => c.Label).Select(c => new ConnectorListItem(
                c.Id, c.Label, c.DbKind.ToString(), c.Host, c.Port, c.Database,
                c.Username, c.AllowWrites, c.SshTunnelId,
                c.ScheduleEnabled, c.ScheduleCron, c.ScheduleMode.ToString(), c.ScheduleCompression.ToString(),
                Active: true)).ToListAsync();
            // An empty allowed set marks every row active. If the set holds only connector A, then
            // A is returned as active and every other row as inactive.
            var allowed = license.AllowedConnectorIds(db);
            return Results.Ok(rows.Select(c => c with { Active = allowed.Count == 0 || allowed.Contains(c.Id) }).ToList());
        });

        // The :guid route constraint means an id that is not a GUID does not match this route at
        // all.
        g.MapGet("/{id:guid}", async (Guid id, AppDbContext db, HttpContext http, LicenseService license) =>
        {
            // Detail leaves the password out. Use the /full endpoint to reveal
            // it and the update endpoint to set a new one.
            var c = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (c is null) return Results.NotFound();
            // The lookup runs before the ownership check, so an unknown id yields 404 for any
            // caller, while someone else's existing row yields 403.
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            return Results.Ok(new ConnectorDetail(
                c.Id, c.Label, c.DbKind.ToString(), c.Host, c.Port, c.Database,
                c.Username, c.AllowWrites, c.SshTunnelId,
                c.ScheduleEnabled, c.ScheduleCron, c.ScheduleMode.ToString(), c.ScheduleCompression.ToString(),
                Active: license.IsConnectorAllowed(db, c.Id)));
        });

        // Uses the same owner-or-admin rule as the detail route, but returns the decrypted
        // password and omits the schedule and Active fields.
        g.MapGet("/{id:guid}/full", async (Guid id, AppDbContext db, HttpContext http) =>
        {
            // Decrypted reveal — used when the user explicitly clicks "show /
            // copy" on the password field.
            var c = await db.Connectors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
            if (c is null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            return Results.Ok(new ConnectorFull(c.Id, c.Label, c.DbKind.ToString(),
                c.Host, c.Port, c.Database, c.Username, Dpapi.Unprotect(c.PasswordProtected),
                c.AllowWrites, c.SshTunnelId));
        });

        // Suggests a label not yet used among the connectors the caller can see; for admins that
        // is every connector. For example, base "Prod" with existing "prod" and "Prod 1" returns
        // "Prod 2", because all comparisons ignore case.
        g.MapGet("/next-label", async (AppDbContext db, HttpContext http, string? @base) =>
        {
            var me = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");
            var q = db.Connectors.AsNoTracking();
            if (!isAdmin) q = q.Where(c => c.CreatedById == me);
            var existing = await q.Select(c => c.Label).ToListAsync();
            var baseName = string.IsNullOrWhiteSpace(@base) ? "Connector" : @base.Trim();
            // This first check is a linear scan of the list; the hash set is built only when the
            // base name is already taken.
            if (!existing.Contains(baseName, StringComparer.OrdinalIgnoreCase))
                return Results.Ok(new { label = baseName });
            var set = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
            // Numbered candidates run from 1 to 9999; if every one is taken, the fallback appends
            // the current UTC time as HHmmss.
            for (var n = 1; n < 10_000; n++)
            {
                var candidate = $"{baseName} {n}";
                if (!set.Contains(candidate)) return Results.Ok(new { label = candidate });
            }
            return Results.Ok(new { label = $"{baseName} {DateTime.UtcNow:HHmmss}" });
        });

        g.MapPost("/discover", async (
            [FromBody] DiscoverDatabasesRequest req,
            AppDbContext db,
            SshTunnelService ssh) =>
        {
            // Creds come in the body so the page can discover a connector
            // that doesn't exist yet — useful for "Add connector" flows.
            if (!Enum.TryParse<DbKind>(req.DbKind, ignoreCase: true, out var kind))
                return Results.BadRequest(new { error = $"unknown dbKind '{req.DbKind}'" });

            // The host may be blank only when an SSH tunnel id is supplied.
            if (string.IsNullOrWhiteSpace(req.Host) && req.SshTunnelId is null)
                return Results.BadRequest(new { error = "host is required when no SSH tunnel is used" });

            if (kind == DbKind.Sqlite)
                return Results.BadRequest(new { error = "SQLite is file-based and cannot be discovered." });

            // This Connector is never added to the context, so nothing is saved. The password goes
            // through Dpapi.Protect because Connector holds it only in protected form, just as
            // saved connectors do.
            var tempConn = new Connector
            {
                Label = "discovery-tmp",
                DbKind = kind,
                Host = req.Host,
                Port = req.Port,
                // PostgreSQL needs a database to connect to; without one it picks the user's name.
                Database = kind == DbKind.Postgres ? "postgres" : null,
                Username = req.Username,
                PasswordProtected = Dpapi.Protect(req.Password),
                SshTunnelId = req.SshTunnelId,
            };
            // The tunnel is loaded by hand because tempConn is not tracked. An id that matches no
            // tunnel returns 400 before any connection attempt.
            if (req.SshTunnelId is Guid tunnelId)
            {
                tempConn.SshTunnel = await db.SshTunnels.AsNoTracking().FirstOrDefaultAsync(x => x.Id == tunnelId);
                if (tempConn.SshTunnel is null)
                    return Results.BadRequest(new { error = "SSH tunnel not found" });
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // await using disposes the provider after listing, on both the success path and
                // the exception path.
                await using var provider = ProviderRegistry.Create(tempConn, ssh);
                var dbs = await provider.ListDatabasesAsync();
                sw.Stop();
                return Results.Ok(new DiscoverDatabasesResponse(dbs, (int)sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Any failure while connecting or listing becomes a 400 carrying the exception
                // message. The /test route instead reports failure inside a 200 response.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        g.MapPost("/discover/create", async (
            [FromBody] CreateDiscoveredConnectorsRequest req,
            AppDbContext db,
            HttpContext http,
            LicenseService license) =>
        {
            if (!Enum.TryParse<DbKind>(req.DbKind, ignoreCase: true, out var kind))
                return Results.BadRequest(new { error = $"unknown dbKind '{req.DbKind}'" });
            // A null or empty database list is rejected before any license or label work is done.
            if (req.Databases is null || req.Databases.Count == 0)
                return Results.BadRequest(new { error = "select at least one database" });
            if (kind == DbKind.Sqlite)
                return Results.BadRequest(new { error = "SQLite is file-based and cannot be discovered." });

            var me = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            // Passes the total connector count across all users plus the new ones, minus one. With
            // 5 existing rows and 3 databases the value is 7, which is the count the single-create
            // route would pass just before adding the third.
            license.EnsureCanAddConnector(await db.Connectors.CountAsync() + req.Databases.Count - 1);

            // Build the per-database labels deterministically and avoid collisions
            // with existing labels (case-insensitive).
            var existingLabels = await db.Connectors.Select(x => x.Label).ToListAsync();
            // The label set spans every user's connectors, whereas next-label filters non-admins
            // down to their own rows.
            var taken = new HashSet<string>(existingLabels, StringComparer.OrdinalIgnoreCase);

            var prefix = (req.Prefix ?? "").Trim();
            var suffix = (req.Suffix ?? "").Trim();
            // With SpacesBetween, the non-blank parts are joined by single spaces; otherwise they
            // are concatenated. For prefix "prod-" and database "sales", this gives "prod- sales"
            // with spaces and "prod-sales" without.
            string Build(string dbName) => req.SpacesBetween
                ? string.Join(' ', new[] { prefix, dbName, suffix }.Where(s => !string.IsNullOrWhiteSpace(s)))
                : prefix + dbName + suffix;

            var created = new List<Guid>();
            var skipped = new List<string>();
            // Names differing only in case collapse to one connector, which keeps the first
            // spelling given.
            foreach (var databaseName in req.Databases.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var label = Build(databaseName);
                // Disambiguate on collision.
                var unique = label;
                // Suffixes start at 2, so a taken "sales" is tried next as "sales 2", then "sales
                // 3", and so on.
                var n = 2;
                while (taken.Contains(unique))
                {
                    unique = $"{label} {n}";
                    n++;
                    if (n > 10_000) break;
                }
                // Adding the chosen label to the set stops later databases in this same request
                // from reusing it.
                taken.Add(unique);

                // Every connector created here is read-only (AllowWrites is false) and gets no
                // schedule values, so the entity defaults apply. Each connector also gets its own
                // Dpapi.Protect call.
                var conn = new Connector
                {
                    Label = unique,
                    DbKind = kind,
                    Host = req.Host,
                    Port = req.Port,
                    Database = databaseName,
                    Username = req.Username,
                    PasswordProtected = Dpapi.Protect(req.Password),
                    AllowWrites = false,
                    SshTunnelId = req.SshTunnelId,
                    CreatedById = me,
                };
                db.Connectors.Add(conn);
                // The id is collected before SaveChangesAsync. All the new rows are written in the
                // single save below.
                created.Add(conn.Id);
            }
            await db.SaveChangesAsync();
            return Results.Ok(new { createdCount = created.Count, createdIds = created, skipped });
        });

        g.MapPost("/", async (
            [FromBody] CreateConnectorRequest req,
            AppDbContext db,
            HttpContext http,
            LicenseService license) =>
        {
            if (string.IsNullOrWhiteSpace(req.Label)) return Results.BadRequest(new { error = "label is required" });
            if (!Enum.TryParse<DbKind>(req.DbKind, ignoreCase: true, out var kind))
                return Results.BadRequest(new { error = $"unknown dbKind '{req.DbKind}'" });

            // This duplicate check uses == in the database query, whereas discover/create and
            // next-label compare labels in memory while ignoring case.
            if (await db.Connectors.AnyAsync(x => x.Label == req.Label))
                return Results.BadRequest(new { error = "label already exists" });
            // Passes the count before the new row is added; the value the license check accepts is
            // decided inside LicenseService.
            license.EnsureCanAddConnector(await db.Connectors.CountAsync());

            // Validate cron at create time so we never store an unparseable
            // schedule. parse-then-throw to surface the exact reason.
            if (ValidateCron(req.ScheduleCron) is { } cronErr)
                return Results.BadRequest(new { error = cronErr });

            var me = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            // A null ScheduleEnabled becomes false. A blank or unknown mode or compression falls
            // back to Logical or Gzip instead of being rejected.
            var conn = new Connector
            {
                Label = req.Label,
                DbKind = kind,
                Host = req.Host,
                Port = req.Port,
                Database = req.Database,
                Username = req.Username,
                PasswordProtected = Dpapi.Protect(req.Password),
                AllowWrites = req.AllowWrites,
                SshTunnelId = req.SshTunnelId,
                ScheduleEnabled = req.ScheduleEnabled ?? false,
                ScheduleCron = req.ScheduleCron,
                ScheduleMode = ParseMode(req.ScheduleMode),
                ScheduleCompression = ParseCompression(req.ScheduleCompression),
                CreatedById = me,
            };
            db.Connectors.Add(conn);
            await db.SaveChangesAsync();
            return Results.Ok(new { id = conn.Id });
        });

        // Applies patch semantics, where a null field leaves the stored value unchanged. The row
        // is loaded with tracking so that the property assignments are written by
        // SaveChangesAsync.
        g.MapPut("/{id:guid}", async (Guid id, [FromBody] UpdateConnectorRequest req, AppDbContext db, HttpContext http) =>
        {
            var c = await db.Connectors.FirstOrDefaultAsync(x => x.Id == id);
            if (c is null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();

            // The row itself is excluded, so re-sending its current label is not treated as a
            // clash.
            if (req.Label is not null && await db.Connectors.AnyAsync(x => x.Label == req.Label && x.Id != id))
                return Results.BadRequest(new { error = "label already exists" });
            if (req.Label is not null) c.Label = req.Label;
            if (req.DbKind is not null)
            {
                // Fields assigned before a rejection here are only changed on the tracked entity;
                // returning before SaveChangesAsync leaves the database untouched.
                if (!Enum.TryParse<DbKind>(req.DbKind, ignoreCase: true, out var k))
                    return Results.BadRequest(new { error = $"unknown dbKind '{req.DbKind}'" });
                c.DbKind = k;
            }
            if (req.Host is not null) c.Host = req.Host;
            if (req.Port is not null) c.Port = req.Port;
            if (req.Database is not null) c.Database = req.Database;
            if (req.Username is not null) c.Username = req.Username;
            if (req.Password is not null) c.PasswordProtected = Dpapi.Protect(req.Password);
            if (req.AllowWrites is not null) c.AllowWrites = req.AllowWrites.Value;
            // Sending Guid.Empty clears the tunnel link, whereas null leaves it as it is.
            if (req.SshTunnelId is not null) c.SshTunnelId = req.SshTunnelId == Guid.Empty ? null : req.SshTunnelId;

            // Schedule fields — null = untouched; sentinel empty string clears
            // ScheduleCron. Validate the cron at write time so a bad schedule
            // never lands in the DB.
            if (req.ScheduleEnabled is not null) c.ScheduleEnabled = req.ScheduleEnabled.Value;
            if (req.ScheduleCron is not null)
            {
                if (ValidateCron(req.ScheduleCron) is { } cronErr)
                    return Results.BadRequest(new { error = cronErr });
                // A whitespace-only value passes ValidateCron as well, so it also clears the
                // stored cron.
                c.ScheduleCron = string.IsNullOrWhiteSpace(req.ScheduleCron) ? null : req.ScheduleCron;
            }
            // Unrecognized mode or compression text is not rejected; it falls back to the defaults
            // used by the parsers.
            if (req.ScheduleMode is not null) c.ScheduleMode = ParseMode(req.ScheduleMode);
            if (req.ScheduleCompression is not null) c.ScheduleCompression = ParseCompression(req.ScheduleCompression);

            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        g.MapDelete("/{id:guid}", async (Guid id, AppDbContext db, HttpContext http) =>
        {
            // The row is loaded with tracking because Remove needs an attached entity; the same
            // owner-or-admin rule applies as for the other single-connector routes.
            var c = await db.Connectors.FirstOrDefaultAsync(x => x.Id == id);
            if (c is null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            db.Connectors.Remove(c);
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/{id:guid}/test", async (Guid id, AppDbContext db, HttpContext http, SshTunnelService ssh) =>
        {
            // The SshTunnel is included so that the provider built below has the tunnel settings
            // without a second query.
            var c = await db.Connectors.AsNoTracking().Include(x => x.SshTunnel).FirstOrDefaultAsync(x => x.Id == id);
            if (c is null) return Results.NotFound();
            if (!http.User.IsInRole("admin") &&
                c.CreatedById != http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value)
                return Results.Forbid();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                await using var provider = ProviderRegistry.Create(c, ssh);
                await provider.PingAsync();
                sw.Stop();
                return Results.Ok(new TestConnectorResponse(true, "Connected.", (int)sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                sw.Stop();
                // A failed ping still returns 200, with success set to false and the exception
                // message, and it reports the elapsed milliseconds just like a success does.
                return Results.Ok(new TestConnectorResponse(false, ex.Message, (int)sw.ElapsedMilliseconds));
            }
        });
    }

    /// Parse the body's cron string into <see cref="CronExpression"/>, returning
    /// the error message on failure (or null when valid). null/empty disables
    /// the schedule, so a missing string is fine; a present-but-bad string is
    /// the only thing we reject here.
    private static string? ValidateCron(string? cron)
    {
        if (string.IsNullOrWhiteSpace(cron)) return null;
        // Any exception thrown by CronExpression.Parse becomes its message, which the callers
        // return as a 400 error.
        try { _ = CronExpression.Parse(cron); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Blank or unrecognized text gives Logical. Enum.TryParse also accepts numeric text, so a
    /// string such as "1" maps to whichever member has that value.
    /// </summary>
    private static BackupMode ParseMode(string? s)
        => string.IsNullOrWhiteSpace(s) ? BackupMode.Logical
         : Enum.TryParse<BackupMode>(s, ignoreCase: true, out var m) ? m : BackupMode.Logical;

    /// <summary>
    /// Follows the same rules as ParseMode, with Gzip as the fallback for blank or unrecognized
    /// text.
    /// </summary>
    private static BackupCompression ParseCompression(string? s)
        => string.IsNullOrWhiteSpace(s) ? BackupCompression.Gzip
         : Enum.TryParse<BackupCompression>(s, ignoreCase: true, out var c) ? c : BackupCompression.Gzip;
}
