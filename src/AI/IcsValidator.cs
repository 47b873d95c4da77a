/*
 * Cleans up and checks iCalendar text, returning the repaired text, a validity flag, a list of
 * issues and an event count. ValidateAndRepair does the work in order: it cuts the text down to
 * the VCALENDAR block or wraps it in a new one, unfolds and splits it into lines, and adds missing
 * header properties. It then closes a cut-off last event and walks the lines, passing each VEVENT
 * body to RepairEvent. RepairEvent fixes UIDs, SUMMARY, DTSTAMP and the start/end dates. All
 * helpers record what they changed in one shared issue list, and the result is valid only if none
 * of those issues has severity "error".
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DbTools.AI;

// One problem found (or repaired) while checking an ICS calendar.
// Severity is "fixed" (something was repaired) or "error" (can't be fixed).
public record IcsValidationIssue(
    string Severity,
    string Code,
    string Message,
    string? EventUid = null);

// Result of validating + repairing ICS text.
public record IcsValidationResult(
    string RepairedIcs,
    bool IsValid,
    List<IcsValidationIssue> Issues,
    int EventCount);

// Pure ICS (RFC 5545) cleanup + validation. No AI / network / DB dependencies.
public static class IcsValidator
{
    /// <summary>
    /// Matches a line break followed by one space or tab, which is how iCalendar folds long lines.
    /// Removing the whole match rejoins the continuation onto the previous line.
    /// </summary>
    private static readonly Regex LineUnfoldRegex = new(@"\r?\n[ \t]", RegexOptions.Compiled);

    // Build a fallback VCALENDAR shell when input had no usable content.
    private static string BuildEmptyCalendar(string? name)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:-//PolyDB Studio//Validated Calendar//EN\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        // A null name falls back to "Calendar". EscapeText doubles backslashes before adding its
        // own escapes, so the backslashes it inserts are not doubled again.
        sb.Append("X-WR-CALNAME:").Append(EscapeText(name ?? "Calendar")).Append("\r\n");
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    // Wrap events in a new calendar shell when no VCALENDAR begin/end existed.
    private static string WrapOrphanEvents(string text, string? fallbackCalendarName, List<IcsValidationIssue> issues)
    {
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:-//PolyDB Studio//Validated Calendar//EN\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        if (!string.IsNullOrEmpty(fallbackCalendarName))
            sb.Append("X-WR-CALNAME:").Append(EscapeText(fallbackCalendarName)).Append("\r\n");
        // This path is reached only when no BEGIN:VCALENDAR was found. NO_EVENTS is one of only
        // two "error" codes in this class, so it makes the result invalid.
        if (!text.Contains("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
            issues.Add(new IcsValidationIssue("error", "NO_EVENTS", "No VEVENT blocks found in calendar content."));
        sb.Append(text.TrimEnd()).Append("\r\n");
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    // iCal text escaping for property values.
    private static string EscapeText(string s) =>
        (s ?? "")
            .Replace("\\", "\\\\")
            .Replace(";", "\\;")
            .Replace(",", "\\,")
            .Replace("\r\n", "\\n")
            .Replace("\n", "\\n");

    /// <summary>
    /// Always returns a calendar string, even for empty input. Input-level problems become issues
    /// rather than exceptions. EventCount is the number of END:VEVENT lines processed.
    /// </summary>
    public static IcsValidationResult ValidateAndRepair(string? rawIcs, string? fallbackCalendarName = null)
    {
        var issues = new List<IcsValidationIssue>();

        if (string.IsNullOrWhiteSpace(rawIcs))
        {
            // EMPTY is the other "error" code, so IsValid is false and EventCount is 0.
            issues.Add(new IcsValidationIssue("error", "EMPTY", "Calendar content is empty."));
            return new IcsValidationResult(BuildEmptyCalendar(fallbackCalendarName), false, issues, 0);
        }

        var text = rawIcs.Trim();
        // Trim treats a leading byte-order mark as a normal character, so it is removed here
        // separately.
        if (text.StartsWith('\uFEFF')) text = text[1..];

        // 1. Drop anything outside the VCALENDAR begin/end.
        var begin = text.IndexOf("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase);
        var end = text.LastIndexOf("END:VCALENDAR", StringComparison.OrdinalIgnoreCase);
        // A calendar cut short after its BEGIN:VCALENDAR gets its END:VCALENDAR, not a second wrapper.
        if (begin >= 0 && end < begin)
        {
            issues.Add(new IcsValidationIssue("fixed", "MISSING_END_VCALENDAR", "Added missing END:VCALENDAR."));
            // After this append, the END:VCALENDAR found below is the one just added. The slice in
            // the else branch then keeps everything from BEGIN:VCALENDAR to the end.
            text = text.TrimEnd() + "\r\nEND:VCALENDAR";
            end = text.Length - "END:VCALENDAR".Length;
        }
        // The repair above ensures end is at least begin whenever begin is found, so only input
        // with no BEGIN:VCALENDAR at all gets wrapped.
        if (begin < 0 || end < begin)
        {
            issues.Add(new IcsValidationIssue("fixed", "MISSING_WRAPPER",
                "Missing VCALENDAR wrapper - wrapped events in a new calendar."));
            text = WrapOrphanEvents(text, fallbackCalendarName, issues);
            begin = 0;
            end = text.Length - 1;
        }
        else
        {
            if (begin > 0)
                issues.Add(new IcsValidationIssue("fixed", "STRIPPED_CHATTER", "Removed text outside the VCALENDAR block."));
            // Keeps the text from the first BEGIN:VCALENDAR through the last END:VCALENDAR. Only
            // leading text is reported; text after the end marker is dropped without an issue.
            text = text[begin..(end + "END:VCALENDAR".Length)];
        }

        // 2. Unfold folded lines, normalize to CRLF.
        var unfolded = LineUnfoldRegex.Replace(text, "");
        // Any mix of CRLF, LF or CR becomes separate lines. Blank lines and trailing spaces are
        // dropped, and in practice the first line is always the BEGIN:VCALENDAR line.
        var lines = unfolded.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(l => l.TrimEnd('\r', '\n', ' '))
                            .Where(l => l.Length > 0)
                            .ToList();

        // 3. Ensure required calendar-level properties.
        EnsureHeaderProp(lines, "VERSION", "2.0", issues);
        // Each missing header property goes in at index 1, straight after BEGIN:VCALENDAR. If all
        // three are missing, the final order is CALSCALE, PRODID, VERSION, and the calendar name
        // added below lands ahead of them all.
        EnsureHeaderProp(lines, "PRODID", "-//PolyDB Studio//Validated Calendar//EN", issues);
        EnsureHeaderProp(lines, "CALSCALE", "GREGORIAN", issues);
        if (!lines.Any(l => l.StartsWith("X-WR-CALNAME:", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrEmpty(fallbackCalendarName))
        {
            InsertAfterHeader(lines, "X-WR-CALNAME:" + EscapeText(fallbackCalendarName!));
            issues.Add(new IcsValidationIssue("fixed", "MISSING_CALNAME", "Added X-WR-CALNAME."));
        }

        // 4. Process VEVENT blocks.
        var outLines = new List<string>();
        bool inEvent = false;
        var current = new List<string>();
        // One set is shared across all events, compared ignoring case, so a UID matching any
        // earlier event in the file counts as a duplicate.
        var seenUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int eventCount = 0;
        // A single UTC timestamp in iCalendar basic format is shared by every event given a
        // DTSTAMP in this run.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // A last event cut short (no END:VEVENT) is closed before END:VCALENDAR, the last line.
        if (lines.FindLastIndex(l => l.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
            > lines.FindLastIndex(l => l.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase)))
        {
            // The last line is END:VCALENDAR because of the slicing or wrapping above. Inserting
            // at Count-1 therefore closes the event just inside the calendar.
            lines.Insert(lines.Count - 1, "END:VEVENT");
            issues.Add(new IcsValidationIssue("fixed", "MISSING_END_VEVENT", "Added missing END:VEVENT to the last event."));
        }

        // Lines between BEGIN:VEVENT and END:VEVENT are buffered, including nested components such
        // as alarms. Everything else, such as header lines or time-zone blocks, is copied through
        // unchanged.
        foreach (var line in lines)
        {
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                inEvent = true;
                current.Clear();
            }
            else if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                inEvent = false;
                eventCount++;
                // RepairEvent edits the buffered lines in place before they are written back
                // between fresh BEGIN/END markers.
                RepairEvent(current, seenUids, stamp, issues);
                outLines.Add("BEGIN:VEVENT");
                outLines.AddRange(current);
                outLines.Add("END:VEVENT");
            }
            else if (inEvent)
            {
                current.Add(line);
            }
            else
            {
                outLines.Add(line);
            }
        }

        var sb = new StringBuilder();
        // Every line ends with CRLF. Long lines are not refolded, so they stay unfolded in the
        // output.
        foreach (var l in outLines) sb.Append(l).Append("\r\n");

        // "fixed" issues never affect validity; only "error" issues do.
        var hasErrors = issues.Any(i => i.Severity == "error");
        return new IcsValidationResult(sb.ToString(), !hasErrors, issues, eventCount);
    }

    /// <summary>
    /// Fixes run in this order: UID, SUMMARY, DTSTAMP, then dates. New properties are inserted
    /// before the first "SUMMARY:" line, and every issue is tagged with the event's final UID.
    /// </summary>
    private static void RepairEvent(List<string> ev, HashSet<string> seenUids, string stamp, List<IcsValidationIssue> issues)
    {
        // UID
        var uidIdx = FindIndex(ev, "UID");
        // Matches both "UID:" and parameterised "UID;..." lines. The value is whatever follows the
        // first colon, trimmed.
        var uid = uidIdx >= 0 ? SplitValue(ev[uidIdx]) : null;
        string eventUid;
        if (string.IsNullOrWhiteSpace(uid))
        {
            // The generated value is "repaired-" plus 32 hex digits plus the local domain. Only a
            // blank or absent UID takes this path.
            eventUid = $"repaired-{Guid.NewGuid():N}@polydb.local";
            if (uidIdx >= 0) ev[uidIdx] = "UID:" + eventUid;
            else ev.Insert(InsertPos(ev), "UID:" + eventUid);
            issues.Add(new IcsValidationIssue("fixed", "INVALID_UID",
                "Event had a missing or malformed UID - generated a unique one.", eventUid));
        }
        else
        {
            eventUid = uid!.Trim();
            if (!seenUids.Add(eventUid))
            {
                // An 8-hex-digit GUID prefix is appended, so a second "abc" becomes something like
                // "abc-1a2b3c4d".
                eventUid = eventUid + "-" + Guid.NewGuid().ToString("N")[..8];
                ev[uidIdx] = "UID:" + eventUid;
                issues.Add(new IcsValidationIssue("fixed", "DUPLICATE_UID",
                    "Duplicate UID replaced with a unique one.", eventUid));
            }
        }

        // SUMMARY
        var summaryIdx = FindIndex(ev, "SUMMARY");
        var summary = summaryIdx >= 0 ? SplitValue(ev[summaryIdx]) : null;
        if (string.IsNullOrWhiteSpace(summary))
        {
            if (summaryIdx >= 0) ev[summaryIdx] = "SUMMARY:Untitled Event";
            else ev.Insert(InsertPos(ev), "SUMMARY:Untitled Event");
            issues.Add(new IcsValidationIssue("fixed", "MISSING_SUMMARY",
                "Event had no SUMMARY - set to 'Untitled Event'.", eventUid));
        }

        // DTSTAMP
        if (FindIndex(ev, "DTSTAMP") < 0)
        {
            // Every event fixed in one call gets the same stamp.
            ev.Insert(InsertPos(ev), "DTSTAMP:" + stamp);
            issues.Add(new IcsValidationIssue("fixed", "MISSING_DTSTAMP", "Added missing DTSTAMP.", eventUid));
        }

        // DTSTART / DTEND parse + repair
        var dsIdx = FindIndex(ev, "DTSTART");
        var deIdx = FindIndex(ev, "DTEND");
        // Parameters are not part of the value, so "DTSTART;TZID=...:20240101T090000" yields
        // "20240101T090000".
        var dsRaw = dsIdx >= 0 ? SplitValue(ev[dsIdx]) : null;
        var deRaw = deIdx >= 0 ? SplitValue(ev[deIdx]) : null;

        // Exactly eight digits means an all-day date. This is judged from DTSTART only, and even
        // an unparseable eight-digit value counts.
        var allDay = IsAllDayValue(dsRaw);
        var startOk = TryParseIcsDate(dsRaw, out var dtStart);
        var endOk = TryParseIcsDate(deRaw, out var dtEnd);

        if (!startOk)
        {
            if (endOk)
            {
                // An all-day start is placed one day before the end. A timed or absent start
                // copies the end exactly, giving a zero-length event.
                dtStart = allDay ? dtEnd!.Value.AddDays(-1) : dtEnd;
                issues.Add(new IcsValidationIssue("fixed", "INVALID_DTSTART",
                    $"DTSTART '{dsRaw}' was not a valid date - repaired from DTEND.", eventUid));
            }
            else
            {
                // UtcNow.Date keeps Kind Utc, so the repaired start is written as midnight with a
                // trailing Z.
                dtStart = DateTime.UtcNow.Date;
                issues.Add(new IcsValidationIssue("fixed", "INVALID_DTSTART",
                    $"DTSTART '{dsRaw}' was not a valid date - defaulted to today.", eventUid));
            }
            var newStartProp = FormatDateProp("DTSTART", dtStart!.Value, allDay);
            if (dsIdx >= 0) ev[dsIdx] = newStartProp; else ev.Insert(InsertPos(ev), newStartProp);
            dsRaw = SplitValue(newStartProp);
            startOk = true;
            // Re-reading the written value keeps allDay in step with the format FormatDateProp
            // actually used.
            allDay = IsAllDayValue(dsRaw);
        }

        if (!endOk && startOk)
        {
            // Startup is guaranteed true here, so this branch means DTEND was missing or
            // unparseable. The end becomes start plus one day (all-day) or one hour, keeping the
            // start's Kind.
            dtEnd = allDay ? dtStart!.Value.AddDays(1) : dtStart!.Value.AddHours(1);
            var newEndProp = FormatDateProp("DTEND", dtEnd!.Value, allDay);
            if (deIdx >= 0) ev[deIdx] = newEndProp; else ev.Insert(InsertPos(ev), newEndProp);
            issues.Add(new IcsValidationIssue("fixed", "MISSING_DTEND", "Added/derived missing DTEND.", eventUid));
        }
        else if (endOk && startOk && dtEnd!.Value < dtStart!.Value)
        {
            // An end equal to the start is kept; only a strictly earlier end is replaced, using
            // the same one-day or one-hour rule.
            dtEnd = allDay ? dtStart!.Value.AddDays(1) : dtStart!.Value.AddHours(1);
            var fixedEnd = FormatDateProp("DTEND", dtEnd!.Value, allDay);
            if (deIdx >= 0) ev[deIdx] = fixedEnd;
            issues.Add(new IcsValidationIssue("fixed", "INVERTED_DATES",
                "DTEND was before DTSTART - corrected.", eventUid));
        }
    }

    /// <summary>
    /// "2024-01-01 10:00" is rejected because it has a space and no T. "20240101T100000Z" passes
    /// because every character is a digit, T, Z, dash or colon.
    /// </summary>
    private static bool LooksLikeGarbage(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return true;
        var v = val.Trim();
        // A space with no 'T' or an angle bracket marks prose or markup, not a date.
        if (v.Contains('<') || (v.Contains(' ') && !v.Contains('T'))) return true;
        // must be only digits / TZ chars
        return !v.All(c => char.IsDigit(c) || c == 'T' || c == 'Z' || c == '-' || c == ':');
    }

    /// <summary>
    /// Returns the first line whose name matches, whether it is followed by a colon or by
    /// parameters, ignoring case.
    /// </summary>
    private static int FindIndex(List<string> lines, string propName) =>
        lines.FindIndex(l => l.StartsWith(propName + ":", StringComparison.OrdinalIgnoreCase)
                          || l.StartsWith(propName + ";", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the plain "SUMMARY:" form is an anchor. A SUMMARY line with parameters does not match,
    /// so new lines then go at the end.
    /// </summary>
    private static int InsertPos(List<string> lines)
    {
        // Insert before SUMMARY when present (typical order), else at the end.
        var idx = lines.FindIndex(l => l.StartsWith("SUMMARY:", StringComparison.OrdinalIgnoreCase));
        return idx >= 0 ? idx : lines.Count;
    }

    private static string? SplitValue(string line)
    {
        var colon = line.IndexOf(':');
        // Splitting at the first colon means any colon inside the value stays in the returned
        // text.
        return colon < 0 ? null : line[(colon + 1)..].Trim();
    }

    private static bool IsAllDayValue(string? raw) => !string.IsNullOrEmpty(raw) && raw.Length == 8
        && raw.All(char.IsDigit);

    private static bool TryParseIcsDate(string? val, out DateTime? parsed)
    {
        parsed = null;
        // The garbage check runs first, so text with letters, spaces or markup never reaches
        // TryParseExact.
        if (string.IsNullOrWhiteSpace(val) || LooksLikeGarbage(val!)) return false;
        var v = val.Trim();
        string[] formats =
        {
            "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd",
            "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd",
            "yyyyMMddHHmmss"
        };
        // Values ending in Z are kept in UTC; all others parse with no kind and FormatDateProp
        // writes them back as they are, without a Z.
        if (DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture,
            v.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal
                : DateTimeStyles.None,
            out var dt))
        {
            // Z values come back with Kind Utc; all others come back Unspecified. FormatDateProp
            // relies on this to decide whether to write a Z.
            parsed = dt;
            return true;
        }
        return false;
    }

    private static string FormatDateProp(string prop, DateTime dt, bool allDay)
    {
        // All-day values carry the VALUE=DATE parameter, so the date part read back is eight
        // digits and IsAllDayValue agrees with it.
        if (allDay)
            return prop + ";VALUE=DATE:" + dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // UTC values are written with a trailing Z; floating (or TZID) values stay unshifted, without one.
        return prop + ":" + dt.ToString(dt.Kind == DateTimeKind.Utc ? "yyyyMMdd'T'HHmmss'Z'" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the "PROP:" form is recognised. The issue code is built from the property name, for
    /// example MISSING_VERSION or EMPTY_PRODID.
    /// </summary>
    private static void EnsureHeaderProp(List<string> lines, string prop, string defaultValue, List<IcsValidationIssue> issues)
    {
        var idx = lines.FindIndex(l => l.StartsWith(prop + ":", StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
        {
            lines.Insert(FindHeaderInsertPos(lines), prop + ":" + defaultValue);
            issues.Add(new IcsValidationIssue("fixed", "MISSING_" + prop, $"Added missing {prop}."));
        }
        else if (string.IsNullOrWhiteSpace(SplitValue(lines[idx])))
        {
            lines[idx] = prop + ":" + defaultValue;
            issues.Add(new IcsValidationIssue("fixed", "EMPTY_" + prop, $"{prop} had no value - set to default."));
        }
    }

    private static int FindHeaderInsertPos(List<string> lines)
    {
        // Insert just after the BEGIN:VCALENDAR line.
        var pos = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase))
                break;
            // pos tracks the last line before the first BEGIN: line. With BEGIN:VCALENDAR at index
            // 0 the loop breaks at once and the method returns 1.
            pos = i;
        }
        return pos + 1;
    }

    /// <summary>
    /// Places the line at the same spot as the header defaults, ahead of any inserted earlier.
    /// </summary>
    private static void InsertAfterHeader(List<string> lines, string line) => lines.Insert(FindHeaderInsertPos(lines), line);
}
