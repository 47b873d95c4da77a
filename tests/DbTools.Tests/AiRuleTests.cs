using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using DbTools.AI;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Explorer;
using DbTools.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DbTools.Tests;

/// <summary>IcsValidator's repairs, and AiService's readers of the model's replies, in this process.</summary>
public class AiRuleTests
{
    private static string Ev(string lines) => "BEGIN:VEVENT\r\n" + lines + "END:VEVENT\r\n";

    /// <summary>Mend: any UID that isn't blank is kept, so a second pass changes nothing.</summary>
    [Fact]
    public void IcsValidator_KeepsRealUids_AndASecondPassChangesNothing()
    {
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:x\r\nCALSCALE:GREGORIAN\r\n" +
            Ev("UID:meeting-42@example.com\r\nDTSTAMP:20260101T000000Z\r\nDTSTART;VALUE=DATE:20260915\r\nDTEND;VALUE=DATE:20260916\r\nSUMMARY:Offsite\r\n") +
            Ev("UID:Event Nr 2\r\nDTSTAMP:20260101T000000Z\r\nDTSTART:20260915T090000Z\r\nDTEND:20260915T100000Z\r\nSUMMARY:Talk\r\n") + "END:VCALENDAR\r\n";
        var r = IcsValidator.ValidateAndRepair(ics);
        Assert.Empty(r.Issues);
        Assert.Equal(ics, r.RepairedIcs);
        Assert.Equal(2, r.EventCount);
    }

    [Fact]
    public void IcsValidator_RepairsBlankAndDuplicateUids_BadMissingAndInvertedDates_AndTheWrapper()
    {
        var r = IcsValidator.ValidateAndRepair(
            Ev("UID: \r\nDTSTART:<class 'datetime.date'>\r\nDTEND:20250311T100000Z\r\nSUMMARY:A\r\n") +
            Ev("UID:dup\r\nDTSTAMP:20250101T000000Z\r\nDTSTART:20250310T090000Z\r\nSUMMARY:B\r\n") +
            Ev("UID:DUP\r\nDTSTART:20250310T090000Z\r\nDTEND:20250310T080000Z\r\n"), "Cal");
        Assert.Equal(["MISSING_WRAPPER", "INVALID_UID", "MISSING_DTSTAMP", "INVALID_DTSTART", "MISSING_DTEND", "DUPLICATE_UID", "MISSING_SUMMARY", "MISSING_DTSTAMP", "INVERTED_DATES"],
            r.Issues.Select(i => i.Code));
        Assert.True(r.IsValid);
        Assert.Matches(@"UID:repaired-[0-9a-f]{32}@polydb\.local\r\nDTSTART:20250311T100000Z\r\nDTEND:20250311T100000Z\r\nDTSTAMP:\d{8}T\d{6}Z\r\nSUMMARY:A\r\n", r.RepairedIcs);
        Assert.Contains("UID:dup\r\nDTSTAMP:20250101T000000Z\r\nDTSTART:20250310T090000Z\r\nDTEND:20250310T100000Z\r\nSUMMARY:B\r\n", r.RepairedIcs);
        Assert.Matches(@"UID:DUP-[0-9a-f]{8}\r\nDTSTART:20250310T090000Z\r\nDTEND:20250310T100000Z\r\nDTSTAMP:\d{8}T\d{6}Z\r\nSUMMARY:Untitled Event\r\n", r.RepairedIcs);
    }

    /// <summary>Mends: a truncated calendar is closed, not wrapped again; a floating start gets a floating end;
    /// ParseIcs takes no event's DESCRIPTION for the calendar's.</summary>
    [Fact]
    public void IcsValidator_ClosesATruncatedCalendar_AndParseIcsReadsIt()
    {
        const string head = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:x\r\nCALSCALE:GREGORIAN\r\nBEGIN:VEVENT\r\nUID:a\r\nDTSTAMP:20260101T000000Z\r\nDTSTART:20260915T090000\r\n";
        var r = IcsValidator.ValidateAndRepair(head + "SUMMARY:Talk\r\nDESCRIPTION:Agenda");
        Assert.Equal(["MISSING_END_VCALENDAR", "MISSING_END_VEVENT", "MISSING_DTEND"], r.Issues.Select(i => i.Code));
        Assert.Equal(head + "DTEND:20260915T100000\r\nSUMMARY:Talk\r\nDESCRIPTION:Agenda\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", r.RepairedIcs);
        var cal = IcsCalendarAiService.ParseIcs(r.RepairedIcs);
        Assert.Equal(("", "Agenda"), (cal.Description, Assert.Single(cal.Events).Description));
    }

