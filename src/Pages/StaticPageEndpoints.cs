using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.FileProviders;

namespace DbTools.Pages;

/// <summary>
/// Serves the application pages that are authored as standalone .html
/// files inside the project's AppPages folder, with content-type-correct,
/// non-cached HTML responses.
///
/// We try these roots in order:
///   1. &lt;baseDir&gt;/AppPages
///   2. &lt;CWD&gt;/src/PolyStudio/AppPages  — running with dotnet run from repo root.
///   3. &lt;CWD&gt;/AppPages            — running with dotnet run from PolyStudio/.
/// The first directory that exists wins and is combined with the copy
/// embedded in the assembly. If neither is available, each request returns
/// HTTP 404.
/// </summary>
public static class StaticPageEndpoints
{
    // Maps the incoming absolute path (without query) to the file name
    // relative to the AppPages folder.
    private static readonly Dictionary<string, string> Routes = new(StringComparer.OrdinalIgnoreCase)
    {
        { "/",         "pages/index.html" },
        { "/Index",    "pages/index.html" },
        { "/Login",    "pages/login.html" },
        { "/Dashboard","pages/dashboard.html" },
        { "/AiAssistant", "pages/aiassistant.html" },
        { "/Backups",  "pages/backups.html" },
        { "/Compare",  "pages/compare.html" },
        { "/Connectors","pages/connectors.html" },
        { "/Explorer", "pages/explorer.html" },
        { "/Hub",      "pages/hub.html" },
        { "/QueryLab", "pages/querylab.html" },
        { "/QueryLabPage", "pages/querylabpage.html" },
        { "/Settings", "pages/settings.html" },
        { "/SshConsole","pages/sshconsole.html" },
        { "/SshFileExplorer","pages/sshfileexplorer.html" },
        { "/SshTunnels","pages/sshtunnels.html" },
        { "/Users",    "pages/users.html" },
        { "/WidgetBuilder","pages/widgetbuilder.html" },
    };

    private static readonly (string path, string file)[] ParameterizedRoutes = new[]
    {
        ("/QueryLabPage/{id:guid}", "pages/querylabpage.html"),
    };

    private static string? _appVersion;
    private const string ShellFile = "host.html";
    private const string VersionToken = "{{APP_VERSION}}";

    private static string AppVersion => _appVersion ??= Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Map static page GET routes AND, for non-embedded requests, the new SPA shell.</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        foreach (var route in Routes.Keys)
        {
            // Route patterns are registered without the leading slash, except the root, which must
            // stay "/".
            var safeRoute = route.Equals("/", StringComparison.OrdinalIgnoreCase) ? "/" : route.TrimStart('/');
            var file = Routes[route];
            // Only /Login is reachable signed out; every other page requires an authenticated
            // user.
            var anonymous = route.Equals("/Login", StringComparison.OrdinalIgnoreCase);

            // Static page GET
            var map = app.MapGet(safeRoute, async (HttpContext http) =>
            {
                var fi = Provider.GetFileInfo(file);
                if (!fi.Exists) return Results.NotFound();
                http.Response.ContentType = "text/html; charset=utf-8";
                http.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                http.Response.Headers.Pragma = "no-cache";
                http.Response.Headers.Expires = "0";
                await http.Response.SendFileAsync(fi);
                return Results.Empty;
            });
            map.AllowAnonymous();

            // Add endpoint filter to serve the SPA shell for non-embedded requests
            map.AddEndpointFilter(async (ctx, next) =>
            {
                // Every route is mapped AllowAnonymous, so this filter is the only sign-in check;
                // a signed-out request to any page except /Login is sent to /Login before the
                // handler runs.
                if (!anonymous && !(ctx.HttpContext.User?.Identity?.IsAuthenticated ?? false))
                    return Results.Redirect("/Login");

                // Anonymous: if already signed in (and not a /Login?logout request), bounce back into the shell
                if (anonymous && route.Equals("/Login", StringComparison.OrdinalIgnoreCase))
                {
                    // Either ?logout or ?switch keeps a signed-in user on the login page instead
                    // of bouncing them to /Index.
                    var isLogout = ctx.HttpContext.Request.Query.ContainsKey("logout") || ctx.HttpContext.Request.Query.ContainsKey("switch");
                    if (!isLogout && ctx.HttpContext.User?.Identity?.IsAuthenticated == true)
                        return Results.Redirect("/Index");
                }

                // Skip shell for embedded/iframe requests.
                if (!anonymous && !IsEmbedded(ctx.HttpContext.Request))
                {
                    var shell = Provider.GetFileInfo(ShellFile);
                    // Without a shell file the filter falls through to next and the bare page is
                    // served, so a missing host.html degrades rather than failing.
                    if (shell.Exists)
                    {
                        await SendShellAsync(ctx.HttpContext, shell);
                        // The response body is already written by SendShellAsync, so Results.Empty
                        // keeps the framework from writing more.
                        return Results.Empty;
                    }
                }

                return await next(ctx);
            });
        }

