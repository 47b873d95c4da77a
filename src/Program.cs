/*
 * Starts a local web server for a database tool. It reads command-line switches, builds a
 * configuration limited to one SQLite file plus environment and command line, and registers
 * identity, cookie and bearer authentication, rate limiting and the application services. It then
 * migrates and seeds the database and maps the endpoints. Two switches end the run early:
 * --verify-pristine checks a file and returns 0 or 1 without building the host, and
 * --seed-template seeds a fresh file, asserts it holds no user data and returns before listening.
 * Otherwise the host either opens a token-gated desktop window or runs as a server that may launch
 * the default browser.
 */
using DbTools.Auth;
using DbTools.Backups;
using DbTools.Compare;
using DbTools.Connectors;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;

/// <summary>
/// Entry-point class. Main's integer result is the process exit code: 1 only when pristine
/// verification fails, 0 for every other normal exit.
/// </summary>
public class Program
{
    /// <summary>
    /// The order of steps matters: configuration sources are replaced before services read them,
    /// migrations run before any seeding, and license initialisation happens after seeding but
    /// before the host starts listening.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Bootstrap the data foldering
        PolyStudio.AppData.Initialize();

        // The data root becomes the content root, so the wwwroot fallback under src further down
        // is resolved against it.
        var rootPath = PolyStudio.AppData.Root;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = rootPath
        });

        // Takes the token right after the first "--db". If "--db" is absent or is the last
        // argument, cliDb is null. For example, "--db", "t.db", "--verbose" yields "t.db".
        var cliDb = args.SkipWhile(a => a != "--db").Skip(1).FirstOrDefault();
        // Flags must match a whole argument, ignoring case: "--Seed-Template" matches, but
        // "--seed-template=x" does not.
        bool seedTemplate = args.Contains("--seed-template", StringComparer.OrdinalIgnoreCase);
        bool verifyPristine = args.Contains("--verify-pristine", StringComparer.OrdinalIgnoreCase);

        // 🛡️ SAFETY GUARD: enforce explicit targeting and isolation for template generation/verification
        if (seedTemplate)
        {
            // Template generation never falls back to the default database path; a target must be
            // named.
            if (string.IsNullOrWhiteSpace(cliDb))
            {
                throw new InvalidOperationException(
                    "CRITICAL: --seed-template requires an explicit --db <path> argument.");
            }
            // GetFullPath resolves a relative path against the current working directory, so the
            // checks below compare absolute paths.
            var fullCliDb = System.IO.Path.GetFullPath(cliDb!);
            // An existing zero-length file is accepted as a target, but a file holding even one
            // byte aborts the run.
            if (System.IO.File.Exists(fullCliDb) && new System.IO.FileInfo(fullCliDb).Length > 0)
            {
                throw new InvalidOperationException(
                    "CRITICAL SECURITY VIOLATION: Target template database already exists and is non-empty: " + fullCliDb + ". Template must be generated from scratch.");
            }
            // The comparison ignores case, so a path that differs from the default database only
            // in letter case is also refused.
            if (string.Equals(fullCliDb, System.IO.Path.GetFullPath(PolyStudio.AppData.DbPath), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "CRITICAL SECURITY VIOLATION: Cannot generate seed template onto developer database: " + fullCliDb);
            }
        }

        if (verifyPristine)
        {
            // Without --db, the argument right after --verify-pristine is used as the path. If
            // neither exists, the coalesce throws before anything is opened.
            var verifyDb = cliDb ?? args.SkipWhile(a => a != "--verify-pristine").Skip(1).FirstOrDefault()
                ?? throw new InvalidOperationException("CRITICAL: --verify-pristine requires an explicit --db <path> argument (or the path as the next argument).");
            var fullVerifyDb = System.IO.Path.GetFullPath(verifyDb);
            var start = AppContext.BaseDirectory;
            // Yields null when no ancestor within twelve levels of the executable folder contains
            // src/PolyStudio; that null is passed to the verifier as is.
            var repoRoot = FindRepoRoot(start);

            bool ok = PolyStudio.Infrastructure.Data.PristineDbVerifier.Verify(fullVerifyDb, repoRoot);
            // Verification mode returns here, so no host, services or migrations are ever built
            // for it.
            return ok ? 0 : 1;
        }

        // An explicit --db becomes an absolute path; otherwise the default data-folder database is
        // used for both configuration and the context.
        var dbFile = !string.IsNullOrWhiteSpace(cliDb)
            ? System.IO.Path.GetFullPath(cliDb)
            : PolyStudio.AppData.DbPath;

        // Ensure the database directory exists BEFORE we even start talking to the database
        var dbDirectory = System.IO.Path.GetDirectoryName(dbFile);
        // Creation errors are swallowed, so a folder that cannot be created is not reported at
        // this point.
        if (!string.IsNullOrEmpty(dbDirectory) && !System.IO.Directory.Exists(dbDirectory))
        {
            try { System.IO.Directory.CreateDirectory(dbDirectory); } catch { }
        }

        // 🎯 EXTREME ISOLATION: Explicitly override connection strings and clear all configuration providers.
        // This strips user-secrets, appsettings.Development.json, and any other personal local files.
        var appDbPath = $"Data Source={dbFile}";

        // Removes every source CreateBuilder added, including appsettings files and user secrets,
        // so only the three providers below remain.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddSqlite(appDbPath);
        builder.Configuration.AddEnvironmentVariables();
        // Later providers win, so a command-line value overrides an environment variable, which
        // overrides a value stored in the database.
        builder.Configuration.AddCommandLine(args);

        // Silence the standard console logger so the user doesn't see internal structural logs like:
        // 'info: PolyStudio.AppData[0] PolyStudio data folder: /Users/...'
        // This is requested so that local paths are not revealed when running the server normally.
        builder.Logging.ClearProviders();
        // Because logging providers were cleared, this flag only gates the Console.WriteLine
        // messages further down. POLY_VERBOSE accepts exactly "1", or "true" in any case.
        bool verbose = args.Contains("--verbose", StringComparer.OrdinalIgnoreCase) ||
                       string.Equals(Environment.GetEnvironmentVariable("POLY_VERBOSE"), "1", StringComparison.Ordinal) ||
                       string.Equals(Environment.GetEnvironmentVariable("POLY_VERBOSE"), "true", StringComparison.OrdinalIgnoreCase);

        // Server port. Override from anywhere by passing --port <n>, --urls <url>, or
        // ASPNETCORE_URLS=http://localhost:port. The "Port" config key is also honoured.
        var cliPort = args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault();
        // Precedence is --urls, then a numeric --port, then ASPNETCORE_URLS, then configured Port
        // or Server:Port, with 8889 as the default. A non-numeric --port falls through to the next
        // source.
        var cliUrls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(cliUrls))
        {
            builder.WebHost.UseUrls(cliUrls);
        }
        else if (!string.IsNullOrWhiteSpace(cliPort) && int.TryParse(cliPort, out var cliPortInt))
        {
            builder.WebHost.UseUrls($"http://localhost:{cliPortInt}");
        }
        else if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
        {
            builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")!);
        }
        else
        {
            // Because the fallback "8889" is never null, the "Urls" branch below is reached only
            // when Port or Server:Port holds text that is not an integer.
            var portCfg = builder.Configuration["Port"] ?? builder.Configuration["Server:Port"] ?? "8889";
            if (!string.IsNullOrWhiteSpace(portCfg) && int.TryParse(portCfg, out var portInt))
                builder.WebHost.UseUrls($"http://localhost:{portInt}");
            else if (!string.IsNullOrWhiteSpace(builder.Configuration["Urls"]))
                builder.WebHost.UseUrls(builder.Configuration["Urls"]!);
        }

        // These sections are bound from the provider chain above, so values stored in the database
        // feed the options as well.
        builder.Services.Configure<JwtOptions>(builder.Configuration.GetSection("Jwt"));
        builder.Services.Configure<DbTools.Explorer.ExplorerOptions>(builder.Configuration.GetSection("Explorer"));
        builder.Services.Configure<DbTools.Backups.BackupOptions>(builder.Configuration.GetSection("Backups"));
        builder.Services.Configure<DbTools.AI.OllamaOptions>(builder.Configuration.GetSection("Ollama"));

        // Both the context and its options are scoped, so each request or created scope gets its
        // own connection to the same file.
        builder.Services.AddDbContext<AppDbContext>(opt =>
        {
            // Ignoring PendingModelChangesWarning keeps MigrateAsync from failing when the model
            // differs from the latest migration snapshot.
            opt.UseSqlite(appDbPath).ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Registers identity stores and the sign-in manager without the default identity cookie
        // setup; the cookie scheme is configured separately below.
        builder.Services
            .AddIdentityCore<AppUser>(o =>
            {
                o.Password.RequireNonAlphanumeric = false;
                o.Password.RequireUppercase = false;
                o.Password.RequireLowercase = false;
                o.Password.RequireDigit = false;
                // With all character-class rules off, any password of four or more characters is
                // accepted.
                o.Password.RequiredLength = 4;
            })
            .AddEntityFrameworkStores<AppDbContext>()
            .AddSignInManager()
            .AddDefaultTokenProviders();

        // Persist Data Protection keys outside the repository root so they don't dirty the
        // versioned tree. Per-user local data folder = %LOCALAPPDATA%\PolyStudio on Windows;
        // ~/.local/share/PolyStudio elsewhere.
        var keysDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PolyStudio", "DataProtection-Keys");
        // Failure to create the folder is swallowed here; key persistence will then fail later,
        // when keys are first written.
        try { System.IO.Directory.CreateDirectory(keysDir); } catch { }
        // A fixed application name and a per-user key folder let cookies issued before a restart
        // still decrypt after it.
        builder.Services.AddDataProtection()
            .SetApplicationName("PolyStudio")
            .PersistKeysToFileSystem(new System.IO.DirectoryInfo(keysDir));

        // "Cookies" is the default scheme. The bearer handler registers under its default name
        // "Bearer", which ApiPolicy refers to.
        builder.Services.AddAuthentication("Cookies")
            .AddCookie("Cookies", o =>
            {
                o.Cookie.Name = "polystudio_session";
                o.LoginPath = "/Login";
                o.Cookie.HttpOnly = true;
                o.Cookie.SameSite = SameSiteMode.Lax;
                o.Cookie.IsEssential = true;
                o.ExpireTimeSpan = TimeSpan.FromDays(30);
                // With sliding expiration, a cookie used after more than half of its 30 days is
                // reissued with a fresh 30-day window.
                o.SlidingExpiration = true;
            })
            .AddJwtBearer(o =>
            {
                // The key is read when the bearer options are first built. If Jwt:Key is missing,
                // GetBytes receives null and throws at that point rather than at startup.
                var key = System.Text.Encoding.UTF8.GetBytes(builder.Configuration["Jwt:Key"]!);
                // Tighten bearer auth: validate issuer/audience, expiry, and signing
                // key; tokens that fail any of these checks are rejected at the
                // auth middleware.
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = builder.Configuration["Jwt:Issuer"],
                    ValidAudience = builder.Configuration["Jwt:Audience"],
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                };
                // Setting ctx.Token makes the handler use the query value instead of reading the
                // Authorization header, so a query token takes precedence.
                o.Events = new JwtBearerEvents
                {
                    OnMessageReceived = ctx =>
                    {
                        // "access_token" is checked before "token"; the first non-null value wins.
                        var fromQuery = ctx.Request.Query["access_token"].FirstOrDefault()
                                       ?? ctx.Request.Query["token"].FirstOrDefault();
                        if (!string.IsNullOrEmpty(fromQuery)) ctx.Token = fromQuery;
                        return Task.CompletedTask;
                    }
                };
            });

        builder.Services.AddAuthorization(options =>
        {
            // Both schemes are tried, so a request passes this policy with either a valid bearer
            // token or a valid session cookie.
            options.AddPolicy("ApiPolicy", p =>
            {
                p.AuthenticationSchemes.Add("Bearer");
                p.AuthenticationSchemes.Add("Cookies");
                p.RequireAuthenticatedUser();
            });
        });

        // Registered as a singleton, so one instance issues tokens for the whole process.
        builder.Services.AddSingleton<JwtTokenService>();
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<LicenseService>();
        // SHELL MODEL: SSH tunnel manager. Singleton so the forwarder socket lifetime
        // outlives the request that created it. Disposed on app shutdown via the host.
        builder.Services.AddSingleton<SshTunnelService>();
        builder.Services.AddScoped<SecurityPolicyService>();
        builder.Services.AddScoped<DbTools.Explorer.ExplorerService>();
        builder.Services.AddScoped<DbTools.QueryLab.QueryLabService>();
        builder.Services.AddScoped<DbTools.QueryLab.QueryLabSeedService>();
        builder.Services.AddScoped<DbTools.Dashboard.DashboardService>();
        builder.Services.AddScoped<DbTools.Hub.HubService>();
        builder.Services.AddSingleton<DbTools.AI.OllamaClient>();
        builder.Services.AddScoped<DbTools.AI.AiService>();
        builder.Services.AddScoped<DbTools.AI.ChatService>();
        builder.Services.AddScoped<DbTools.AI.WebSearchService>();
        builder.Services.AddScoped<DbTools.AI.IcsCalendarAiService>();
        builder.Services.AddHttpClient("ollama");
        // Named client with a fixed base address and a 10-second timeout; a request that exceeds
        // the timeout is cancelled.
        builder.Services.AddHttpClient("updatecheck", client =>
        {
            client.BaseAddress = new Uri("https://downloads.example/downloads/config.json");
            client.Timeout = TimeSpan.FromSeconds(10);
        });
        builder.Services.AddScoped<DbTools.Updates.UpdateCheckService>();
        builder.Services.AddSingleton<DbTools.Backups.BackupService>();
        // The hosted-service registration resolves the same singleton, so endpoints that inject
        // BackupService talk to the running background instance rather than a second copy.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DbTools.Backups.BackupService>());
        builder.Services.AddSingleton<DbTools.Backups.BackupScheduler>();
        // The scheduler uses the same single-instance pattern as the backup service.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DbTools.Backups.BackupScheduler>());
        builder.Services.AddSingleton<DbTools.Backups.RestoreService>();
        // The restore service also shares one instance between dependency injection and the
        // hosted-service runner.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DbTools.Backups.RestoreService>());
        // Registered as a singleton only, so nothing starts it as a background service.
        builder.Services.AddSingleton<DbTools.Backups.SyncService>();

        // Reddit dashboard widget settings. Bind the "Reddit" section and expose
        // the bound options instance directly via DI.
        builder.Services.Configure<DbTools.Dashboard.RedditFeedOptions>(builder.Configuration.GetSection("Reddit"));
        // IOptions caches its value, so this instance reflects configuration as it stood when
        // first resolved.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<DbTools.Dashboard.RedditFeedOptions>>().Value);

        // Pre-warms the Reddit feed at startup.
        builder.Services.AddHostedService<DbTools.Dashboard.RedditFeedWarmupService>();
        // Applies only to minimal-API JSON reading and writing, where enums travel as their names
        // instead of numbers.
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // Allow enum values to be read and written as strings.
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        // Allow CORS for the standard PolyStudio port AND common dev ports
        // (5000/5001 for VS launchSettings, 5173 for Vite-style serves) so a
        // developer running the SPA on a different port can still talk to the
        // backend without flagging-level config changes.
        builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
            p.WithOrigins("http://localhost:8889",
                          "http://localhost:5000", "https://localhost:5001",
                          "http://localhost:5173")
             .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

        // ── Abuse-protection rate-limiting ─────────────────────────
        // Fixed-window "api" policy: keyed per-user when authenticated
        // (600/min), per remote IP otherwise (60/min).
        builder.Services.AddRateLimiter(o =>
        {
            // Rejected requests get 429 rather than the middleware's default 503.
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // The policy only affects endpoints that opt in by the name "api"; other endpoints are
            // not limited.
            o.AddPolicy("api", httpContext =>
            {
                // Anonymous callers are partitioned by remote IP. Callers without a known address
                // all share the single "anon" bucket.
                if (httpContext.User.Identity?.IsAuthenticated != true)
                {
                    // QueueLimit 0 rejects the 61st request in a minute immediately instead of
                    // waiting for the next window.
                    return RateLimitPartition.GetFixedWindowLimiter(
                        httpContext.Connection.RemoteIpAddress?.ToString() ?? "anon",
                        _ => new FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1), QueueLimit = 0, AutoReplenishment = true });
                }
                // An authenticated identity without a name falls into one shared "user" bucket of
                // 600 requests per minute.
                return RateLimitPartition.GetFixedWindowLimiter(
                    httpContext.User.Identity.Name ?? "user",
                    _ => new FixedWindowRateLimiterOptions { PermitLimit = 600, Window = TimeSpan.FromMinutes(1), QueueLimit = 0, AutoReplenishment = true });
            });
        });

        // Resolve physical wwwroot folder from absolute ContentRootPath
        try { 
            // For example, with data root R this is R/src/PolyStudio/wwwroot.
            var physicalWwwroot = System.IO.Path.Combine(rootPath, "src", "PolyStudio", "wwwroot"); 
            // The on-disk folder is used only when the default web root does not exist.
            if (!System.IO.Directory.Exists(builder.Environment.WebRootPath) && System.IO.Directory.Exists(physicalWwwroot)) 
            { 
                builder.Environment.WebRootPath = physicalWwwroot; 
                builder.Environment.WebRootFileProvider = new PhysicalFileProvider(physicalWwwroot); 
            } 

            // Use the embedded file provider as a fallback, composed behind the physical
            // provider so files on disk take precedence.
            var embeddedFp = new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot");
            // With no physical web root, only embedded files are served; otherwise the physical
            // provider is listed first, so disk files shadow embedded ones. Any exception in this
            // block is swallowed, leaving the provider as it was at that moment.
            if (builder.Environment.WebRootFileProvider == null || !System.IO.Directory.Exists(builder.Environment.WebRootPath)) 
            { 
                builder.Environment.WebRootFileProvider = embeddedFp; 
            }
            else 
            { 
                builder.Environment.WebRootFileProvider = new CompositeFileProvider(builder.Environment.WebRootFileProvider, embeddedFp); 
            }
        } 
        catch { }

        var app = builder.Build();

        // Outside Development, unhandled exceptions are re-executed against /Index, and HSTS
        // headers are added.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Index");
            app.UseHsts();
        }

        // Desktop-only gate.
        PolyStudio.DesktopGate.Use(app);

        // SECURITY: Suppress client-side caching of static HTML/JS files to prevent copying or viewing stale/unauthenticated shell pages
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = app.Environment.WebRootFileProvider,
            OnPrepareResponse = ctx =>
            {
                // These headers are set on every static file response, so browsers refetch each
                // file on every load.
                ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                ctx.Context.Response.Headers.Pragma = "no-cache";
                ctx.Context.Response.Headers.Expires = "0";
            }
        });

        // Authentication runs before the rate limiter so the "api" partitioning can see the
        // signed-in user; CORS sits between routing and authentication.
        app.UseRouting();
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseRateLimiter();

        // Translate license quota violations into a structured 402 so the UI can
        // show an upgrade CTA.
        app.Use(async (ctx, next) =>
        {
            // Only LicenseQuotaException is caught here. The status and body can be written only
            // if the endpoint has not already started its response.
            try { await next(); }
            catch (LicenseQuotaException lq)
            {
                ctx.Response.StatusCode = StatusCodes.Status402PaymentRequired;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = lq.Message,
                    upgradeRequired = true,
                    feature = lq.Feature,
                    pricingUrl = "https://downloads.example/#pricing"
                });
            }
        });

        // WebSocket requests pass through the CORS, authentication and rate-limiting middleware
        // registered above before they reach their endpoints.
        app.UseWebSockets();

        // Apply EF migrations on startup so the local DB schema is always in
        // sync with the model — no separate `dotnet ef database update` step
        // required after a `git pull` that introduced a migration. Seed runs
        // after so SeedAppSettingsAsync + others see a populated schema.
        using (var scope = app.Services.CreateScope())
        {
            var migrateDb = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Migrations apply to whichever file dbFile names, including a fresh template target,
            // before any seeding reads tables.
            await migrateDb.Database.MigrateAsync();
            // Write-ahead logging lets a write commit while other requests read, so a background
            // job's status save is not refused with "database is locked" while a page polls it.
            await migrateDb.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
            // App settings are seeded before widgets are registered and before the endpoints below
            // are mapped.
            await DbSeeder.SeedAppSettingsAsync(scope.ServiceProvider, app.Configuration);
            DbTools.Dashboard.WidgetRegistry.RegisterBuiltins(scope.ServiceProvider);
            // Hand the options instance to the static Reddit widget so it reads
            // the "Reddit" section without a hard DI dependency.
            DbTools.Dashboard.Builtins.RedditWidget.Options =
                scope.ServiceProvider.GetRequiredService<DbTools.Dashboard.RedditFeedOptions>();
        }

        // Endpoints are mapped only after the schema exists, but before the general seeding below.
        AuthEndpoints.Map(app);
        UsersAdminEndpoints.Map(app);
        LicenseAdminEndpoints.Map(app);
        SshTunnelsEndpoint.Map(app);
        SshConsoleEndpoints.Map(app);
        SshFileExplorerEndpoints.Map(app);
        SettingsEndpoints.Map(app);
        ConnectorsEndpoint.Map(app);
        CompareEndpoint.Map(app);
        DbTools.Explorer.ExplorerEndpoint.Map(app);
        BackupEndpoint.Map(app);
        RestoreEndpoint.Map(app);
        SyncEndpoint.Map(app);
        DbTools.QueryLab.QueryLabEndpoint.Map(app);
        DbTools.Dashboard.DashboardEndpoint.Map(app);
        DbTools.Hub.HubEndpoints.Map(app);
        DbTools.AI.AiEndpoints.Map(app);
        DbTools.AI.ChatEndpoints.Map(app);
        DbTools.Updates.UpdateEndpoints.Map(app);
        // Static pages are on by default; only an explicit false for StaticPages:Enabled skips
        // them.
        if (builder.Configuration.GetValue<bool>("StaticPages:Enabled", true))
            DbTools.Pages.StaticPageEndpoints.Map(app);

        // General seeding runs in both normal and template mode, so the template check below sees
        // its results.
        await DbSeeder.SeedAsync(app.Services, app.Configuration);

        if (args.Contains("--seed-template", StringComparer.OrdinalIgnoreCase))
        {
            using (var scope = app.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // The sixteen counts below and the Port row together define what a pristine
                // template may contain.
                int connectors = await db.Connectors.CountAsync();
                int tunnels = await db.SshTunnels.CountAsync();
                int queries = await db.QueryHistory.CountAsync();
                int backups = await db.BackupRuns.CountAsync();
                int restores = await db.RestoreRuns.CountAsync();
                int syncs = await db.SyncSchedules.CountAsync();
                int pages = await db.QueryLabPages.CountAsync();
                int cards = await db.QueryLabCards.CountAsync();
                int audits = await db.SecurityAuditLogs.CountAsync();
                int boards = await db.DashboardBoards.CountAsync();
                int widgets = await db.DashboardWidgets.CountAsync();
                int overrides = await db.WidgetOverrides.CountAsync();
                int chats = await db.ChatMessages.CountAsync();
                int schemas = await db.ConnectorSchemas.CountAsync();
                int assets = await db.UserAssets.CountAsync();
                int users = await db.Users.CountAsync();
                var portSetting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == "Port");

                // The database passes only if every count is zero except users, which may be at
                // most one, and the Port setting exists with exactly "8889". For example, one
                // seeded user with Port=8889 passes, but a second user fails.
                if (connectors > 0 || tunnels > 0 || queries > 0 || backups > 0 || restores > 0 || syncs > 0 ||
                    pages > 0 || cards > 0 || audits > 0 || boards > 0 || widgets > 0 || overrides > 0 || chats > 0 || schemas > 0 || assets > 0 || users > 1 ||
                    portSetting == null || portSetting.Value != "8889")
                {
                    // The message reports only four of the counts; the others must be checked
                    // directly when diagnosing a failure.
                    throw new InvalidOperationException($"SECURITY/PRIVACY ASSERTION FAILED: Pristine database at '{dbFile}' contains unexpected user data! " +
                                                        $"Connectors={connectors}, Queries={queries}, Backups={backups}, Users={users}");
                }
            }
            if (verbose)
            {
                Console.WriteLine("[Template] Clean template database verified (zero user data, Port=8889) at: " + dbFile);
            }
            // Returns before StartAsync or RunAsync, so in template mode the server never listens.
            return 0; // Exit cleanly without booting host
        }

        // Runs for both the desktop and the server path, before either starts the host.
        using (var scope = app.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<LicenseService>().EnsureInitialized();

        // Windows and macOS always count as headed; other systems count as headed only when
        // DISPLAY or WAYLAND_DISPLAY is set.
        bool headed = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || (
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ||
            !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")));
        // Any of --browser, --no-window or --server disables the window. Of these, only --browser
        // still leads to the browser launch in the else branch.
        bool autoBrowser = headed &&
            !args.Contains("--browser", StringComparer.OrdinalIgnoreCase) &&
            !args.Contains("--no-window", StringComparer.OrdinalIgnoreCase) &&
            !args.Contains("--server",   StringComparer.OrdinalIgnoreCase);

        if (autoBrowser)
        {
            // This instance serves the desktop client, so enable the desktop gate
            // before the host starts.
            PolyStudio.DesktopGate.Enabled = true;
            // The host must be listening before the window loads the gated URL.
            await app.StartAsync();

            // After StartAsync, app.Urls holds the bound addresses, so the later fallbacks apply
            // only if none are reported.
            var rawBase = app.Urls.FirstOrDefault() ?? (int.TryParse(app.Configuration["Port"] ?? app.Configuration["Server:Port"], out var dPort) ? $"http://localhost:{dPort}" : null) ?? app.Configuration["Urls"] ?? app.Configuration["ASPNETCORE_URLS"] ?? "http://localhost:8889";
            var baseUrl = rawBase.Replace("*", "localhost").Replace("+", "localhost").Replace("0.0.0.0", "localhost").Replace("[::]", "localhost");

            var uriBuilder = new System.UriBuilder(baseUrl);
            var host = uriBuilder.Host;
            if (host == "*" || host == "+" || host == "0.0.0.0" || host == "[::]")
            {
                host = "localhost";
            }
            uriBuilder.Host = host;
            var cleanUrl = uriBuilder.Uri.ToString();
            // The gate token is appended as a query parameter, using '&' when the URL already has
            // a query and '?' otherwise.
            var gatedUrl = $"{cleanUrl}{(cleanUrl.Contains('?') ? '&' : '?')}session={PolyStudio.DesktopGate.Token}";
            if (verbose) Console.WriteLine($"[Desktop] Opening PolyStudio Desktop Window on {cleanUrl}...");

            var lifetime = app.Services.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>();
            // On Windows the native window runs on a dedicated STA thread; the
            // call blocks until the window is closed.
            if (OperatingSystem.IsWindows())
            {
                // Join blocks Main until the window thread exits; because the thread is a
                // foreground thread, it also keeps the process alive.
                var staThread = new Thread(() =>
                    PolyStudio.DesktopHost.Launch(gatedUrl, lifetime, PolyStudio.DesktopGate.UserAgent));
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.IsBackground = false;
                staThread.Start();
                staThread.Join();
            }
            else
            {
                PolyStudio.DesktopHost.Launch(gatedUrl, lifetime, PolyStudio.DesktopGate.UserAgent);
            }

            // Returns once the host has been stopped through its application lifetime.
            await app.WaitForShutdownAsync();
        }
        else
        {
            // The callback runs only after the server has bound its addresses, so app.Urls is
            // populated by then.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var rawBase = app.Urls.FirstOrDefault() ?? (int.TryParse(app.Configuration["Port"] ?? app.Configuration["Server:Port"], out var dPort) ? $"http://localhost:{dPort}" : null) ?? app.Configuration["Urls"] ?? app.Configuration["ASPNETCORE_URLS"] ?? "http://localhost:8889";
                var baseUrl = rawBase.Replace("*", "localhost").Replace("+", "localhost").Replace("0.0.0.0", "localhost").Replace("[::]", "localhost");
                if (!args.Contains("--no-window",  StringComparer.OrdinalIgnoreCase) &&
                    !args.Contains("--server",     StringComparer.OrdinalIgnoreCase))
                {
                    // Shell execution opens the URL with the system's default handler; any
                    // failure, such as on a headless machine, is ignored.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(baseUrl) { UseShellExecute = true }); } catch { }
                }
            });
            // Blocks until the host shuts down, and Main then returns 0.
            await app.RunAsync();
        }
        return 0;
    }

    /// <summary>
    /// Accepts a directory or a file path and checks up to twelve levels, starting with the
    /// directory itself. For example, from /r/out it checks /r/out and then /r, returning /r if
    /// /r/src/PolyStudio exists. Any exception, or no match, yields null.
    /// </summary>
    internal static string? FindRepoRoot(string start)
    {
        try
        {
            var dir = System.IO.Directory.Exists(start)
                ? start
                : System.IO.Path.GetDirectoryName(start);
            for (int i = 0; i < 12 && dir != null; i++, dir = System.IO.Path.GetDirectoryName(dir))
            {
                if (System.IO.Directory.Exists(System.IO.Path.Combine(dir, "src", "PolyStudio"))) return dir;
            }
        }
        catch { }
        return null;
    }
}