    /// <summary>A model that answers every prompt with Reply.</summary>
    private sealed class Model : HttpMessageHandler
    {
        public string Reply = "";
        /// <summary>Replies for the next prompts, in turn, before Reply.</summary>
        public Queue<string> Next = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { message = new { content = Next.Count > 0 ? Next.Dequeue() : Reply } }) });
    }

    private readonly Model _model = new();

    /// <summary>AiService, ChatService and the calendar service in this process with _model, and an admin's call on a SQLite connector.</summary>
    private async Task<(AiService Ai, Guid Connector, HttpContext Http, ChatService Chat, IcsCalendarAiService Ics)> ServiceAsync()
    {
        var services = new ServiceCollection();
        services.Configure<OllamaOptions>(o => { o.BaseUrl = "http://127.0.0.1:9"; o.ApiKey = "k"; o.Model = "m"; });
        services.AddHttpClient("ollama").ConfigurePrimaryHttpMessageHandler(() => _model);
        var sp = services.BuildServiceProvider();
        var dir = Directory.CreateTempSubdirectory("dbtools-ai-").FullName;
        var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dir}/app.db;Pooling=False").Options);
        await db.Database.EnsureCreatedAsync();
        var c = new Connector { Label = "shop", DbKind = DbKind.Sqlite, Database = $"{dir}/shop.db" };
        db.Connectors.Add(c);
        await db.SaveChangesAsync();
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, "admin")], "test")) };
        var ollama = new OllamaClient(sp.GetRequiredService<IOptionsMonitor<OllamaOptions>>(), sp.GetRequiredService<IHttpClientFactory>());
        return (new AiService(db, new SshTunnelService(), ollama, Options.Create(new OllamaOptions())), c.Id, http,
            new ChatService(db, new SshTunnelService(), ollama, Options.Create(new OllamaOptions()), Options.Create(new ExplorerOptions())), new IcsCalendarAiService(ollama, null!, null!, db));
    }

    [Theory]
    [InlineData("OPTIMIZED_SQL_BEGIN\nSELECT id FROM t\nOPTIMIZED_SQL_END\nEXPLANATION\nNamed columns.", "SELECT id FROM t", "EXPLANATION\nNamed columns.")]
    [InlineData("OPTIMIZED_SQL_BEGIN SELECT id FROM t OPTIMIZED_SQL_END\nEXPLANATION\nNamed columns.", "SELECT id FROM t", "EXPLANATION\nNamed columns.")]
    [InlineData("OPTIMIZED_SQL_END\nSELECT 2\nOPTIMIZED_SQL_BEGIN", "OPTIMIZED_SQL_END\nSELECT 2\nOPTIMIZED_SQL_BEGIN", "")]
    public async Task Optimize_ReadsTheMarkers_ElseTakesTheWholeReplyAsSql(string reply, string sql, string explanation)
    {
        var (ai, id, http, _, _) = await ServiceAsync();
        _model.Reply = reply;
        Assert.Equal((sql, explanation), await ai.OptimizeAsync(id, "SELECT * FROM t", http, default));
    }

    [Fact]
    public async Task FixSql_ReadsTheMarkers_RefusesAnEmptyFix_AndFallsBackToTheFencedReply()
    {
        var (ai, id, http, _, _) = await ServiceAsync();
        _model.Reply = "FIXED_SQL_BEGIN\nSELECT id FROM t\nFIXED_SQL_END\nEXPLANATION\nid, not idd";
        Assert.Equal(("SELECT id FROM t", "EXPLANATION\nid, not idd"), await ai.FixSqlAsync(id, "SELECT idd FROM t", "no such column: idd", null, http, default));
        _model.Reply = "FIXED_SQL_BEGIN SELECT id FROM t FIXED_SQL_END\nEXPLANATION\nid";
        Assert.Equal(("SELECT id FROM t", "EXPLANATION\nid"), await ai.FixSqlAsync(id, "SELECT idd FROM t", null, null, http, default));
        _model.Reply = "FIXED_SQL_BEGIN\n\nFIXED_SQL_END";
        await Assert.ThrowsAsync<InvalidOperationException>(() => ai.FixSqlAsync(id, "SELECT idd FROM t", null, null, http, default));
        _model.Reply = "```sql\nSELECT id FROM t;\n```";
        Assert.Equal(("SELECT id FROM t", "AI did not return a structured response - showing the raw output."), await ai.FixSqlAsync(id, "SELECT idd FROM t", null, null, http, default));
    }

    /// <summary>Mends: a heal written on one line is read; a heal that writes is refused like a first answer that writes.</summary>
    [Fact]
    public async Task Chat_ReadsAOneLineHeal_AndRefusesAHealThatWrites()
    {
        var (_, id, http, chat, _) = await ServiceAsync();
        ChatRequest Ask() => new() { ConnectorId = id, Message = "names of the notes", HttpUser = http.User };
        _model.Next = new(["SQL:\nSELECT name FROM notes", "FIXED_SQL_BEGIN SELECT 'a' AS name FIXED_SQL_END"]);
        var r = await chat.AskAsync(Ask(), "u", default);
        Assert.Equal(("SELECT 'a' AS name", null), (r.Sql, r.Error));
        _model.Next = new(["SQL:\nSELECT name FROM notes", "FIXED_SQL_BEGIN\nCREATE TABLE notes (name TEXT)\nFIXED_SQL_END"]);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => chat.AskAsync(Ask(), "u", default));
        Assert.StartsWith("I can only generate SELECT queries", ex.Message);
    }

    /// <summary>Mend: a calendar the model cut short before END:VCALENDAR is closed, not wrapped in a second one.</summary>
    [Fact]
    public async Task ModifyIcs_ClosesACalendarCutShort()
    {
        var ics = (await ServiceAsync()).Ics;
        _model.Reply = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:x\r\nCALSCALE:GREGORIAN\r\n" +
            Ev("UID:a\r\nDTSTAMP:20260101T000000Z\r\nDTSTART:20260915T090000Z\r\nDTEND:20260915T100000Z\r\nSUMMARY:Talk\r\n");
        var cal = await ics.ModifyIcsAsync("u", new ModifyIcsRequest("", "BEGIN:VCALENDAR\r\nEND:VCALENDAR", "add a talk", null));
        Assert.Equal(_model.Reply + "END:VCALENDAR\r\n", cal.RawIcs);
        Assert.Equal("MISSING_END_VCALENDAR", Assert.Single(cal.ValidationIssues!).Code);
    }

    [Fact]
    public async Task WidgetJson_IsReadWithDefaults_ConfigJsonMustBeAString_AndModifyKeepsAWorkingSource()
    {
        var (ai, _, _, _, _) = await ServiceAsync();
        _model.Reply = "```json\n{\"title\":\"\",\"source\":\"```js\\nPolyWidget.on('init', f);\\n```\",\"configJson\":\"{\\\"a\\\":1}\",\"w\":0}\n```";
        var w = await ai.GenerateFullWidgetAsync("sales per region today", "card", default);
        Assert.Equal(("Sales Per Region Today", "PolyWidget.on('init', f)", "{\"a\":1}", 4, 3, "violet"), (w.Title, w.Source, w.ConfigJson, w.W, w.H, w.Tone));

        const string objectConfig = "{\"title\":\"T\",\"source\":\"PolyWidget.on('init', f)\",\"configJson\":{\"a\":1}}";
        _model.Reply = objectConfig;
        w = await ai.GenerateFullWidgetAsync("sales", null, default);
        Assert.Equal((objectConfig, "{}", "Sales"), (w.Source, w.ConfigJson, w.Title));

        _model.Reply = "Sorry, I can't do that.";
        w = await ai.ModifyFullWidgetAsync("PolyWidget.on('init', g)", "{\"b\":2}", "make it red", default);
        Assert.Equal(("PolyWidget.on('init', g)", "{\"b\":2}"), (w.Source, w.ConfigJson));
    }
}