        // Shell for the parameterized route too
        foreach (var (path, file) in ParameterizedRoutes)
        {
            var map = app.MapGet(path, async (HttpContext http) =>
            {
                var fi = Provider.GetFileInfo(file);
                if (!fi.Exists) return Results.NotFound();
                http.Response.ContentType = "text/html; charset=utf-8";
                http.Response.Headers.CacheControl = "no-cache";
                await http.Response.SendFileAsync(fi);
                return Results.Empty;
            });

            map.AddEndpointFilter(async (ctx, next) =>
            {
                // There is no anonymous case here, so this route always requires sign-in.
                if (!(ctx.HttpContext.User?.Identity?.IsAuthenticated ?? false))
                    return Results.Redirect("/Login");

                if (!IsEmbedded(ctx.HttpContext.Request))
                {
                    var shell = Provider.GetFileInfo(ShellFile);
                    if (shell.Exists)
                    {
                        await SendShellAsync(ctx.HttpContext, shell);
                        return Results.Empty;
                    }
                }

                return await next(ctx);
            });
        }
    }

    private static async Task SendShellAsync(HttpContext http, IFileInfo shell)
    {
        string html;
        using (var reader = new StreamReader(shell.CreateReadStream()))
            html = await reader.ReadToEndAsync();
        // Every occurrence of {{APP_VERSION}} in the shell is replaced; a shell without the token
        // is sent unchanged.
        html = html.Replace(VersionToken, AppVersion);
        http.Response.ContentType = "text/html; charset=utf-8";
        http.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
        http.Response.Headers.Pragma = "no-cache";
        http.Response.Headers.Expires = "0";
        await http.Response.WriteAsync(html);
    }

    /// <summary>
    /// True when the request should NOT be shell-wrapped:
    ///   • Requests with ?embedded, ?bare=1
    ///   • Sec-Fetch-Dest: iframe (a legitimate iframe load)
    ///   • X-Embedded: 1
    /// </summary>
    private static bool IsEmbedded(HttpRequest req)
    {
        // Only the key matters here, so ?embedded with any value or none is enough.
        if (req.Query.ContainsKey("embedded")) return true;
        if (string.Equals(req.Query["bare"], "1", StringComparison.OrdinalIgnoreCase)) return true;
        // Browsers set Sec-Fetch-Dest to iframe for frame loads, so an iframe gets the bare page
        // even without a query flag.
        if (string.Equals(req.Headers["Sec-Fetch-Dest"], "iframe",
                          StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(req.Headers["X-Embedded"], "1",
                          StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static IFileProvider? _provider;

    /// <summary>
    /// Built lazily on first request and then reused; the lazy init is not locked, so concurrent
    /// first requests may each build a provider.
    /// </summary>
    private static IFileProvider Provider => _provider ?? (_provider = CreateProvider());

    private static IFileProvider CreateProvider()
    {
        // AppPages is also embedded into the assembly so a published exe can
        // start even when loose project files were not copied intact.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "AppPages"),
            Path.Combine(Directory.GetCurrentDirectory(), "src", "PolyStudio", "AppPages"),
            Path.Combine(Directory.GetCurrentDirectory(), "AppPages"),
            Path.GetFullPath("AppPages"),
        };

        // Only the first existing directory is used, so a repo-root AppPages hides later
        // candidates.
        PhysicalFileProvider? physical = null;
        foreach (var dir in candidates)
        {
            if (Directory.Exists(dir))
            {
                physical = new PhysicalFileProvider(dir);
                break;
            }
        }

        IFileProvider? embedded = null;
        try
        {
            // Throws when the assembly carries no embedded-file manifest; that case is treated as
            // having no embedded pages.
            embedded = new ManifestEmbeddedFileProvider(Assembly.GetExecutingAssembly(), "AppPages");
        }
        catch
        {
            embedded = null;
        }

        // Physical files are listed first so they take precedence over the embedded copy of the
        // same path.
        if (physical != null && embedded != null) return new CompositeFileProvider(physical, embedded);
        if (physical != null) return physical;
        if (embedded != null) return embedded;

        // Never throw during configuration.
        return new NullFileProvider();
    }
}
