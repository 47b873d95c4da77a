/*
 * Seeds the application database at startup. SeedAppSettingsAsync writes the default key/value
 * settings only into an empty AppSettings table, then reloads the SQLite configuration provider so
 * IConfiguration sees them at once. SeedAsync reads the SeedAdmin section, which can come from
 * those seeded rows, and creates that user if the name is free. It then rewrites stored SSH audit
 * text and moves backup and restore files into per-user folders, updating their stored paths.
 * Calling SeedAppSettingsAsync before SeedAsync lets a fresh database get its admin; failures in
 * the scrub and the migration are swallowed, while a failed user creation throws.
 */
using System.Linq;
using DbTools.Backups;
using DbTools.Connectors;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DbTools.Auth;

/// <summary>
/// Stateless apart from DefaultSettings; each public method resolves its services from the provider
/// it is given.
/// </summary>
public static class DbSeeder
{
    /// <summary>
    /// Keys are case-insensitive and colon-separated, so "Backups:Scheduler:Enabled" binds as
    /// section Backups, then Scheduler, then Enabled. Every value is stored as a string. The static
    /// initializer runs once per process, so the 48 random bytes behind Jwt:Key (64 base64
    /// characters) are drawn when the class is first used. Backups:MaxFileBytes is 5 × 1024³ bytes.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        // Network
        ["Port"]                                   = "8889",
        ["AllowedHosts"]                           = "*",
        ["StaticPages:Enabled"]                    = "true",

