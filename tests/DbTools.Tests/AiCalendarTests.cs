using System.Net.Http.Json;
using System.Text.Json;

namespace DbTools.Tests;

/// <summary>AI calendars (/api/ai/ics), through the Ollama and web search stand-ins.</summary>
[Collection("AI")]
public class AiCalendarTests(AiFixture fx)
{
    private static List<(string Uid, string Summary, string Start)> Events(JsonElement cal) =>
        cal.GetProperty("events").EnumerateArray().Select(e => (e.GetProperty("id").GetString()!, e.GetProperty("summary").GetString()!, e.GetProperty("startIso").GetString()![..10])).ToList();

    [Fact]
    public async Task Generate_WithWebSearch_TakesTheDatesOfTheResults()
    {
        var cal = await fx.PostOk("/api/ai/ics/generate", new { prompt = "public holidays 2026", enableWebSearch = true, calendarName = "Holidays", timezone = "Europe/Oslo" });
        Assert.Equal("Holidays", cal.GetProperty("calendarName").GetString());
        Assert.Equal("Europe/Oslo", cal.GetProperty("timezone").GetString());
        Assert.Contains("https://docs.example/holidays/2026", cal.GetProperty("sources").EnumerateArray().Select(s => s.GetString()));
        var events = Events(cal);
        Assert.Contains(events, e => e.Summary == "Christmas Day" && e.Start == "2026-12-25");
        Assert.Contains(events, e => e.Summary == "world cup" && e.Start == "2026-06-11");
    }

    [Fact]
    public async Task Generate_WithoutSearch_AndModify()
    {
        var cal = await fx.PostOk("/api/ai/ics/generate", new { prompt = "Team offsite on 2026-09-15 and sprint review on 29 September 2026 at 14:00", enableWebSearch = false });
        Assert.Equal(0, cal.GetProperty("sources").GetArrayLength());
        Assert.Equal([("Team offsite", "2026-09-15"), ("sprint review", "2026-09-29")], Events(cal).Select(e => (e.Summary, e.Start)));

        var renamed = await fx.PostOk("/api/ai/ics/modify", new { assetId = "", rawIcs = cal.GetProperty("rawIcs").GetString(), modificationPrompt = "Rename sprint review to Sprint demo" });
        Assert.Equal(Events(cal).Select(e => e.Uid), Events(renamed).Select(e => e.Uid));
        Assert.Equal("Sprint demo", Events(renamed)[1].Summary);
    }

    /// <summary>Mend: the model's UIDs survive validation, so events are found by UID.</summary>
    [Fact]
    public async Task SavedCalendar_ListOpenAddUpdateDeleteEventsByUid_AndDelete()
    {
        var cal = await fx.PostOk("/api/ai/ics/generate", new { prompt = "Board meeting on 2026-03-02", enableWebSearch = false });
        var asset = await fx.PostOk("/api/ai/ics/save", new { displayName = "Board dates", rawIcs = cal.GetProperty("rawIcs").GetString() });
        var id = asset.GetProperty("id").GetGuid();
        Assert.Equal("Boarddates.ics", asset.GetProperty("fileName").GetString());
        var listed = await fx.Get("/api/ai/ics/user-calendars");
        Assert.Contains(id, listed.EnumerateArray().Select(a => a.GetProperty("id").GetGuid()));

        var open = await fx.Get($"/api/ai/ics/content/{id}");
        Assert.Equal(Events(cal), Events(open));

        var added = await fx.PostOk($"/api/ai/ics/{id}/events", new { summary = "Budget review", start = "2026-03-09", location = "Room 4" });
        var uid = Events(added).Single(e => e.Summary == "Budget review").Uid;
        var put = await fx.C.PutAsJsonAsync($"/api/ai/ics/{id}/events/{Uri.EscapeDataString(uid)}", new { summary = "Budget review (moved)", start = "2026-03-10" });
        Assert.Contains((uid, "Budget review (moved)", "2026-03-10"), Events(await AppInstance.JsonAsync(put)));
        var del = await fx.C.DeleteAsync($"/api/ai/ics/{id}/events/{Uri.EscapeDataString(uid)}");
        Assert.Equal(Events(cal), Events(await AppInstance.JsonAsync(del)));
        Assert.Equal(Events(cal), Events(await fx.Get($"/api/ai/ics/content/{id}")));

        Assert.True((await AppInstance.JsonAsync(await fx.C.DeleteAsync($"/api/ai/ics/{id}"))).GetProperty("deleted").GetBoolean());
        listed = await fx.Get("/api/ai/ics/user-calendars");
        Assert.DoesNotContain(id, listed.EnumerateArray().Select(a => a.GetProperty("id").GetGuid()));
    }

    /// <summary>Mends: an update with times keeps them, and keeps the event's RRULE and VALARM.</summary>
    [Fact]
    public async Task UpdateEvent_WithTimes_KeepsThemAndTheRecurrenceAndAlarm()
    {
        const string ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:x\r\nCALSCALE:GREGORIAN\r\nBEGIN:VEVENT\r\nUID:standup\r\nDTSTAMP:20260101T000000Z\r\n" +
            "DTSTART:20260914T090000Z\r\nDTEND:20260914T091500Z\r\nSUMMARY:Standup\r\nRRULE:FREQ=WEEKLY;BYDAY=MO\r\n" +
            "BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:Standup soon\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var r = await fx.C.PutAsJsonAsync("/api/ai/ics/events/standup", new { rawIcs = ics, @event = new { summary = "Standup (later)", start = "2026-09-14T10:00:00Z", end = "2026-09-14T10:15:00Z" } });
        var ev = Assert.Single((await AppInstance.JsonAsync(r)).GetProperty("events").EnumerateArray());
        Assert.Equal(("Standup (later)", "2026-09-14T10:00:00.0000000Z", false, "FREQ=WEEKLY;BYDAY=MO", "15"), (ev.GetProperty("summary").GetString(), ev.GetProperty("startIso").GetString(),
            ev.GetProperty("isAllDay").GetBoolean(), ev.GetProperty("rrule").GetString(), ev.GetProperty("alarmMinutes").GetString()));
    }
}
