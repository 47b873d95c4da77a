/*
 * Sends one system message and one user message to an Ollama /api/chat endpoint and returns the
 * reply text. OllamaOptions is read through IOptionsMonitor on every call, so changed settings
 * apply to the next request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace DbTools.AI;

public class OllamaOptions
{
    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 300;
    public int MaxPromptTokens { get; set; } = 12000;
    public int MaxOutputTokens { get; set; } = 16384;
}

public class OllamaClient
{
    private readonly IOptionsMonitor<OllamaOptions> _optMonitor;
    private readonly IHttpClientFactory _httpFactory;

    public OllamaClient(IOptionsMonitor<OllamaOptions> opt, IHttpClientFactory httpFactory)
    {
        _optMonitor = opt;
        _httpFactory = httpFactory;
    }

    public async Task<string> CompleteAsync(string system, string user, CancellationToken ct)
    {
        var o = _optMonitor.CurrentValue;
        // BaseUrl, ApiKey and Model must all be non-blank before any request is made.
        if (string.IsNullOrWhiteSpace(o.BaseUrl) || string.IsNullOrWhiteSpace(o.ApiKey) || string.IsNullOrWhiteSpace(o.Model))
            throw new InvalidOperationException("AI is not configured. Add an 'Ollama' section with BaseUrl, ApiKey and Model to appsettings.json.");

        // A trailing slash is trimmed so a BaseUrl ending in '/' does not produce a double slash.
        var url = o.BaseUrl.TrimEnd('/') + "/api/chat";
        // stream false asks for one JSON object instead of chunks, and num_predict caps the output
        // at MaxOutputTokens.
        var body = new
        {
            model = o.Model,
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = user }
            },
            stream = false,
            options = new { num_predict = o.MaxOutputTokens, think = false }
        };

        // Bound the request by the configured TimeoutSeconds (at least 10 seconds).
        using var client = _httpFactory.CreateClient("ollama");
        // For example, a TimeoutSeconds of 5 becomes 10.
        client.Timeout = TimeSpan.FromSeconds(Math.Max(10, o.TimeoutSeconds));

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", o.ApiKey);
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var resp = await client.SendAsync(req, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        // The error message includes at most 300 characters of the response body.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Ollama request failed ({resp.StatusCode}): {Truncate(raw, 300)}");

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (!root.TryGetProperty("message", out var message)) throw new InvalidOperationException("Ollama returned an unexpected response.");

        var content = message.TryGetProperty("content", out var c) ? (c.GetString() ?? "") : "";
        // When content is blank, the reply's thinking field is used instead.
        if (string.IsNullOrWhiteSpace(content) && message.TryGetProperty("thinking", out var th))
            content = th.GetString() ?? "";

        if (string.IsNullOrWhiteSpace(content)) throw new InvalidOperationException("Ollama returned an empty response.");
        return content.Trim();
    }

    /// <summary>
    /// With n = 300, a 500-character string becomes its first 300 characters plus "...".
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
