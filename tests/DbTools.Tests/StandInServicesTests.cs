/*
 * Exercises the update check, the web search settings and search, and the Ollama connection test
 * against a StandIns process from StandInsFixture, and against a loopback port where nothing
 * listens. Three tests call the running app's HTTP API after logging in through AppFixture. One
 * test builds WebSearchService directly from in-memory configuration. Another checks how
 * UpdateCheckService.IsNewer compares version strings.
 */
using System.Net.Http.Json;
using DbTools.AI;
using DbTools.Updates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DbTools.Tests;

/// <summary>Update check, web search and the Ollama test against the stand-ins.</summary>
public class StandInServicesTests(AppFixture fx, StandInsFixture stub) : IClassFixture<AppFixture>, IClassFixture<StandInsFixture>
{
    /// <summary>
    /// AppInstance.FreePort is called on each access, and nothing in this class is started on that
    /// port, so this URL acts as an unreachable server in the failure cases.
    /// </summary>
    private static string ClosedUrl => $"http://127.0.0.1:{AppInstance.FreePort()}";

    [Fact]
    public async Task ManifestUrlWrittenWithPostConfig_IsReadBack_AndDrivesTheUpdateCheck()
    {
        using var c = await fx.App.LoginAsync();
        // A second StandIns process that publishes the app's own version, so its manifest offers
        // no newer release; it is disposed when the test ends.
        await using var same = await StandIns.StartAsync(UpdateCheckService.CurrentAppVersion());
        // Each call writes the manifest URL through the config endpoint and checks that exactly
        // one key was reported updated. It then reads the config back to confirm the same URL, and
        // only then runs the update check, so the result reflects that URL.
        async Task<System.Text.Json.JsonElement> CheckWith(string manifestUrl)
        {
            var set = await c.PostAsJsonAsync("/api/settings/config", new Dictionary<string, string> { ["Updates:ManifestUrl"] = manifestUrl });
            Assert.Equal(1, (await AppInstance.JsonAsync(set)).GetProperty("updated").GetInt32());
            var cfg = await AppInstance.JsonAsync(await c.GetAsync("/api/settings/config"));
            Assert.Equal(manifestUrl, cfg.GetProperty("Updates:ManifestUrl").GetString());
            return await AppInstance.JsonAsync(await c.GetAsync("/api/update/check"));
        }

        // The shared fixture starts StandIns with the default manifest version 99.0.0, so the
        // check reports an update to exactly that version.
        var newer = await CheckWith(stub.Stubs.BaseUrl + "/downloads/config.json");
        Assert.True(newer.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("99.0.0", newer.GetProperty("latestVersion").GetString());
        Assert.False((await CheckWith(same.BaseUrl + "/downloads/config.json")).GetProperty("updateAvailable").GetBoolean());
        // With nothing listening, the check still answers: no update, and latestVersion equals the
        // running version.
        var down = await CheckWith(ClosedUrl + "/downloads/config.json");
        Assert.False(down.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(UpdateCheckService.CurrentAppVersion(), down.GetProperty("latestVersion").GetString());
    }

    [Fact]
    public void IsNewer_ComparesNumericParts()
    {
        // Parts compare as numbers, not text: 10 is greater than 9, although "10" sorts before "9"
        // as a string.
        Assert.True(UpdateCheckService.IsNewer("2.10.0", "2.9.5"));
        Assert.False(UpdateCheckService.IsNewer("2.1", "2.1.0"));
        Assert.False(UpdateCheckService.IsNewer("1.0.0", "1.0.1"));
        // A suffix after the number does not stop "3-beta" from counting as newer than "2.9".
        Assert.True(UpdateCheckService.IsNewer("3-beta", "2.9"));
        Assert.True(UpdateCheckService.IsNewer("1.0.0.1", "1.0"));
        // An empty version is not newer, not even than 0.0.1.
        Assert.False(UpdateCheckService.IsNewer("", "0.0.1"));
    }

    [Fact]
    public async Task SearchSettings_AreSavedAndReadBack_AndTestedAgainstTheServer()
    {
        using var c = await fx.App.LoginAsync();
        // The same settings object is first saved and then sent to the test endpoint. baseUrl,
        // maxResults 3 and enabled are read back to confirm the save.
        var cfg = new { enabled = true, baseUrl = stub.Stubs.BaseUrl, apiKey = "k", maxResults = 3, timeoutSeconds = 5 };
        Assert.True((await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/search", cfg))).GetProperty("ok").GetBoolean());
        var back = await AppInstance.JsonAsync(await c.GetAsync("/api/settings/search"));
        Assert.Equal(stub.Stubs.BaseUrl, back.GetProperty("baseUrl").GetString());
        Assert.Equal(3, back.GetProperty("maxResults").GetInt32());
        Assert.True(back.GetProperty("enabled").GetBoolean());

        Assert.True((await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/search/test", cfg))).GetProperty("ok").GetBoolean());
        // A test request carrying only enabled and an unreachable baseUrl must come back with ok
        // false and a non-empty message.
        var bad = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/search/test", new { enabled = true, baseUrl = ClosedUrl }));
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(bad.GetProperty("message").GetString()!);
    }

    /// <summary>WebSearchService in this process, with its settings in memory.</summary>
    [Fact]
    public async Task SearchAsync_ReturnsTheServersMatches_EmptyWhenOffOrDown()
    {
        // A bare IHttpClientFactory from an otherwise empty service collection lets
        // WebSearchService make real requests outside the app.
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // Builds the service from just two in-memory keys; the second constructor argument is null
        // in every call here.
        WebSearchService Svc(bool enabled, string url) => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Search:Enabled"] = enabled.ToString(), ["Search:BaseUrl"] = url }).Build(), null!, http);

        // With a limit of 6, this query yields exactly one match from the StandIns server, with a
        // title, a snippet and an https URL.
        var hits = await Svc(true, stub.Stubs.BaseUrl).SearchAsync("sqlite writers", 6, default);
        var hit = Assert.Single(hits);
        Assert.Equal("SQLite write-ahead logging", hit.Title);
        Assert.Contains("readers", hit.Snippet);
        Assert.StartsWith("https://", hit.Url);
        // A three-term query with a limit of 2 yields exactly two results.
        Assert.Equal(2, (await Svc(true, stub.Stubs.BaseUrl).SearchAsync("postgresql mariadb sqlite", 2, default)).Count);
        // A disabled search returns an empty list, and so does an enabled search against an
        // unreachable URL; neither throws.
        Assert.Empty(await Svc(false, stub.Stubs.BaseUrl).SearchAsync("sqlite", 6, default));
        Assert.Empty(await Svc(true, ClosedUrl).SearchAsync("sqlite", 6, default));
    }

    [Fact]
    public async Task OllamaTest_AnswersFromTheServer_AndReportsAnUnreachableOne()
    {
        using var c = await fx.App.LoginAsync();
        // The test endpoint reports ok, along with the sample text "pong" that the StandIns server
        // returned for model m1.
        var ok = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/ollama/test", new { baseUrl = stub.Stubs.BaseUrl, model = "m1", apiKey = "k" }));
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal("pong", ok.GetProperty("sample").GetString());
        // An unreachable server with an empty apiKey gives ok false and a message containing
        // "Could not reach".
        var down = await AppInstance.JsonAsync(await c.PostAsJsonAsync("/api/settings/ollama/test", new { baseUrl = ClosedUrl, model = "m1", apiKey = "" }));
        Assert.False(down.GetProperty("ok").GetBoolean());
        Assert.Contains("Could not reach", down.GetProperty("message").GetString());
    }
}
