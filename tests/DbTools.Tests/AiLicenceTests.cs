/*
 * Checks the licence gate on AI routes: a free-tier app must answer 402 naming the "ai" feature
 * for each listed route, while the AI fixture answers 200 to the same requests. A separate class
 * blanks the Ollama base URL and expects a configuration error instead.
 */
using System.Net;
using System.Net.Http.Json;

namespace DbTools.Tests;

/// <summary>With an expired trial (Free, AI off) the routes that call EnsureAiEnabled answer 402; with Trial they work.</summary>
[Collection("AI")]
public class AiLicenceTests(FreeAppFixture free, AiFixture trial) : IClassFixture<FreeAppFixture>
{
    /// <summary>
    /// Each route paired with the body it is posted with; backup-insights is posted with no body.
    /// </summary>
    private static readonly (string Url, object? Body)[] AiRoutes =
    [
        ("/api/ai/backup-insights", null), ("/api/ai/widget/generate", new { prompt = "a clock" }), ("/api/ai/widget/modify", new { prompt = "title Now" }),
        ("/api/ai/generate-widget", new { prompt = "a clock" }), ("/api/ai/fix-widget", new { source = "PolyWidget.on('init', f)", error = "f is not defined" }),
        ("/api/ai/ics/generate", new { prompt = "Meeting on 2026-05-04" }),
        ("/api/ai/ics/modify", new { assetId = "", rawIcs = "BEGIN:VCALENDAR\r\nEND:VCALENDAR", modificationPrompt = "Add Lunch on 2026-05-05" }),
    ];

    [Fact]
    public async Task Free_AiRoutesAnswer402_TrialAnswers200()
    {
        using var c = await free.App.LoginAsync();
        foreach (var (url, body) in AiRoutes)
        {
            var r = await c.PostAsJsonAsync(url, body);
            // The message carries the URL and the actual status, so a failing route is named.
            Assert.True(r.StatusCode == HttpStatusCode.PaymentRequired, url + ": " + r.StatusCode);
            Assert.Equal("ai", (await AppInstance.JsonAsync(r)).GetProperty("feature").GetString());
        }
        foreach (var (url, body) in AiRoutes) await trial.PostOk(url, body);
    }
}

/// <summary>An Ollama base URL that is blank gives a clear error.</summary>
public class AiUnconfiguredTests(AppFixture fx) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task NoBaseUrl_AnswersWithTheConfigurationError()
    {
        using var c = await fx.App.LoginAsync();
        // The setting is changed through the API on this class's own app, leaving the shared AI
        // fixture untouched.
        Assert.Equal(HttpStatusCode.OK, (await c.PostAsJsonAsync("/api/settings/config", new Dictionary<string, string> { ["Ollama:BaseUrl"] = "" })).StatusCode);
        var r = await c.PostAsJsonAsync("/api/ai/ics/generate", new { prompt = "Meeting on 2026-05-04" });
        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        Assert.StartsWith("AI is not configured.", (await AppInstance.JsonAsync(r)).GetProperty("error").GetString());
    }
}
