/*
 * Turns user prompts into iCalendar (RFC 5545) text with an LLM, edits single events in stored or
 * supplied calendars, and saves or reads calendars as user assets. Generation and modification
 * build a prompt and call the Ollama client. The answer is cut down to the calendar text, run
 * through IcsValidator.ValidateAndRepair, and parsed into an IcsCalendarDto. Event add, update and
 * delete work on the raw text with regular expressions and repair the result again. They write it
 * back to the asset's file only when the content came from an asset. Every asset lookup is
 * filtered by both asset id and user id.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using DbTools.Auth;
using DbTools.Hub;

namespace DbTools.AI;

/// <summary>
/// Holds no state of its own beyond the injected services. Calendar content lives in files at each
/// UserAsset's FilePath, and the database is used only to find those assets.
/// </summary>
public class IcsCalendarAiService
{
    private readonly OllamaClient _ollama;
    private readonly WebSearchService _search;
    private readonly HubService _hub;
    private readonly AppDbContext _db;

    public IcsCalendarAiService(
        OllamaClient ollama,
        WebSearchService search,
        HubService hub,
        AppDbContext db)
    {
        _ollama = ollama;
        _search = search;
        _hub = hub;
        _db = db;
    }

    // ----- Core LLM generation -----

    public async Task<IcsCalendarDto> GenerateIcsAsync(string userId, GenerateIcsRequest req, CancellationToken ct = default)
    {
        // Only the prompt is required; search, base calendar, timezone and name are all optional.
        if (string.IsNullOrWhiteSpace(req.Prompt))
            throw new InvalidOperationException("Prompt is required to generate a calendar.");

        var sources = new List<string>();
        var searchContext = new StringBuilder();

        // Perform web search if enabled or explicitly requested
        if (req.EnableWebSearch || IsWebSearchPrompt(req.Prompt))
        {
            // The search also runs when EnableWebSearch is false if the prompt contains any
            // keyword from IsWebSearchPrompt, and that includes common words such as "calendar"
            // and "schedule". The query is the prompt with command phrases stripped.
            var searchQuery = ExtractSearchQuery(req.Prompt);
            var results = await _search.SearchAsync(searchQuery, 6, ct);
            
            if (results.Count > 0)
            {
                // The block is labelled as ground truth because rule 5 of the system prompt tells
                // the model to take dates and places from the results "provided above".
                searchContext.AppendLine("--- ONLINE SEARCH CONTEXT (Ground Truth Information) ---");
                foreach (var r in results)
                {
                    searchContext.AppendLine($"[Source: {r.Title}] ({r.Url})");
                    searchContext.AppendLine($"{r.Snippet}");
                    searchContext.AppendLine();
                    // A result without a URL still goes into the prompt context but is not listed
                    // in sources, and a repeated URL is listed once.
                    if (!string.IsNullOrEmpty(r.Url) && !sources.Contains(r.Url))
                        sources.Add(r.Url);
                }
                searchContext.AppendLine("---------------------------------------------------------");
            }
        }

        // Load existing ICS if extending
        string existingIcsContext = "";
        string? origFileName = null;
        // An id that does not parse, belongs to another user or points to a missing file is
        // ignored without an error, and the calendar is then generated from scratch.
        if (!string.IsNullOrEmpty(req.ExistingAssetId) && Guid.TryParse(req.ExistingAssetId, out var assetId))
        {
            var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId && a.UserId == userId, ct);
            if (asset != null && File.Exists(asset.FilePath))
            {
                var icsText = await File.ReadAllTextAsync(asset.FilePath, ct);
                // The whole stored file is embedded in the user message so the model can extend it
                // rather than start over.
                existingIcsContext = $"\n--- EXISTING BASE .ICS CALENDAR ---\n{icsText}\n-----------------------------------\n";
                origFileName = asset.FileName;
            }
        }

        // A null timezone becomes "UTC" and is written into the X-WR-TIMEZONE rule of the system
        // prompt.
        var systemPrompt = BuildSystemPrompt(req.Timezone ?? "UTC");
        var userMsg = new StringBuilder();

        // The user message is built in a fixed order: search context, existing calendar, the
        // request, the optional name, then the output instruction. This keeps the "provided above"
        // wording of the system prompt true.
        if (searchContext.Length > 0)
            userMsg.AppendLine(searchContext.ToString());

        if (!string.IsNullOrEmpty(existingIcsContext))
            userMsg.AppendLine(existingIcsContext);

        userMsg.AppendLine($"User Request:\n{req.Prompt}");

        if (!string.IsNullOrEmpty(req.CalendarName))
            userMsg.AppendLine($"Calendar Name to use: {req.CalendarName}");

        // Repeats the output format from the system prompt at the end of the user message.
        // ExtractAndNormalizeIcs still handles fences and chatter when the model ignores it.
        userMsg.AppendLine("\nOutput ONLY the complete, valid RFC 5545 .ics calendar text starting with BEGIN:VCALENDAR and ending with END:VCALENDAR. Do not include markdown code block backticks around it or introductory chatter.");

        // The reply is raw model text; nothing beyond the cleanup and repair below checks it.
        var rawLlm = await _ollama.CompleteAsync(systemPrompt, userMsg.ToString(), ct);

        // Extract pure .ics text from potential LLM markdown blocks
        var cleanedIcs = ExtractAndNormalizeIcs(rawLlm, req.CalendarName ?? "Schedule");

        // The calendar name is passed to the validator here, whereas ModifyIcsAsync passes null.
        // The issues it reports go back to the caller inside the DTO.
        var validation = IcsValidator.ValidateAndRepair(cleanedIcs, req.CalendarName ?? "Schedule");
        cleanedIcs = validation.RepairedIcs;

        // Passes back the base asset id and its file name so a caller can save over the original
        // with SaveIcsAsync. Nothing is written here.
        return ParseIcs(cleanedIcs, sources, req.ExistingAssetId, origFileName, validation.Issues);
    }

    /// <summary>
    /// Supplied raw text wins; the asset is read only when RawIcs is blank. Unlike LoadAnyIcsAsync,
    /// a missing or foreign asset does not throw here; it leads to the empty-content error below
    /// instead.
    /// </summary>
    public async Task<IcsCalendarDto> ModifyIcsAsync(string userId, ModifyIcsRequest req, CancellationToken ct = default)
    {
        string currentIcs = req.RawIcs ?? "";
        string? origFileName = null;

        if (string.IsNullOrWhiteSpace(currentIcs) && !string.IsNullOrEmpty(req.AssetId) && Guid.TryParse(req.AssetId, out var assetId))
        {
            var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId && a.UserId == userId, ct);
            if (asset != null && File.Exists(asset.FilePath))
            {
                currentIcs = await File.ReadAllTextAsync(asset.FilePath, ct);
                origFileName = asset.FileName;
            }
        }

        if (string.IsNullOrWhiteSpace(currentIcs))
            throw new InvalidOperationException("No existing .ICS calendar content provided for modification.");

        // A fixed editing prompt with no timezone or calendar name. Rule 5 asks the model to keep
        // everything it was not told to change.
        var systemPrompt = @"You are an expert iCalendar (RFC 5545) editor.
Your task is to modify the provided .ics calendar strictly according to the user's instructions.

STRICT DATE FORMAT CONTRACT (violations will be rejected):
- All-day dates: EXACTLY 8 digits YYYYMMDD, e.g. DTSTART;VALUE=DATE:20260915
- Timed events (UTC): YYYYMMDDTHHMMSSZ, e.g. DTSTART:20260915T090000Z
- NEVER emit placeholder text, type names (e.g. ""<class 'datetime.date'>"") or code into any date field.
- For all-day events DTEND is EXCLUSIVE (the day after the last day).
Rules:
1. Maintain valid RFC 5545 syntax: BEGIN:VCALENDAR, VERSION:2.0, PRODID, VEVENT blocks, END:VCALENDAR.
2. If adding events: create complete VEVENT blocks with unique UID, DTSTAMP (UTC), DTSTART, DTEND, SUMMARY, and optional LOCATION/DESCRIPTION/RRULE/VALARM - obeying the DATE FORMAT CONTRACT.
3. If modifying events: update the matching VEVENT fields (e.g. DTSTART, DTEND, SUMMARY, LOCATION) and keep every other property of that event intact.
4. If deleting events: remove the entire corresponding VEVENT block.
5. Preserve all other existing events and calendar properties byte-for-byte unless the user explicitly asks to change them.
6. Escape text per RFC 5545 ('\,' '\;' '\n') and use CRLF line endings.
7. Output ONLY raw RFC 5545 text. No conversational text or markdown code fences.";

        // Sections are separated with CRLF to match the calendar text. ModificationPrompt is not
        // checked and may be empty.
        var userMsg = $"Existing Calendar Content:\r\n{currentIcs}\r\n\r\nModification Instructions:\r\n{req.ModificationPrompt}\r\n\r\nGenerate the updated complete RFC 5545 .ics text:";

        var rawLlm = await _ollama.CompleteAsync(systemPrompt, userMsg, ct);
        // "Updated Calendar" is used only when the reply has no BEGIN:VCALENDAR and
        // ExtractAndNormalizeIcs has to build a wrapper.
        var cleanedIcs = ExtractAndNormalizeIcs(rawLlm, "Updated Calendar");

        var validation = IcsValidator.ValidateAndRepair(cleanedIcs, null);
        cleanedIcs = validation.RepairedIcs;

        // Like generation, this returns the edited calendar without persisting it.
        return ParseIcs(cleanedIcs, new List<string>(), req.AssetId, origFileName, validation.Issues);
    }

    // ----- Library & Persistence -----

    public async Task<DbTools.Hub.UserAssetDto> SaveIcsAsync(string userId, SaveIcsRequest req, CancellationToken ct = default)
    {
        // The display name goes to the validator as given, while the file name below uses the
        // trimmed name.
        if (string.IsNullOrWhiteSpace(req.RawIcs))
            throw new InvalidOperationException("Raw .ics content cannot be empty.");

        var validation = IcsValidator.ValidateAndRepair(req.RawIcs, req.DisplayName);
        var repairedIcs = validation.RepairedIcs;

        // A blank display name becomes a UTC timestamp name, and ".ics" is appended when missing.
        // For example, "Team: Q3 Plan" becomes "Team: Q3 Plan.ics", and SanitizeFileName then
        // turns it into "TeamQ3Plan.ics".
        var rawName = string.IsNullOrWhiteSpace(req.DisplayName) ? $"Calendar_{DateTime.UtcNow:yyyyMMdd_HHmmss}" : req.DisplayName.Trim();
        if (!rawName.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
            rawName += ".ics";

        // Sanity check: avoid invalid filenames
        var safeName = SanitizeFileName(rawName);

        // An update happens only when the flag is set, an id is given and that asset belongs to
        // the user. If the asset is not found, the code falls through and creates a new asset
        // rather than failing.
        if (req.OverwriteExisting && req.ExistingAssetId.HasValue)
        {
            var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == req.ExistingAssetId.Value && a.UserId == userId, ct);
            if (asset != null)
            {
                // The title passed is the sanitized name without ".ics", so "TeamQ3Plan.ics" is
                // saved with the title "TeamQ3Plan".
                return await _hub.UpdateTextAssetAsync(userId, asset.Id, Path.GetFileNameWithoutExtension(safeName), repairedIcs, ct);
            }
        }

        return await _hub.SaveTextAssetAsync(userId, safeName, Path.GetFileNameWithoutExtension(safeName), repairedIcs, AssetKind.Calendar, "calendars", ct);
    }

    /// <summary>
    /// The short overload always lists calendars with isAdmin set to false.
    /// </summary>
    public async Task<List<DbTools.Hub.UserAssetDto>> GetUserCalendarsAsync(string userId, CancellationToken ct = default) =>
        await GetUserCalendarsAsync(userId, false, ct);

    public async Task<List<DbTools.Hub.UserAssetDto>> GetUserCalendarsAsync(string userId, bool isAdmin, CancellationToken ct = default) =>
        await _hub.GetAssetsAsync(userId, AssetKind.Calendar, null, ct, isAdmin);

    // Resolves calendar content from either an asset GUID or raw .ics text
    private async Task<(DbTools.Hub.UserAsset? asset, string raw)> LoadAnyIcsAsync(
        string userId, Guid? assetId, string? rawIcs, CancellationToken ct)
    {
        // Raw text takes precedence over an asset id. No asset is returned for it, so the callers
        // then skip writing to disk.
        if (!string.IsNullOrWhiteSpace(rawIcs))
            return (null, rawIcs);
        // Guid.Empty is treated the same as no id.
        if (assetId.HasValue && assetId.Value != Guid.Empty)
        {
            var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId.Value && a.UserId == userId, ct)
                ?? throw new InvalidOperationException("Calendar asset not found.");
            if (!File.Exists(asset.FilePath))
                throw new InvalidOperationException("Calendar file not found on disk.");
            var raw = await File.ReadAllTextAsync(asset.FilePath, ct);
            return (asset, raw);
        }
        throw new InvalidOperationException("Either assetId or rawIcs must be provided.");
    }

    /// <summary>
    /// Start and End are free text. Only their digits, and a trailing Z on a timed value, are used
    /// by WriteEventBlock.
    /// </summary>
    public record EventUpsertRequest(string Summary, string Start, string End, string? Location, string? Description, bool? IsAllDay);

    // Writes a fresh VEVENT block (no BEGIN/END markers of the calendar)
    private static string WriteEventBlock(EventUpsertRequest e, string? existingUid = null)
    {
        // Every date must already be a concrete yyyy-MM-dd or yyyyMMdd string;
        // anything without at least 8 digits is rejected instead of defaulted.
        static string ToDate8(string input)
        {
            // Keeps the first 8 digits and drops the rest. For example, "2026-09-15T10:00" becomes
            // "20260915"; ToValue below adds the time of day back for a timed event.
            var digits = new string((input.Trim()).Where(char.IsDigit).ToArray());
            // Keeps the first 8 digits, so "2026-09-15" gives "20260915". An unpadded "2026-9-15"
            // has only 7 digits and is rejected.
            if (digits.Length >= 8) return digits.Substring(0, 8);
            throw new InvalidOperationException($"Invalid date value: '{input}'. Expected YYYYMMDD or YYYY-MM-DD.");
        }

        // An explicit flag from the caller wins, otherwise the input shape decides.
        bool isAllDay = e.IsAllDay ?? IsAllDayInput(e.Start);
        // A timed event keeps its time of day: the digits after the date as HHmmss (seconds
        // optional), and a trailing Z when the input has one.
        string ToValue(string input) => isAllDay ? ToDate8(input) : ToDate8(input) + "T"
            + new string(input.Where(char.IsDigit).Skip(8).Take(6).ToArray()).PadRight(6, '0') + (input.TrimEnd().EndsWith('Z') ? "Z" : "");

        // The all-day choice made from Start governs End too, so a timed End on an all-day event
        // is cut to its date. For a timed event, "2026-09-15 10:30" becomes "20260915T103000" and
        // "2026-09-15T10:30:00Z" becomes "20260915T103000Z".
        var startDate = ToValue(e.Start);
        // A blank End is left null here and filled in with a default below.
        var endDate = string.IsNullOrWhiteSpace(e.End) ? null : ToValue(e.End);

        // All-day events need DTEND (exclusive next-day); a timed event without an end lasts an hour.
        if (endDate == null)
        {
            // The first 15 characters are parsed and any trailing "Z" is appended again after
            // adding the hour. So "20260915T233000Z" gives "20260916T003000Z", and an all-day
            // "20260915" gives "20260916". An impossible date makes ParseExact throw, but this
            // parse only happens when End is blank.
            var next = isAllDay ? DateTime.ParseExact(startDate, "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1)
                : DateTime.ParseExact(startDate[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture).AddHours(1);
            endDate = next.ToString(isAllDay ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + (isAllDay ? "" : startDate[15..]);
        }
        // ";VALUE=DATE" goes on both DTSTART and DTEND, so both values stay in the same form.
        var valueParam = isAllDay ? ";VALUE=DATE" : "";

        // An update passes the old UID so the event keeps its identity. DTSTAMP is always
        // refreshed to the current UTC time.
        var lines = new List<string>
        {
            "BEGIN:VEVENT",
            "UID:" + (existingUid ?? Guid.NewGuid().ToString("N") + "@polydb.local"),
            "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
            $"DTSTART{valueParam}:{startDate}",
            $"DTEND{valueParam}:{endDate}",
            "SUMMARY:" + EscapeIcsText(string.IsNullOrWhiteSpace(e.Summary) ? "Untitled Event" : e.Summary)
        };
        if (!string.IsNullOrWhiteSpace(e.Location))
            lines.Add("LOCATION:" + EscapeIcsText(e.Location));
        if (!string.IsNullOrWhiteSpace(e.Description))
            lines.Add("DESCRIPTION:" + EscapeIcsText(e.Description));
        lines.Add("END:VEVENT");
        // The lines are joined with CRLF and there is no line break after END:VEVENT.
        // AddEventAsync appends one, and UpdateEventAsync puts the block where an old block
        // without one stood.
        return string.Join("\r\n", lines);
    }

    // An input with at most 8 digits (e.g. "20260928") counts as all-day
    private static bool IsAllDayInput(string? v)
    {
        // An empty value counts as all-day; this method is only reached when the request leaves
        // IsAllDay null.
        if (string.IsNullOrWhiteSpace(v)) return true;
        var digits = new string(v.Where(char.IsDigit).ToArray());
        // "2026-09-28" has 8 digits and counts as all-day. "2026-09-28 9:00" has 11 digits and
        // counts as timed.
        return digits.Length <= 8;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for ";" and "," are not doubled. CRLF
    /// is replaced before bare LF so a Windows break becomes one "\n" escape with no stray CR left.
    /// </summary>
    private static string EscapeIcsText(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    public async Task<IcsCalendarDto> AddEventAsync(string userId, Guid? assetId, string? rawIcs, EventUpsertRequest evt, CancellationToken ct = default)
    {
        // The text is repaired before the search for END:VCALENDAR. The check after the search
        // still throws if the marker is not found.
        var (asset, raw) = await LoadAnyIcsAsync(userId, assetId, rawIcs, ct);
        raw = IcsValidator.ValidateAndRepair(raw, null).RepairedIcs;
        var block = WriteEventBlock(evt);
        var endIdx = raw.LastIndexOf("END:VCALENDAR", StringComparison.OrdinalIgnoreCase);
        if (endIdx < 0) throw new InvalidOperationException("Invalid calendar: no END:VCALENDAR.");
        // Inserting before the last END:VCALENDAR puts the new event inside the calendar, after
        // all existing components.
        raw = raw.Insert(endIdx, block + "\r\n");

        // Validate + repair the complete updated calendar before writing
        var validation = IcsValidator.ValidateAndRepair(raw, null);

        // Only the repaired text is stored and returned. For raw input nothing is written and the
        // caller gets the updated DTO.
        if (asset != null)
            await File.WriteAllTextAsync(asset.FilePath, validation.RepairedIcs, ct);

        // The file name is passed as null, so the calendar name falls back to "Calendar" when the
        // text has none.
        return ParseIcs(validation.RepairedIcs, new List<string>(), assetId?.ToString(), null, validation.Issues);
    }

    public async Task<IcsCalendarDto> UpdateEventAsync(string userId, Guid? assetId, string? rawIcs, string eventUid, EventUpsertRequest evt, CancellationToken ct = default)
    {
        var (asset, raw) = await LoadAnyIcsAsync(userId, assetId, rawIcs, ct);
        raw = IcsValidator.ValidateAndRepair(raw, null).RepairedIcs;
        // The lazy match takes each VEVENT up to its own END:VEVENT, one block per match.
        var matches = Regex.Matches(raw, @"BEGIN:VEVENT\r?\n[\s\S]*?END:VEVENT", RegexOptions.IgnoreCase);
        Match? target = null;
        foreach (Match m in matches)
        {
            // In Multiline mode "$" matches before "\n", so the captured UID still ends in "\r".
            // The Trim below removes it before the case-insensitive comparison, and the first
            // block that matches wins.
            var uidMatch = Regex.Match(m.Value, @"^UID:(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (uidMatch.Success && uidMatch.Groups[1].Value.Trim().Equals(eventUid?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                target = m;
                break;
            }
        }
        // A null eventUid never matches, so it ends here with this error.
        if (target == null) throw new InvalidOperationException($"Event with UID '{eventUid}' not found.");

        // The UID is written back exactly as the caller passed it, untrimmed.
        var block = WriteEventBlock(evt, eventUid);
        // What the request does not set (RRULE, VALARM and other properties) is carried over from the old block.
        var kept = Regex.Replace(target.Value, @"^BEGIN:VEVENT\r?\n|END:VEVENT$|(^BEGIN:(\w+)\r?\n[\s\S]*?^END:\2\r?\n)|^(?:UID|DTSTAMP|DTSTART|DTEND|SUMMARY|LOCATION|DESCRIPTION)[;:].*\n(?:[ \t].*\n)*",
            m => m.Groups[1].Value, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // The kept lines each still end in CRLF, so they fit just before END:VEVENT. An old block
        // with RRULE and a VALARM thus yields the new core properties, then the RRULE line, then
        // the whole VALARM, then END:VEVENT.
        block = block.Insert(block.Length - "END:VEVENT".Length, kept);
        // Only the matched span is replaced, so every other event and header line stays exactly as
        // it was.
        raw = raw.Remove(target.Index, target.Length).Insert(target.Index, block);

        // Validate + repair the complete updated calendar before writing
        var validation = IcsValidator.ValidateAndRepair(raw, null);

        if (asset != null)
            await File.WriteAllTextAsync(asset.FilePath, validation.RepairedIcs, ct);

        return ParseIcs(validation.RepairedIcs, new List<string>(), assetId?.ToString(), null, validation.Issues);
    }

    public async Task<IcsCalendarDto> DeleteEventAsync(string userId, Guid? assetId, string? rawIcs, string eventUid, CancellationToken ct = default)
    {
        var (asset, raw) = await LoadAnyIcsAsync(userId, assetId, rawIcs, ct);
        raw = IcsValidator.ValidateAndRepair(raw, null).RepairedIcs;
        var matches = Regex.Matches(raw, @"BEGIN:VEVENT\r?\n[\s\S]*?END:VEVENT", RegexOptions.IgnoreCase);
        Match? target = null;
        foreach (Match m in matches)
        {
            var uidMatch = Regex.Match(m.Value, @"^UID:(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (uidMatch.Success && uidMatch.Groups[1].Value.Trim().Equals(eventUid?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                target = m;
                break;
            }
        }
        if (target == null) throw new InvalidOperationException($"Event with UID '{eventUid}' not found.");
        // Only the block text is removed; the line break that followed its END:VEVENT stays, and
        // that text then goes through the validator.
        raw = raw.Remove(target.Index, target.Length);

        // Validate + repair the complete updated calendar before writing
        var validation = IcsValidator.ValidateAndRepair(raw, null);

        if (asset != null)
            await File.WriteAllTextAsync(asset.FilePath, validation.RepairedIcs, ct);

        return ParseIcs(validation.RepairedIcs, new List<string>(), assetId?.ToString(), null, validation.Issues);
    }

    /// <summary>
    /// Unlike ModifyIcsAsync, a missing asset or file throws here instead of being ignored.
    /// </summary>
    public async Task<IcsCalendarDto> GetCalendarContentAsync(string userId, Guid assetId, CancellationToken ct = default)
    {
        var asset = await _db.UserAssets.FirstOrDefaultAsync(a => a.Id == assetId && a.UserId == userId, ct)
            ?? throw new InvalidOperationException("Calendar asset not found.");

        if (!File.Exists(asset.FilePath))
            throw new InvalidOperationException("Calendar file not found on disk.");

        var raw = await File.ReadAllTextAsync(asset.FilePath, ct);

        // Validate + repair the stored content
        var validation = IcsValidator.ValidateAndRepair(raw, null);
        // The file is rewritten only when the validator reports issues, so repeated reads of a
        // clean calendar do not touch the disk.
        if (validation.Issues.Count > 0)
        {
            // Any write failure is swallowed, and the repaired text is still returned for display.
            try { await File.WriteAllTextAsync(asset.FilePath, validation.RepairedIcs, ct); }
            catch { /* reads must still succeed if we can't persist the repair */ }
        }

        return ParseIcs(validation.RepairedIcs, new List<string>(), assetId.ToString(), asset.FileName, validation.Issues);
    }

    // ----- Parsers & Utilities -----

    public static IcsCalendarDto ParseIcs(string rawIcs, List<string>? sources = null, string? assetId = null, string? fileName = null, List<IcsValidationIssue>? validationIssues = null)
    {
        // Static and free of side effects; it only reads the text it is given.
        sources ??= new List<string>();
        // Blank input gives a placeholder DTO with no events and an empty raw text, and the issues
        // list is not passed on.
        if (string.IsNullOrWhiteSpace(rawIcs))
            return new IcsCalendarDto("Empty Calendar", "", "UTC", 0, new List<IcsEventDto>(), "", sources, assetId, fileName, null);

        // Lines are unfolded first so the single-line patterns below see long folded values whole.
        var unfolded = UnfoldLines(rawIcs);

        // Parse calendar header
        var calNameMatch = Regex.Match(unfolded, @"(?:X-WR-CALNAME|NAME):([^\r\n]+)", RegexOptions.IgnoreCase);
        // The description is looked for before the first event only, so an event's DESCRIPTION is not taken for it.
        var firstEvent = unfolded.IndexOf("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase);
        var calDescMatch = Regex.Match(firstEvent < 0 ? unfolded : unfolded[..firstEvent], @"(?:X-WR-CALDESC|DESCRIPTION):([^\r\n]+)", RegexOptions.IgnoreCase);
        // Takes whichever comes first of X-WR-TIMEZONE or a "TZID:" line such as the one in a
        // VTIMEZONE, and falls back to "UTC".
        var calTzMatch = Regex.Match(unfolded, @"(?:X-WR-TIMEZONE|TZID):([^\r\n]+)", RegexOptions.IgnoreCase);

        // The file name is used as the title only when no name property is present.
        var calName = calNameMatch.Success ? calNameMatch.Groups[1].Value.Trim() : (fileName ?? "Calendar");
        var calDesc = calDescMatch.Success ? calDescMatch.Groups[1].Value.Trim() : "";
        var calTz = calTzMatch.Success ? calTzMatch.Groups[1].Value.Trim() : "UTC";

        var events = new List<IcsEventDto>();
        var matches = Regex.Matches(unfolded, @"BEGIN:VEVENT([\s\S]*?)END:VEVENT", RegexOptions.IgnoreCase);

        // The counter numbers fallback titles and UIDs. A fallback UID contains a fresh GUID and
        // is not in the text, so UpdateEventAsync and DeleteEventAsync cannot find an event by it.
        int eventCount = 1;
        foreach (Match m in matches)
        {
            var block = m.Groups[1].Value;
            var summary = ExtractField(block, "SUMMARY") ?? $"Event {eventCount}";
            var uid = ExtractField(block, "UID") ?? $"event-{eventCount}-{Guid.NewGuid():N}";
            var dtStart = ExtractField(block, "DTSTART");
            var dtEnd = ExtractField(block, "DTEND");
            var location = ExtractField(block, "LOCATION") ?? "";
            var description = ExtractField(block, "DESCRIPTION") ?? "";
            var rrule = ExtractField(block, "RRULE");
            // Reads the first TRIGGER in the block and keeps only its number: "-PT15M" gives "15".
            // The unit is not captured.
            var alarmMatch = Regex.Match(block, @"TRIGGER(?:;[^\r\n:]*)?:-?PT?(\d+)M?", RegexOptions.IgnoreCase);
            var alarm = alarmMatch.Success ? alarmMatch.Groups[1].Value : null;

            var (startIso, endIso, displayDate, displayTime, isAllDay) = ParseDateTimes(dtStart, dtEnd);

            events.Add(new IcsEventDto(
                uid,
                UnescapeIcsText(summary),
                startIso,
                endIso,
                displayDate,
                displayTime,
                UnescapeIcsText(location),
                UnescapeIcsText(description),
                rrule,
                isAllDay,
                alarm
            ));
            eventCount++;
        }

        // Events are ordered by their ISO start string, and the count is the number of VEVENT
        // blocks found.
        var sortedEvents = events.OrderBy(e => e.StartIso).ToList();

        // The DTO carries the raw text as given, not the unfolded copy.
        return new IcsCalendarDto(
            UnescapeIcsText(calName),
            UnescapeIcsText(calDesc),
            calTz,
            sortedEvents.Count,
            sortedEvents,
            rawIcs,
            sources,
            assetId,
            fileName,
            validationIssues
        );
    }

    /// <summary>
    /// Turns model output into calendar text that always starts with BEGIN:VCALENDAR and uses CRLF
    /// line breaks, before repair.
    /// </summary>
    private static string ExtractAndNormalizeIcs(string rawLlm, string fallbackTitle)
    {
        var trimmed = rawLlm.Trim();

        // Extract from markdown if wrapped
        trimmed = Regex.Replace(trimmed, @"^```(?:ics|ical|calendar)?\s*", "", RegexOptions.IgnoreCase);
        // Fences are removed only at the very start and end. Chatter around a fenced calendar is
        // dropped by the slicing below instead.
        trimmed = Regex.Replace(trimmed, @"\s*```$", "", RegexOptions.IgnoreCase).Trim();

        // If text doesn't look like a valid VCALENDAR, wrap it
        var bIdx = trimmed.IndexOf("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase);
        var eIdx = trimmed.LastIndexOf("END:VCALENDAR", StringComparison.OrdinalIgnoreCase);

        // There are three cases: a full calendar is cut out from its first BEGIN to its last END,
        // a cut-off one is kept from BEGIN onward, and anything else is wrapped.
        if (bIdx >= 0 && eIdx >= bIdx)
        {
            trimmed = trimmed.Substring(bIdx, (eIdx + "END:VCALENDAR".Length) - bIdx);
        }
        else if (bIdx >= 0)
        {
            // A calendar cut short before its END:VCALENDAR: IcsValidator closes it, where a
            // wrapper would nest a second calendar around it.
            trimmed = trimmed[bIdx..];
        }
        else
        {
            // Create minimal valid wrapper
            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//PolyDB Studio//AI Calendar Assistant//EN");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine($"X-WR-CALNAME:{fallbackTitle}");

            // The check is case-sensitive. Without an uppercase BEGIN:VEVENT the model text is
            // discarded and replaced by a single fallbackTitle event, tomorrow from 09:00 to 10:00
            // UTC.
            if (!trimmed.Contains("BEGIN:VEVENT"))
            {
                sb.AppendLine("BEGIN:VEVENT");
                sb.AppendLine($"UID:{Guid.NewGuid()}");
                sb.AppendLine($"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}");
                sb.AppendLine($"DTSTART:{DateTime.UtcNow.AddDays(1):yyyyMMdd'T'090000'Z'}");
                sb.AppendLine($"DTEND:{DateTime.UtcNow.AddDays(1):yyyyMMdd'T'100000'Z'}");
                sb.AppendLine($"SUMMARY:{fallbackTitle}");
                sb.AppendLine($"END:VEVENT");
            }
            else
            {
                // Bare VEVENT blocks are placed under the generated header lines, along with any
                // text around them.
                sb.AppendLine(trimmed);
            }

            sb.AppendLine("END:VCALENDAR");
            trimmed = sb.ToString();
        }

        // Normalize newlines to CRLF (required by spec)
        trimmed = trimmed.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
        return trimmed;
    }

    // Unfolds continuation lines (RFC 5545 3.1 line folding)
    private static string UnfoldLines(string ics)
    {
        // Removes the line break and the single space or tab that starts a continuation:
        // "DESCRIPTION:long\r\n text" becomes "DESCRIPTION:longtext".
        return Regex.Replace(ics, @"\r?\n[ \t]", "");
    }

    private static string? ExtractField(string block, string fieldName)
    {
        // Without Multiline, "^" matches only at the block start, so other lines are found after
        // "\n". Parameters such as ";VALUE=DATE" or a TZID are skipped, the first occurrence wins,
        // and Trim drops the "\r".
        var m = Regex.Match(block, @"(?:^|\n)" + fieldName + @"(?:;[^\r\n:]*)?:([^\r\n]*)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static string UnescapeIcsText(string? text)
    {
        // Null and empty both give an empty string, so the DTO text fields are never null.
        if (string.IsNullOrEmpty(text)) return "";
        // Reverses EscapeIcsText, also accepting the uppercase "\N" allowed by RFC 5545. Escaped
        // backslashes are held aside first, so one before an n is not read as a line break.
        return text
            .Replace("\\\\", "\0")
            .Replace("\\n", "\n")
            .Replace("\\N", "\n")
            .Replace("\\,", ",")
            .Replace("\\;", ";")
            .Replace("\0", "\\");
    }

    private static (string startIso, string endIso, string display, string time, bool isAllDay) ParseDateTimes(string? startRaw, string? endRaw)
    {
        // A missing start gives the current time, shown as "All Day" with an end one hour later.
        if (string.IsNullOrWhiteSpace(startRaw))
        {
            var now = DateTime.UtcNow;
            return (now.ToString("o"), now.AddHours(1).ToString("o"), now.ToString("MMM dd, yyyy"), "All Day", true);
        }

        // Only the exact 8-character date form counts as all-day. The end value's shape does not
        // affect this choice.
        bool isAllDay = startRaw.Length == 8 && !startRaw.Contains('T');
        var start = ParseIcsDate(startRaw);
        var end = string.IsNullOrWhiteSpace(endRaw) ? null : ParseIcsDate(endRaw);

        if (!start.HasValue)
        {
            // An unreadable start gives placeholder display text instead of an error.
            return (DateTime.UtcNow.ToString("o"), DateTime.UtcNow.ToString("o"), "Scheduled Date", "Time TBD", false);
        }

        var s = start.Value;
        // A missing or unreadable end defaults to one day after the start for an all-day event or
        // one hour after it otherwise. For "20260915T090000Z" with no end, the displayed time is
        // "09:00 AM - 10:00 AM".
        var e = end ?? (isAllDay ? s.AddDays(1) : s.AddHours(1));

        var dispDate = s.ToString("ddd, MMM dd, yyyy");
        var dispTime = isAllDay ? "All Day" : $"{s:hh:mm tt} - {e:hh:mm tt}";

        return (s.ToString("o"), e.ToString("o"), dispDate, dispTime, isAllDay);
    }

    private static DateTime? ParseIcsDate(string val)
    {
        val = val.Trim();
        string[] formats = new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss" };
        // A value ending in Z is read as UTC and kept as UTC. Others, including floating and TZID
        // times, keep the clock time exactly as written.
        if (DateTime.TryParseExact(val, formats, CultureInfo.InvariantCulture, val.EndsWith("Z") ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.None, out var dt))
            return dt;
        // Last resort: the general parser with the current culture, for inputs outside the listed
        // formats.
        if (DateTime.TryParse(val, out var fallback))
            return fallback;
        return null;
    }

    private static bool IsWebSearchPrompt(string prompt)
    {
        // Plain substring checks, so "findings" matches "find" and any mention of "calendar" or
        // "schedule" turns search on.
        var lower = prompt.ToLowerInvariant();
        return lower.Contains("search") || lower.Contains("online") || lower.Contains("find") ||
               lower.Contains("schedule") || lower.Contains("fixtures") || lower.Contains("calendar") ||
               lower.Contains("holidays") || lower.Contains("world cup") || lower.Contains("grand prix") ||
               lower.Contains("tournament") || lower.Contains("events in");
    }

    private static string ExtractSearchQuery(string prompt)
    {
        // Removes command phrases wherever they appear, case-insensitively and on word boundaries.
        // "Search for F1 race times and create ics" becomes "F1 race times", and if nothing is
        // left the prompt is used unchanged.
        var q = Regex.Replace(prompt, @"(?i)\b(search online for|search for|search|find online|find|create an ics file for|create ics for|prepare ics for|generate calendar for|and make an ics|and create ics)\b", "").Trim();
        return string.IsNullOrWhiteSpace(q) ? prompt : q;
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Drops characters that are invalid in file names on the current platform, plus spaces and
        // colons.
        var clean = new string(name.Where(c => !invalid.Contains(c) && c != ' ' && c != ':').ToArray());
        return string.IsNullOrWhiteSpace(clean) ? "calendar.ics" : clean;
    }

    private static string BuildSystemPrompt(string timezone)
    {
        // In this verbatim interpolated string, doubled quotes and braces are escapes, so the
        // model sees "{date}" among the forbidden examples. The timezone and the current UTC time
        // are interpolated into the rules.
        return $@"You are a World-Class Calendar & Schedule Intelligence Engine for PolyDB Studio.
Your specialty is converting search data, user schedules, event agendas, sporting fixtures, public holidays, and recurring meetings into valid, production-ready RFC 5545 (.ics) calendars.

STRICT DATE FORMAT CONTRACT (violations will be rejected):
- All-day dates: EXACTLY 8 digits, format YYYYMMDD. Example: DTSTART;VALUE=DATE:20260915
- Timed events (UTC): format YYYYMMDDTHHMMSSZ. Example: DTSTART:20260915T090000Z
- NEVER write placeholder text, type names, code, or anything that is not a real date into DTSTART/DTEND.
  FORBIDDEN examples: ""<class 'datetime.date'>"", ""{{date}}"", ""YYYYMMDD"", ""TBD"", ""null"".
- Every DTSTART/DTEND must be a concrete, resolved calendar date for a specific day.
- For all-day events DTEND is EXCLUSIVE (the day after the last day).
- Every event MUST have: UID (unique), DTSTAMP (UTC), DTSTART, DTEND, SUMMARY.

Rules:
1. Always output complete, fully valid RFC 5545 format starting with BEGIN:VCALENDAR and ending with END:VCALENDAR.
2. Set VERSION:2.0, PRODID:-//PolyDB Studio//AI Calendar Assistant//EN, and CALSCALE:GREGORIAN.
3. Include X-WR-CALNAME and X-WR-TIMEZONE:{timezone}.
4. For every event, generate a clean VEVENT block with:
   - Unique UID: e.g. <random-guid>@polydbstudio.local
   - DTSTAMP: Current UTC timestamp (e.g. {DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'})
   - DTSTART and DTEND: Accurate start and end timestamps per the DATE FORMAT CONTRACT above.
   - SUMMARY: Concise, readable event title (e.g. 'Bahrain Grand Prix - Race').
   - LOCATION: Venue/city/circuit if known (e.g. 'Bahrain International Circuit, Sakhir').
   - DESCRIPTION: Detailed informative summary, agenda, or notes.
   - RRULE: If event is recurring (e.g. FREQ=WEEKLY;BYDAY=MO).
   - VALARM: Include a standard 15-min or 30-min reminder popup if appropriate.
5. If grounded search results are provided above, extract exact dates, rounds, locations, and match times faithfully.
6. Escape text per RFC 5545: commas as '\,', semicolons as '\;', newlines as '\n' inside SUMMARY/DESCRIPTION/LOCATION.
7. Use CRLF line endings. Never use markdown code blocks, backticks, or intro/outro explanations.
8. Output ONLY the raw .ics content starting with BEGIN:VCALENDAR.";
    }
}
