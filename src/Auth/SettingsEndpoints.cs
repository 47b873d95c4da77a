/*
 * Serves an authenticated settings API under /api/settings. It covers security policies, audit
 * logs, the user list, bulk password changes for connectors and SSH tunnels, search-engine
 * settings, an Ollama connectivity probe and key/value app settings. Each handler gets its
 * database context or services by injection and reads the caller's role and id from the request's
 * claims. Database writes are committed with a single SaveChangesAsync call per request. The
 * search test and Ollama probe report failures as a 200 response with ok set to false, so a
 * settings screen can show the message directly.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DbTools.Connectors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace DbTools.Auth;

public static class SettingsEndpoints
{
    /// <summary>
    /// Truncates a long string for inclusion in an error message - keeps the body
    /// readable when an endpoint dumps a multi-kilobyte JSON 5xx response.
    /// </summary>
    private static string TruncateForLog(string? s, int n) =>
        string.IsNullOrEmpty(s) ? s! : (s.Length > n ? s[..n] + "..." : s);
    /// <summary>
    /// Registers every settings route on one group, so they share the URL prefix, the Swagger tag
    /// and the ApiPolicy authorization requirement.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        // ApiPolicy only gates entry to the group; most handlers also check the admin role
        // themselves, while /audit-logs narrows results to the caller instead.
        var group = app.MapGroup("/api/settings").WithTags("Settings").RequireAuthorization("ApiPolicy");

        group.MapGet("/policies", async (AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var list = await db.SecurityPolicies.AsNoTracking().ToListAsync();
            return Results.Ok(list);
        });

        group.MapPost("/policies", async ([FromBody] UpdatePolicyRequest req, AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // If the name-identifier claim is absent, an empty string is recorded as the author
            // rather than null.
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";

            // Blank fields fall back to defaults, so an empty request updates the global
            // SshCommand policy; a blank TargetId becomes null, the same value a global row is
            // stored with.
            var scope = string.IsNullOrWhiteSpace(req.Scope) ? "Global" : req.Scope;
            var targetId = string.IsNullOrWhiteSpace(req.TargetId) ? null : req.TargetId;
            var category = string.IsNullOrWhiteSpace(req.Category) ? "SshCommand" : req.Category;

            // Category, Scope and TargetId together identify a policy, which makes this POST an
            // upsert: at most one row per combination is touched.
            var existing = await db.SecurityPolicies.FirstOrDefaultAsync(p => 
                p.Category == category && p.Scope == scope && p.TargetId == targetId);

            // A missing rule list is stored as the JSON text [] instead of null, so readers of
            // AllowedRulesJson always get an array.
            var rulesJson = JsonSerializer.Serialize(req.AllowedRules ?? new List<string>());

            if (existing != null)
            {
                existing.AllowedRulesJson = rulesJson;
                existing.EnforceStrictAllowlist = req.EnforceStrictAllowlist;
                // On update the author id is overwritten with the current admin's id, so it
                // reflects the last editor.
                existing.CreatedById = me;
                existing.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                var policy = new SecurityPolicy
                {
                    Category = category,
                    Scope = scope,
                    TargetId = targetId,
                    AllowedRulesJson = rulesJson,
                    EnforceStrictAllowlist = req.EnforceStrictAllowlist,
                    CreatedById = me,
                    UpdatedAt = DateTime.UtcNow
                };
                db.SecurityPolicies.Add(policy);
            }

            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        });

        group.MapGet("/audit-logs", async (AppDbContext db, HttpContext http, [FromQuery] string? category, [FromQuery] string? status, [FromQuery] int? limit) =>
        {
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            var isAdmin = http.User.IsInRole("admin");

            IQueryable<SecurityAuditLog> q = db.SecurityAuditLogs.AsNoTracking().AsQueryable();

            // Non-admins see only their own entries; the category and status filters below are
            // applied on top of this restriction.
            if (!isAdmin)
            {
                q = q.Where(l => l.UserId == me);
            }

            if (!string.IsNullOrWhiteSpace(category)) q = q.Where(l => l.Category == category);
            if (!string.IsNullOrWhiteSpace(status)) q = q.Where(l => l.Status == status);

            // Caps the page size: a missing limit gives 100 rows, limit=1000 gives 500, and
            // limit=50 stays 50. Rows are newest first by ExecutedAt.
            var safeLimit = Math.Min(limit ?? 100, 500);
            var results = await q.OrderByDescending(l => l.ExecutedAt).Take(safeLimit).ToListAsync();
            return Results.Ok(results);
        });

        group.MapGet("/users", async (AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // Projects to Id, UserName and Email only, so no other user columns leave the
            // database.
            var users = await db.Users
                .AsNoTracking()
                .Select(u => new { u.Id, u.UserName, u.Email })
                .ToListAsync();
            return Results.Ok(users);
        });

        group.MapPost("/bulk-password", async ([FromBody] BulkPasswordUpdateRequest req, AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();

            // Whitespace-only passwords are rejected here, before anything is encrypted or loaded.
            if (string.IsNullOrWhiteSpace(req.NewPassword))
                return Results.BadRequest(new { error = "New password cannot be empty." });

            if (!req.TargetConnectors && !req.TargetSshTunnels)
                return Results.BadRequest(new { error = "Please select at least Connectors or SSH Tunnels to update." });

            // These counts are returned to the caller. The password is protected once, and that
            // same protected value is assigned to every matching row of both kinds.
            int updatedConnectors = 0;
            int updatedTunnels = 0;

            // Encrypt the new password using Dpapi
            var encrypted = Dpapi.Protect(req.NewPassword);

            if (req.TargetConnectors)
            {
                // Every connector is loaded and filtered in memory, because the trimmed,
                // case-insensitive comparison is done in C# rather than in the query.
                var connectors = await db.Connectors.ToListAsync();
                foreach (var c in connectors)
                {
                    // A blank filter matches everything. Otherwise both sides are trimmed and
                    // compared ignoring case, so a filter of " Admin " matches "admin", and a row
                    // with a null Username can match only when the filter is blank.
                    bool userMatch = string.IsNullOrWhiteSpace(req.UsernameFilter) || 
                                     string.Equals(c.Username?.Trim(), req.UsernameFilter.Trim(), StringComparison.OrdinalIgnoreCase);
                    bool hostMatch = string.IsNullOrWhiteSpace(req.HostFilter) || 
                                     string.Equals(c.Host?.Trim(), req.HostFilter.Trim(), StringComparison.OrdinalIgnoreCase);

                    if (userMatch && hostMatch)
                    {
                        c.PasswordProtected = encrypted;
                        updatedConnectors++;
                    }
                }
            }

            if (req.TargetSshTunnels)
            {
                var tunnels = await db.SshTunnels.ToListAsync();
                foreach (var t in tunnels)
                {
                    // Applies the same username and host matching rules as the connector loop
                    // above.
                    bool userMatch = string.IsNullOrWhiteSpace(req.UsernameFilter) || 
                                     string.Equals(t.Username?.Trim(), req.UsernameFilter.Trim(), StringComparison.OrdinalIgnoreCase);
                    bool hostMatch = string.IsNullOrWhiteSpace(req.HostFilter) || 
                                     string.Equals(t.Host?.Trim(), req.HostFilter.Trim(), StringComparison.OrdinalIgnoreCase);

                    if (userMatch && hostMatch)
                    {
                        t.PasswordProtected = encrypted;
                        updatedTunnels++;
                    }
                }
            }

            // One SaveChangesAsync call persists the changes to connectors and tunnels together.
            // When neither filter matches anything, the call has nothing to save and both counts
            // are 0.
            await db.SaveChangesAsync();
            return Results.Ok(new { success = true, updatedConnectors, updatedTunnels });
        });

        // ---- Search engine -------------------------------
        group.MapGet("/search", async (DbTools.AI.WebSearchService searchService, CancellationToken ct) =>
        {
            var cfg = await searchService.GetConfigAsync(ct);
            return Results.Ok(cfg);
        });

        group.MapPost("/search", async ([FromBody] DbTools.AI.SearchEngineConfig req, DbTools.AI.WebSearchService searchService, HttpContext http, CancellationToken ct) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var me = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
            await searchService.SaveConfigAsync(req, me, ct);
            return Results.Ok(new { ok = true, message = "Search settings saved successfully." });
        });

        group.MapPost("/search/test", async ([FromBody] DbTools.AI.SearchEngineConfig req, DbTools.AI.WebSearchService searchService, HttpContext http, CancellationToken ct) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // The test result is wrapped in a 200 response; success or failure is carried by ok
            // and message.
            var (ok, message, latencyMs) = await searchService.TestConnectionAsync(req, ct);
            return Results.Ok(new { ok, message, latencyMs });
        });
        // ---- Ollama reachability probe for onboarding wizard ----------------
        // Sends a 1-message chat to the configured Ollama server and reports
        // back latency + any error, so the operator can verify the URL,
        // model name, and API key are correct without first sending a real
        // query that might wait 30+ seconds on a dead host.
        group.MapPost("/ollama/test", async (
            [FromBody] OllamaTestRequest req,
            IHttpClientFactory httpFactory,
            HttpContext http,
            CancellationToken ct) =>
        {
            // Missing or malformed input is reported with a 200 response and ok=false, not a 400,
            // so the wizard can display the message inline.
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            var baseUrl = (req.BaseUrl ?? "").Trim().TrimEnd('/');
            var model = (req.Model ?? "").Trim();
            var key = (req.ApiKey ?? "").Trim();

            if (string.IsNullOrWhiteSpace(baseUrl))
                return Results.Ok(new { ok = false, message = "Ollama Base URL is required.", latencyMs = 0 });
            if (string.IsNullOrWhiteSpace(model))
                return Results.Ok(new { ok = false, message = "Model name is required.", latencyMs = 0 });

            // Quick sanity check on the URL shape - we want to fail fast on
            // an obviously bad scheme rather than waiting for a TCP timeout.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                return Results.Ok(new { ok = false, message = $"Invalid Base URL: '{baseUrl}'.", latencyMs = 0 });
            }

            var chatUrl = baseUrl + "/api/chat";
            // stream=false asks for a single JSON reply instead of chunks, and num_predict=16
            // keeps the generated reply short so the probe mostly measures reachability.
            var payload = new
            {
                model,
                messages = new object[] { new { role = "user", content = "Reply with the single word: pong" } },
                stream = false,
                options = new { num_predict = 16, think = false },
            };

            // Latency is measured from just before the client is created until the response body
            // has been read, so it includes the download time.
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // The timeout is set on this newly created client instance. It is disposed at the
                // end of the block.
                using var client = httpFactory.CreateClient("ollama");
                // The requested timeout is clamped to 5–1800 seconds: null gives 30, 2 gives 5 and
                // 3600 gives 1800.
                client.Timeout = TimeSpan.FromSeconds(Math.Clamp(req.TimeoutSeconds ?? 30, 5, 1800));

                using var httpReq = new HttpRequestMessage(HttpMethod.Post, chatUrl);
                // The Authorization header is sent only when a non-blank key is supplied, so
                // keyless local servers still work.
                if (!string.IsNullOrWhiteSpace(key))
                    httpReq.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
                httpReq.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload),
                                                    System.Text.Encoding.UTF8, "application/json");

                using var resp = await client.SendAsync(httpReq, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                var latencyMs = (int)System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;

                // A non-success status still returns the measured latency, and the body is
                // truncated to 200 characters to keep the message readable.
                if (!resp.IsSuccessStatusCode)
                {
                    return Results.Ok(new
                    {
                        ok = false,
                        message = $"Ollama returned {(int)resp.StatusCode} {resp.StatusCode}: {TruncateForLog(body, 200)}",
                        latencyMs,
                    });
                }

                // Parse the minimal `message.content` shape Ollama /api/chat returns.
                try
                {
                    // Looks for message.content and falls back to message.thinking when content is
                    // empty. Any other response shape leaves content empty and is reported below.
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    var content = "";
                    if (doc.RootElement.TryGetProperty("message", out var msg) &&
                        msg.TryGetProperty("content", out var c))
                    {
                        content = c.GetString() ?? "";
                        // Some thinking models put the reply in `message.thinking` and leave
                        // `content` empty. Treat that as a successful reply too.
                        if (string.IsNullOrWhiteSpace(content) && msg.TryGetProperty("thinking", out var th))
                            content = th.GetString() ?? "";
                    }
                    // A 2xx reply with no usable text counts as a failure, because the model did
                    // not actually produce an answer.
                    if (string.IsNullOrWhiteSpace(content))
                        return Results.Ok(new { ok = false, message = $"Model '{model}' responded but returned empty content.", latencyMs });

                    // On success the reply text is echoed, truncated to 120 characters, so the
                    // operator can see the model answered.
                    return Results.Ok(new
                    {
                        ok = true,
                        message = $"Model '{model}' responded in {latencyMs} ms.",
                        latencyMs,
                        sample = TruncateForLog(content, 120),
                    });
                }
                catch (System.Text.Json.JsonException)
                {
                    // A body that cannot be parsed as JSON usually means the URL reached something
                    // other than an Ollama chat endpoint. Latency is reported as 0 here even
                    // though a response arrived.
                    return Results.Ok(new { ok = false, message = $"Endpoint did not return valid Ollama JSON. Is '{chatUrl}' an Ollama chat endpoint?", latencyMs = 0 });
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter separates the client timeout from a caller abort: a timeout surfaces
                // as a cancellation while ct is still live and is reported here, whereas a real
                // abort by the caller propagates.
                return Results.Ok(new { ok = false, message = $"Connection timed out after {Math.Clamp(req.TimeoutSeconds ?? 30, 5, 1800)}s.", latencyMs = 0 });
            }
            catch (HttpRequestException ex)
            {
                // DNS, connection-refused and TLS failures arrive as HttpRequestException and are
                // reported together with the URL that was tried.
                return Results.Ok(new { ok = false, message = $"Could not reach {chatUrl}: {ex.Message}", latencyMs = 0 });
            }
        });

        // ---- AI Assistant config (admin) ---------------------------------
        group.MapGet("/config", async (AppDbContext db, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // Returns every stored setting as a key-to-value map; ToDictionaryAsync would throw if
            // two rows shared a key.
            var map = await db.AppSettings.AsNoTracking()
                .ToDictionaryAsync(s => s.Key, s => s.Value);
            return Results.Ok(map);
        });

        group.MapPost("/config", async ([FromBody] Dictionary<string, string> updates, AppDbContext db, IConfiguration cfg, HttpContext http) =>
        {
            if (!http.User.IsInRole("admin")) return Results.Forbid();
            // An empty or missing body is rejected before any query runs.
            if (updates is null || updates.Count == 0) return Results.BadRequest(new { error = "No settings provided to update." });

            var keys = updates.Keys.ToList();
            var existing = await db.AppSettings.Where(s => keys.Contains(s.Key)).ToListAsync();
            // Existing rows are indexed by key ignoring case, so an update for "ai:model"
            // overwrites a row stored as "AI:Model" instead of adding a second row.
            var map = existing.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
            var now = DateTime.UtcNow;

            // Each key in the request is either updated in place with a new timestamp or inserted
            // as a new row; keys not in the request are left untouched.
            foreach (var (key, value) in updates)
            {
                if (map.TryGetValue(key, out var row)) { row.Value = value; row.UpdatedAt = now; }
                else db.AppSettings.Add(new AppSetting { Key = key, Value = value, UpdatedAt = now });
            }
            await db.SaveChangesAsync();

            // Reload IConfiguration so the AI agent picks up the new values immediately.
            if (cfg is IConfigurationRoot root) root.Reload();

            // The count reported back is the number of keys submitted, updates and inserts
            // combined. When cfg is not an IConfigurationRoot, the values are saved but no reload
            // is triggered.
            return Results.Ok(new { ok = true, updated = updates.Count });
        });
    }
}
