// Stand-ins for the outside servers the program talks to, so it can be tried and tested offline:
//   GET  /downloads/config.json  the update server's manifest, {version, buildDate}; the version is
//                                this program's own setting Manifest:Version (e.g. --Manifest:Version 2.0.0)
//   GET  /search?q=..&format=json a JSON web search server, searching data/documents.json by the
//                                words of the query: {"results":[{title, url, content}]}
//   POST /api/chat               an Ollama server's non-streamed chat, the reply computed from the
//                                system prompt and the last user message (OllamaReplies.cs)
// and, in DashboardFeeds.cs, a subreddit RSS feed and a stock quote service for the dashboard.
// Start: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:8890 (or bash stubs/run).
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/downloads/config.json", (IConfiguration cfg) =>
    Results.Ok(new { version = cfg["Manifest:Version"] ?? "1.1.0", buildDate = cfg["Manifest:BuildDate"] ?? "2026-01-01" }));

var docsFile = Path.Combine(AppContext.BaseDirectory, "data", "documents.json");
var docs = JsonSerializer.Deserialize<List<Doc>>(File.ReadAllText(docsFile), JsonSerializerOptions.Web)!;

// Documents holding any word of the query (ignoring case), most matching words first.
app.MapGet("/search", (string? q) =>
{
    var words = Regex.Split((q ?? "").ToLowerInvariant(), @"\W+").Where(w => w.Length > 1).Distinct().ToList();
    var hits = docs
        .Select(d => (d, n: words.Count(w => (d.Title + " " + d.Content).Contains(w, StringComparison.OrdinalIgnoreCase))))
        .Where(x => x.n > 0)
        .OrderByDescending(x => x.n)
        .Select(x => x.d);
    return Results.Ok(new { results = hits });
});

// The program's AI jobs are answered by OllamaReplies from their system prompt and user message;
// otherwise "Reply with the single word: X" is answered with X, anything else with the words of the
// message in reverse order.
app.MapPost("/api/chat", (JsonElement body) =>
{
    var model = body.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
    string Last(string role) => body.GetProperty("messages").EnumerateArray()
        .LastOrDefault(x => x.GetProperty("role").GetString() == role) is { ValueKind: JsonValueKind.Object } x ? x.GetProperty("content").GetString() ?? "" : "";
    var text = Last("user");
    var single = Regex.Match(text, @"single word:\s*(\S+)", RegexOptions.IgnoreCase);
    var reply = OllamaReplies.Reply(Last("system"), text)
        ?? (single.Success ? single.Groups[1].Value : string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Reverse()));
    return Results.Ok(new { model, created_at = DateTime.UtcNow, message = new { role = "assistant", content = reply }, done = true });
});

app.MapDashboardFeeds();

app.Run();

record Doc(string Title, string Url, string Content);