        // JWT (admin can rotate; users re-auth on next login). The key is random, made once per
        // database when the settings are seeded.
        ["Jwt:Issuer"]                             = "TalneRel",
        ["Jwt:Audience"]                           = "TalneRel",
        ["Jwt:Key"]                                = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(48)),
        ["Jwt:AccessTokenMinutes"]                 = "720",

        // Explorer
        ["Explorer:DefaultMaxRows"]                = "1000",
        ["Explorer:HardMaxRows"]                   = "10000",
        ["Explorer:QueryTimeoutSeconds"]           = "30",

        // Ollama — three sensible defaults so a fresh install works,
        // and the in-app settings page is still a fallback editor
        ["Ollama:BaseUrl"]                         = "https://ollama.com",
        ["Ollama:ApiKey"]                          = "OLLAMA API KEY",
        ["Ollama:Model"]                           = "minimax-m3:cloud",
        ["Ollama:TimeoutSeconds"]                  = "300",
        ["Ollama:MaxPromptTokens"]                 = "65000",
        ["Ollama:MaxOutputTokens"]                 = "16384",

        // Seed admin credentials — only used to create the first admin user
        ["SeedAdmin:UserName"]                     = "admin",
        ["SeedAdmin:Password"]                     = "admin123",
        ["SeedAdmin:Role"]                         = "admin",

        // Reddit
        ["Reddit:Enabled"]                         = "true",
        ["Reddit:DelayMs"]                         = "900",
        ["Reddit:CacheMinutes"]                   = "90",
        ["Reddit:RefreshIntervalMinutes"]         = "60",
        ["Reddit:RetryDelaySeconds"]              = "30",
        ["Reddit:MaxRetries"]                     = "3",
        ["Reddit:Presets:technology:Name"]        = "r/technology",
        ["Reddit:Presets:technology:Url"]         = "https://www.reddit.com/r/technology/hot/.rss",
        ["Reddit:Presets:dotnet:Name"]            = "r/dotnet",
        ["Reddit:Presets:dotnet:Url"]             = "https://www.reddit.com/r/dotnet/hot/.rss",
        ["Reddit:Presets:devops:Name"]            = "r/devops",
        ["Reddit:Presets:devops:Url"]             = "https://www.reddit.com/r/devops/hot/.rss",
        ["Reddit:Presets:ollama:Name"]            = "r/ollama",
        ["Reddit:Presets:ollama:Url"]             = "https://www.reddit.com/r/ollama/hot/.rss",
        ["Reddit:Presets:opencode:Name"]          = "r/opencode",
        ["Reddit:Presets:opencode:Url"]           = "https://www.reddit.com/r/opencode/hot/.rss",
        ["Reddit:Presets:saas:Name"]              = "r/SaaS",
        ["Reddit:Presets:saas:Url"]               = "https://www.reddit.com/r/SaaS/hot/.rss",
        ["Reddit:Presets:science:Name"]           = "r/science",
        ["Reddit:Presets:science:Url"]            = "https://www.reddit.com/r/science/hot/.rss",
        ["Reddit:Presets:worldnews:Name"]         = "r/worldnews",
        ["Reddit:Presets:worldnews:Url"]          = "https://www.reddit.com/r/worldnews/hot/.rss",
        ["Reddit:Presets:personalfinance:Name"]    = "r/personalfinance",
        ["Reddit:Presets:personalfinance:Url"]     = "https://www.reddit.com/r/personalfinance/hot/.rss",
        ["Reddit:Presets:fitness:Name"]            = "r/fitness",
        ["Reddit:Presets:fitness:Url"]             = "https://www.reddit.com/r/fitness/hot/.rss",
        ["Reddit:Presets:cooking:Name"]            = "r/cooking",
        ["Reddit:Presets:cooking:Url"]             = "https://www.reddit.com/r/cooking/hot/.rss",
        ["Reddit:Presets:books:Name"]              = "r/books",
        ["Reddit:Presets:books:Url"]               = "https://www.reddit.com/r/books/hot/.rss",
        ["Reddit:Presets:todayilearned:Name"]      = "r/todayilearned",
        ["Reddit:Presets:todayilearned:Url"]       = "https://www.reddit.com/r/todayilearned/hot/.rss",

        // Stocks: the quote service of the india-stock widget (symbol search and quotes)
        ["Stocks:BaseUrl"]                         = "",

        // Backups
        ["Backups:StorageRoot"]                      = "./backups",
        ["Backups:MaxFileBytes"]                     = "5368709120",  // 5 GB
        ["Backups:Tools:PgDumpPath"]                 = "",
        ["Backups:Tools:PsqlPath"]                   = "",
        ["Backups:Tools:PgRestorePath"]              = "",
        ["Backups:Tools:MySqlDumpPath"]              = "",
        ["Backups:Tools:MySqlClientPath"]            = "",
        ["Backups:Tools:SqlCmdPath"]                 = "",
        ["Backups:Retention:MaxCopies"]              = "10",
        ["Backups:Scheduler:Enabled"]                = "false",
        ["Backups:Scheduler:IntervalMinutes"]        = "60",
        ["Backups:Scheduler:AtMinuteOfHour"]         = "0",
        ["Backups:Restore:MaxUploadBytes"]           = "5368709120",  // 5 GB
        ["Backups:Restore:AllowNonAdmin"]            = "false",

        // Update check and web search (off until a search server is set)
        ["Updates:ManifestUrl"]                      = DbTools.Updates.UpdateCheckService.ManifestUrl,
        ["Search:Enabled"]                           = "false",
        ["Search:BaseUrl"]                           = "",
        ["Search:ApiKey"]                            = "",
        ["Search:MaxResults"]                        = "5",
        ["Search:TimeoutSeconds"]                    = "10",
    };

    /// <summary>Inserts default settings if the table is empty.</summary>
    public static async Task SeedAppSettingsAsync(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration cfg)
    {
        // The scope owns the AppDbContext and disposes it when the method returns.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Any existing row, even one, skips the whole seed, so keys added to DefaultSettings later
        // are never written to a database that already has settings.
        if (await db.AppSettings.CountAsync() > 0) return;  // already seeded

        var now = DateTime.UtcNow;
        // Every row gets the same UpdatedAt timestamp; the case-insensitive dictionary means no
        // two rows differ only by key case.
        var settings = DefaultSettings.Select(kv => new AppSetting { Key = kv.Key, Value = kv.Value, UpdatedAt = now });
        await db.AppSettings.AddRangeAsync(settings);
        await db.SaveChangesAsync();

        // Reload the settings provider so the new keys show up immediately. Only this provider is
        // reloaded: a full reload would also drop the server URLs set on the builder before start.
        if (cfg is Microsoft.Extensions.Configuration.IConfigurationRoot root)
            foreach (var p in root.Providers.OfType<SqliteConfigurationProvider>()) p.Reload();
    }

    /// <summary>
    /// Creates the SeedAdmin user when missing, then runs the audit scrub and the backup migration
    /// inside one service scope.
    /// </summary>
    public static async Task SeedAsync(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration cfg)
    {
        using var scope = services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();

        var seedUser = cfg.GetSection("SeedAdmin");
        var userName = seedUser["UserName"];
        var password = seedUser["Password"];
        // The fallback applies only when the key is absent; an empty Role string is kept as is.
        var role     = seedUser["Role"] ?? "admin";

        // A blank name or password returns before the scrub and the migration, so neither runs on
        // that startup.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password)) return;

        // An existing user is left untouched: a changed SeedAdmin password or role in settings is
        // not applied to it.
        var existing = await users.FindByNameAsync(userName);
        if (existing is null)
        {
            // The email is derived from the name, for example "admin" gives "admin@local".
            var u = new AppUser { UserName = userName, Role = role, Email = $"{userName}@local" };
            // CreateAsync hashes the password and runs the configured Identity validators; a
            // rejection lands in res.Errors.
            var res = await users.CreateAsync(u, password);
            if (!res.Succeeded)
            {
                // All error descriptions are joined with "; ", and the thrown exception stops the
                // steps below.
                var msg = string.Join("; ", res.Errors.Select(e => e.Description));
                throw new InvalidOperationException($"Failed to seed admin user: {msg}");
            }
        }

        // Both steps run on every call, even when the user already existed, and resolve
        // AppDbContext from this same scope.
        await ScrubAuditLogsAsync(scope.ServiceProvider);
        await MigrateBackupsToUserFoldersAsync(scope.ServiceProvider, cfg);
    }

    /// <summary>
    /// One-time migration: moves backup files from the old flat storage layout
    /// (/{ConnectorSlug}--{shortId}--{timestamp}.sql) into the per-user folder
    /// structure (/{UserName}/{ConnectorSlug}--{shortId}/{timestamp}.sql).
    /// Updates FilePath in both BackupRun and RestoreRun rows.
    /// </summary>
    public static async Task MigrateBackupsToUserFoldersAsync(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration cfg)
    {
        // No scope of its own: the context comes from whatever provider the caller passes, here
        // the scope from SeedAsync.
        var db = services.GetRequiredService<AppDbContext>();
        // Tracks whether any tracked row was modified; the catch block also reads it to save
        // partial progress.
        var changed = false;
        try
        {
            // A missing Backups section falls back to a default-constructed BackupOptions.
            var opts = cfg.GetSection("Backups").Get<BackupOptions>() ?? new BackupOptions();
            // A relative root such as "./backups" is resolved against the process working
            // directory.
            var storageRoot = Path.GetFullPath(opts.StorageRoot);

            // With no storage folder there is nothing to move, and no database query is made.
            if (!Directory.Exists(storageRoot)) return;

            // With no ordering, which admin is picked when several exist depends on the database;
            // with none, files go under "admin" and rows get owner id "system".
            var defaultAdmin = await db.Users.Where(u => u.Role == "admin").FirstOrDefaultAsync();
            var defaultUserName = defaultAdmin?.UserName ?? "admin";
            var defaultUserId = defaultAdmin?.Id ?? "system";

            // Read-only lookups are loaded untracked, while the run lists below are tracked so
            // their FilePath and TriggeredById edits are saved.
            var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UserName);
            var connectors = await db.Connectors.AsNoTracking().ToDictionaryAsync(c => c.Id);
            var runs = await db.BackupRuns.ToListAsync();
            var restoreRuns = await db.RestoreRuns.ToListAsync();

            foreach (var run in runs)
            {
                var connector = connectors.TryGetValue(run.ConnectorId, out var c) ? c : null;
                // The owner is the run's TriggeredById, else the connector's CreatedById, else the
                // default admin id. For example, a run with a blank TriggeredById on a connector
                // created by user u1 goes to u1's folder.
                var userId = !string.IsNullOrWhiteSpace(run.TriggeredById)
                    ? run.TriggeredById
                    : !string.IsNullOrWhiteSpace(connector?.CreatedById)
                        ? connector!.CreatedById!
                        : defaultUserId;
                // Ids with no matching user, such as a deleted user or "system", use the default
                // admin's name.
                var userName = users.TryGetValue(userId, out var un) ? un : defaultUserName;

                // A deleted connector falls back to the label copied onto the run.
                var connectorLabel = connector?.Label ?? run.ConnectorLabel;
                var newDir = BackupPathHelper.GetConnectorDirectory(storageRoot, userName, connectorLabel, run.ConnectorId);
                // Created even for runs without a file; the cleanup below removes such folders if
                // they stay empty.
                Directory.CreateDirectory(newDir);

                if (!string.IsNullOrEmpty(run.FilePath) && File.Exists(run.FilePath))
                {
                    var oldDir = Path.GetDirectoryName(run.FilePath) ?? "";
                    // Separators are normalized and case is ignored so a file already in its
                    // target folder is skipped, which makes repeated startups no-ops.
                    if (!oldDir.Replace('\\', '/').Equals(newDir.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    {
                        var fileName = Path.GetFileName(run.FilePath);
                        var newPath = Path.Combine(newDir, fileName);

                        // A missing destination gets the file moved; an existing one leaves the
                        // source deleted if non-empty, or left in place if zero-length. The row is
                        // repointed to newPath in every case.
                        if (!File.Exists(newPath))
                            File.Move(run.FilePath, newPath, overwrite: false);
                        else if (new FileInfo(run.FilePath).Length > 0 && run.FilePath != newPath)
                        {
                            // Destination already exists — drop the old copy
                            try { File.Delete(run.FilePath); } catch { /* best effort */ }
                        }

                        run.FilePath = newPath;
                        // Recording the chosen owner makes later startups resolve the same folder.
                        run.TriggeredById = userId;
                        changed = true;
                    }
                }
                else if (string.IsNullOrEmpty(run.TriggeredById))
                {
                    // Runs with no file on disk still get an owner recorded.
                    run.TriggeredById = userId;
                    changed = true;
                }
            }

            // Runs after the backup loop so managed restores copy the already updated paths.
            foreach (var restoreRun in restoreRuns)
            {
                // Managed restores move no file; their path is copied from the source run in the
                // runs list.
                if (restoreRun.SourceBackupRunId.HasValue)
                {
                    // managed restore: FilePath should equal SourceBackupRun.FilePath — refresh from run
                    var src = runs.FirstOrDefault(r => r.Id == restoreRun.SourceBackupRunId.Value);
                    if (src is not null && !string.IsNullOrEmpty(src.FilePath) && restoreRun.FilePath != src.FilePath)
                    {
                        restoreRun.FilePath = src.FilePath;
                        changed = true;
                    }
                }
                else if (!string.IsNullOrEmpty(restoreRun.FilePath) && File.Exists(restoreRun.FilePath))
                {
                    // uploaded restore: move from restore-uploads/ to {user}/{connector_folder}/restores/
                    var connector = connectors.TryGetValue(restoreRun.ConnectorId, out var c) ? c : null;
                    // Unlike backup runs, there is no connector-creator fallback here; a blank
                    // TriggeredById goes straight to the default admin.
                    var userId = !string.IsNullOrWhiteSpace(restoreRun.TriggeredById) ? restoreRun.TriggeredById : defaultUserId;
                    var userName = users.TryGetValue(userId, out var un) ? un : defaultUserName;
                    var connectorLabel = connector?.Label ?? restoreRun.ConnectorLabel;
                    var connDir = BackupPathHelper.GetConnectorDirectory(storageRoot, userName, connectorLabel, restoreRun.ConnectorId);
                    // Uploaded restore files live in a "restores" subfolder of the connector
                    // folder.
                    var restoresDir = Path.Combine(connDir, "restores");
                    Directory.CreateDirectory(restoresDir);

                    var srcDir = Path.GetDirectoryName(restoreRun.FilePath) ?? "";
                    if (!srcDir.Replace('\\', '/').Equals(restoresDir.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    {
                        var fileName = Path.GetFileName(restoreRun.FilePath);
                        var newPath = Path.Combine(restoresDir, fileName);

                        // Same move-or-drop rule as for backup files, and the row is repointed
                        // below either way.
                        if (!File.Exists(newPath))
                            File.Move(restoreRun.FilePath, newPath, overwrite: false);
                        else if (new FileInfo(restoreRun.FilePath).Length > 0 && restoreRun.FilePath != newPath)
                        {
                            // Destination already exists — drop the old copy
                            try { File.Delete(restoreRun.FilePath); } catch { /* best effort */ }
                        }

                        restoreRun.FilePath = newPath;
                        changed = true;
                    }
                }
            }

            // Cleanup: remove empty leftover folders in the storage root
            try
            {
                // Only two levels are checked: a connector folder holding an empty "restores"
                // folder is kept. A user folder emptied by the inner loop is removed in the same
                // pass, since its check comes after that loop.
                foreach (var userDir in Directory.GetDirectories(storageRoot))
                {
                    foreach (var connDir in Directory.GetDirectories(userDir))
                    {
                        // Remove empty second-level folders
                        if (Directory.GetFiles(connDir).Length == 0 && Directory.GetDirectories(connDir).Length == 0)
                            try { Directory.Delete(connDir, false); } catch { }
                    }
                    // Remove empty user directories
                    if (Directory.GetFiles(userDir).Length == 0 && Directory.GetDirectories(userDir).Length == 0)
                        try { Directory.Delete(userDir, false); } catch { }
                }
            }
            catch { }

            // All row changes are saved in one call, after the file moves.
            if (changed)
            {
                await db.SaveChangesAsync();
            }
        }
        catch (Exception)
        {
            // Migration is best-effort — never block server startup. The paths of the files moved
            // before the failure are still saved.
            if (changed) try { await db.SaveChangesAsync(); } catch { }
        }
    }

    /// <summary>
    /// Passes every SshCommand audit entry through the SSH command sanitizer and saves the
    /// rewritten text; any exception is swallowed.
    /// </summary>
    private static async Task ScrubAuditLogsAsync(IServiceProvider services)
    {
        try
        {
            var db = services.GetRequiredService<AppDbContext>();
            // All matching rows are loaded into memory and tracked.
            var entries = await db.SecurityAuditLogs
                .Where(l => l.Category == "SshCommand")
                .ToListAsync();

            var changed = false;
            foreach (var entry in entries)
            {
                var cleaned = SecurityPolicyService.SanitizeSshCommand(entry.ActionText, isExplicitPasswordPrompt: false);
                // Entries the sanitizer returns unchanged stay unmodified, so the save happens
                // only when at least one text differs.
                if (cleaned != entry.ActionText)
                {
                    entry.ActionText = cleaned;
                    changed = true;
                }
            }

            if (changed)
                await db.SaveChangesAsync();
        }
        catch
        {
            // Best-effort — table may not exist yet on first run
        }
    }
}
