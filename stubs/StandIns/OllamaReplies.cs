// Stands in for the language model behind an Ollama server: the answer to each prompt the program
// sends, told apart by its system prompt and computed from the user message, in the form that the
// program's parser for that job reads (bare SQL, marker blocks, markdown, JSON, "SQL:" answers,
// VCALENDAR text). Anything else gets the reply of the settings probe (see Program.cs).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class OllamaReplies
{
    /// <summary>
    /// A real Ollama model writes a reply to any prompt, but this one only looks for the fixed
    /// phrases below in the system prompt. It tests them case-sensitively and in this order, so the
    /// first phrase found picks the job, and it returns null when none is found.
    /// </summary>
    public static string? Reply(string system, string user)
    {
        bool Is(string s) => system.Contains(s, StringComparison.Ordinal);
        if (Is("who fixes broken SQL")) return Fix(Schema.Parse(user), user);
        // A model reads the whole prompt, but this job reads only the REQUEST section and the
        // SCHEMA block. A request with "how many", "count" or "number of" gets a COUNT(*) of the
        // table it names, or of the first table. Any other request gets that table's named columns
        // with a row limit of 50.
        if (Is("production-quality SQL statement")) { var s = Schema.Parse(user); return s.Select(Section(user, "REQUEST")).Sql; }
        if (Is("embedded in a data exploration tool")) return Chat(Schema.Parse(user), Section(user, "USER QUESTION"));
        if (Is("database performance expert")) return Optimize(Schema.Parse(user), Section(user, "QUERY"));
        if (Is("database performance analyst")) return Explain(Schema.Parse(user), Section(user, "QUERY"));
        if (Is("You are a technical writer")) return Document(Schema.Parse(user));
        if (Is("database migration reviewer")) return Review(user);
        if (Is("backup reliability analyst")) return Backups(user);
        if (Is("You design SQL dashboard pages")) return Page(Schema.Parse(user), Section(user, "REQUEST"));
        if (Is("You design SQL dashboard cards")) return Card(Schema.Parse(user), Section(user, "REQUEST"));
        if (Is("creates interactive dashboard widgets")) return Widget(user);
        if (Is("maintains and updates PolyWidget")) return ModifyWidget(user);
        if (Is("Calendar & Schedule Intelligence Engine")) return Calendar(system, user);
        if (Is("iCalendar (RFC 5545) editor")) return ModifyCalendar(user);
        return null;
    }

    /// <summary>The lines after "HEADER:" up to the next blank line.</summary>
    static string Section(string text, string header)
    {
        var m = Regex.Match(text, "^" + Regex.Escape(header) + @":\r?\n([\s\S]*?)(?:\r?\n\r?\n|\z)", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    static HashSet<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();

    // ---- SQL jobs ----

    static string Chat(Schema s, string question)
    {
        var (sql, t, cols) = s.Select(question);
        return $"Here are {string.Join(", ", cols)} from {t.FullName}, ordered by {cols[0]}.\nSQL:\n{sql}";
    }

    /// <summary>Replaces the name the database error complains about with the nearest schema name.</summary>
    static string Fix(Schema s, string user)
    {
        var sql = Section(user, "ORIGINAL_SQL");
        var m = Regex.Match(Section(user, "ERROR_FROM_DATABASE"), @"(?:no such (?:column|table):\s*|(?:column|relation|table) ""|Unknown column ')([\w.]+)", RegexOptions.IgnoreCase);
        var explanation = "The error names no unknown table or column, so the statement is unchanged.";
        if (m.Success && s.Tables.Count > 0)
        {
            var bad = m.Groups[1].Value.Split('.').Last();
            // A model may rewrite the whole statement, but this only swaps the one name quoted by
            // the error for the schema table or column name at the least edit distance, and the
            // first one listed wins a tie. For example, "nmae" against "name" costs 2, because
            // Distance counts two swapped letters as two substitutions.
            var best = s.Tables.SelectMany(t => t.Cols.Select(c => c.Name).Append(t.Name)).MinBy(n => Distance(bad.ToLowerInvariant(), n.ToLowerInvariant()))!;
            sql = Regex.Replace(sql, @"\b" + Regex.Escape(bad) + @"\b", s.Q(best));
            explanation = $"`{bad}` is not in the schema; the nearest name there is `{best}`.";
        }
        return $"FIXED_SQL_BEGIN\n{sql}\nFIXED_SQL_END\nEXPLANATION\n{explanation}";
    }

    static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    static string Optimize(Schema s, string sql)
    {
        var opt = Regex.Replace(sql.Trim().TrimEnd(';'), @"\s+", " ");
        var notes = new List<string>();
        var tables = s.Used(opt);
        if (tables.Count == 1 && Regex.IsMatch(opt, @"select\s+\*", RegexOptions.IgnoreCase))
        {
            opt = Regex.Replace(opt, @"(?i)select\s+\*", "SELECT " + string.Join(", ", tables[0].Cols.Select(c => s.Q(c.Name))));
            notes.Add($"- Lists the columns of `{tables[0].FullName}` instead of `*`.");
        }
        notes.AddRange(Unindexed(s, opt).Select(x => $"- Filters on `{x}`, which no index covers: consider an index on it."));
        if (notes.Count == 0) notes.Add("- The query is already in its simplest form; only whitespace was normalised.");
        return $"OPTIMIZED_SQL_BEGIN\n{opt}\nOPTIMIZED_SQL_END\nEXPLANATION\n{string.Join("\n", notes)}";
    }

    /// <summary>table.column pairs named after WHERE that are not the first column of an index or the key.</summary>
    static IEnumerable<string> Unindexed(Schema s, string sql)
    {
        var where = Regex.Match(sql, @"\bwhere\b([\s\S]*)", RegexOptions.IgnoreCase);
        if (!where.Success) return [];
        var words = Words(where.Groups[1].Value);
        return s.Used(sql).SelectMany(t => t.Cols.Where(c => words.Contains(c.Name.ToLowerInvariant()) && !c.Pk
            && !t.Indexes.Any(i => i.Cols.FirstOrDefault()?.Equals(c.Name, StringComparison.OrdinalIgnoreCase) == true))
            .Select(c => t.Name + "." + c.Name));
    }

    static string Explain(Schema s, string sql)
    {
        var tables = s.Used(sql);
        var words = Words(sql);
        var sb = new StringBuilder("## What the query does\n");
        sb.AppendLine($"A {sql.Trim().Split(' ', '\n')[0].ToUpperInvariant()} statement reading {(tables.Count == 0 ? "no table of the schema" : string.Join(", ", tables.Select(t => $"`{t.FullName}`")))}.");
        sb.AppendLine("\n## Tables, columns and indexes");
        foreach (var t in tables)
        {
            var cols = t.Cols.Where(c => words.Contains(c.Name.ToLowerInvariant())).Select(c => c.Name).ToList();
            sb.AppendLine($"- `{t.FullName}`: columns {(cols.Count == 0 ? "all (`*`)" : string.Join(", ", cols))}; indexes {(t.Indexes.Count == 0 ? "none" : string.Join(", ", t.Indexes.Select(i => $"{i.Name} ({string.Join(", ", i.Cols)})")))}");
        }
        sb.AppendLine("\n## Performance");
        var notes = Unindexed(s, sql).Select(x => $"- `{x}` is filtered without an index.").ToList();
        if (!words.Contains("where")) notes.AddRange(tables.Select(t => $"- No WHERE clause: every row of `{t.FullName}` is read."));
        if (words.Contains("limit") || words.Contains("top")) notes.Add("- The row limit keeps the result small.");
        sb.AppendLine(notes.Count == 0 ? "- No obvious concern." : string.Join("\n", notes));
        return sb.ToString();
    }

    static string Document(Schema s)
    {
        var sb = new StringBuilder($"# Data dictionary ({s.Kind})\n");
        foreach (var t in s.Tables)
        {
            sb.AppendLine($"\n## {t.FullName}\nStores {t.Name} records ({t.Cols.Count} columns).\n");
            sb.AppendLine("| Column | Type | Nullable | Primary key |\n|---|---|---|---|");
            foreach (var c in t.Cols) sb.AppendLine($"| {c.Name} | {c.Type} | {(c.NotNull ? "no" : "yes")} | {(c.Pk ? "yes" : "")} |");
            foreach (var i in t.Indexes) sb.AppendLine($"\n- Index {i.Name}{(i.Unique ? " (unique)" : "")}: {string.Join(", ", i.Cols)}");
            foreach (var f in t.Fks) sb.AppendLine($"- Foreign key {f}");
        }
        if (s.Views.Count > 0) sb.AppendLine("\n## Views\n" + string.Join("\n", s.Views.Select(v => "- " + v)));
        return sb.ToString();
    }

    static string Review(string user)
    {
        var diffs = Regex.Matches(Section(user, "DIFFS"), @"^\s*\[(\w+) (\w+)\] (\S+)(?: - (.*))?$", RegexOptions.Multiline);
        var script = Regex.Match(user, @"GENERATED SCRIPT \(dialect (\w+)\):\n([\s\S]*)\n\nReview it:");
        int Count(string action) => diffs.Count(d => d.Groups[2].Value == action);
        var sb = new StringBuilder("## Summary\n");
        sb.AppendLine($"{diffs.Count} differences: {Count("Add")} to add, {Count("Remove")} to remove, {Count("Modify")} to modify. " +
            $"The {script.Groups[1].Value} script has {script.Groups[2].Value.Count(c => c == ';')} statements.");
        sb.AppendLine("\n## Risks");
        var risks = diffs.Where(d => d.Groups[2].Value != "Add").Select(d => d.Groups[2].Value == "Remove"
            ? $"- Dropping {d.Groups[1].Value.ToLowerInvariant()} `{d.Groups[3].Value}` loses what it holds."
            : $"- Changing {d.Groups[1].Value.ToLowerInvariant()} `{d.Groups[3].Value}` ({d.Groups[4].Value}) may fail on existing rows.").ToList();
        sb.AppendLine(risks.Count == 0 ? "- Nothing is dropped or changed; the script only adds objects." : string.Join("\n", risks));
        sb.AppendLine("\n## Recommendations");
        if (Count("Remove") > 0) sb.AppendLine("- Back up the target before running the drops, and run them last.");
        sb.AppendLine("- Run the script in a transaction on a copy of the target first.");
        return sb.ToString();
    }

    static string Backups(string user)
    {
        var runs = Regex.Matches(user, @"^- (.+?) \((\w+)\) status=(\w+) .*?(?: error=(.*))?$", RegexOptions.Multiline);
        var ok = runs.Count(r => r.Groups[3].Value == "Succeeded");
        var failed = runs.Where(r => r.Groups[3].Value == "Failed").ToList();
        var rate = runs.Count == 0 ? 0 : 100.0 * ok / runs.Count;
        var sb = new StringBuilder("## Overall health\n");
        sb.AppendLine($"{ok} of {runs.Count} runs succeeded (success rate {rate.ToString("0.#", CultureInfo.InvariantCulture)}%); {failed.Count} failed.");
        sb.AppendLine("\n## Problem patterns");
        var byConnector = failed.GroupBy(r => $"{r.Groups[1].Value} ({r.Groups[2].Value})").ToList();
        sb.AppendLine(byConnector.Count == 0 ? "- No failed runs." : string.Join("\n", byConnector.Select(g =>
            $"- {g.Key}: {g.Count()} failed run(s); last error: {g.First().Groups[4].Value}")));
        sb.AppendLine("\n## Recommendations");
        sb.AppendLine(byConnector.Count == 0 ? "- Keep the current schedule and retention." : string.Join("\n", byConnector.Select(g => $"- Fix the cause above for {g.Key} and run a manual backup to confirm.")));
        return sb.ToString();
    }

    static string Page(Schema s, string request)
    {
        var named = s.Named(request);
        var cards = s.Tables.OrderBy(t => t == named ? 0 : 1).Take(8).Select(t =>
        {
            var label = (t.Cols.FirstOrDefault(c => !c.Pk && Regex.IsMatch(c.Type, "char|text", RegexOptions.IgnoreCase))
                ?? t.Cols.FirstOrDefault(c => !c.Pk) ?? t.Cols[0]).Name;
            return new { title = $"{t.Name} by {label}", sql = s.Limit($"SELECT {s.Q(label)}, COUNT(*) AS total FROM {s.Ref(t)} GROUP BY {s.Q(label)} ORDER BY total DESC", 10), chartType = "bar" };
        }).ToList();
        return JsonSerializer.Serialize(new { name = Title(request), description = $"Row counts of {cards.Count} tables, {named?.Name ?? "all tables"} first.", cards });
    }

    static string Card(Schema s, string request)
    {
        var (sql, t, _) = s.Select(request);
        return JsonSerializer.Serialize(new { title = Title(request), sql, chartType = sql.Contains("COUNT(*)") ? "stat" : "table" });
    }

    static string Title(string text) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(string.Join(' ', Regex.Matches(text, @"[\w'-]+").Take(5).Select(m => m.Value)).ToLowerInvariant());

    // ---- Widgets ----

    static string Js(string s) => JsonSerializer.Serialize(s);

    static string Widget(string user)
    {
        var request = Regex.Match(user, @"requirement:\n(.*)").Groups[1].Value.Trim();
        var template = Regex.Match(user, @"Preferred template/kind: (.+)").Groups[1].Value.Trim();
        var title = Title(request);
        // A model can build any widget, but this one only makes two kinds, both sized 4 by 3. It
        // makes a clock when the template is "clock" or the requirement has the word clock or
        // time, and otherwise a text widget showing the requirement.
        var clock = template == "clock" || Words(request).Overlaps(["clock", "time"]);
        var body = clock
            ? "  function tick() { p.textContent = new Date().toLocaleTimeString(); }\n  tick(); setInterval(tick, 1000);\n"
            : "  p.textContent = cfg.text || " + Js(request) + ";\n";
        var source = "PolyWidget.on('init', function (e) {\n  var cfg = e.config || {};\n  var root = document.getElementById('root');\n" +
            "  root.innerHTML = '<h3></h3><p></p>';\n  root.querySelector('h3').textContent = cfg.title || " + Js(title) + ";\n" +
            "  var p = root.querySelector('p');\n" + body + "  PolyWidget.setHeight(root.scrollHeight + 16);\n});";
        return JsonSerializer.Serialize(new
        {
            title, kind = "js", tone = clock ? "sky" : "violet", icon = clock ? "fa-solid fa-clock" : "fa-solid fa-shapes", w = 4, h = 3, source,
            configJson = JsonSerializer.Serialize(new { title }),
            explanation = $"A {(clock ? "clock" : "text")} widget titled '{title}'{(template == "" ? "" : $" (template {template})")} showing {(clock ? "the current time" : "the requirement text")}.",
        });
    }

    /// <summary>Understands: "X is not defined" (fixes the misspelt global), a new title, a colour.</summary>
    static string ModifyWidget(string user)
    {
        var req = user[(user.LastIndexOf("Requested modifications:\n", StringComparison.Ordinal) + 25)..].Trim();
        var cfgAt = user.LastIndexOf("\n\nCurrent config JSON:\n", StringComparison.Ordinal);
        var srcEnd = cfgAt >= 0 ? cfgAt : user.LastIndexOf("\n\nRequested modifications:", StringComparison.Ordinal);
        var source = user["Current widget source:\n".Length..srcEnd];
        JsonObject cfg;
        try { cfg = JsonNode.Parse(user[(cfgAt + 23)..user.LastIndexOf("\n\nRequested", StringComparison.Ordinal)]) as JsonObject ?? []; }
        catch (Exception) { cfg = []; }
        var done = new List<string>();

        // Only three kinds of change are understood: a "X is not defined" error, a new title and a
        // background colour. The error is fixed by swapping in the closest of seven known globals
        // by edit distance. Any other request leaves the source as it was.
        var undefinedName = Regex.Match(req, @"(\w+) is not defined");
        if (undefinedName.Success)
        {
            var bad = undefinedName.Groups[1].Value;
            var good = new[] { "PolyWidget", "document", "window", "console", "Math", "Date", "JSON" }.MinBy(n => Distance(bad, n))!;
            source = Regex.Replace(source, @"\b" + bad + @"\b", good);
            done.Add($"replaced the undefined `{bad}` with `{good}`");
        }
        var title = Regex.Match(req, @"(?:title|rename(?: it)?)\s+(?:to\s+)?[""']?(.+?)[""']?(?:\s+and\s|\s*$)", RegexOptions.IgnoreCase);
        if (title.Success)
        {
            var old = cfg["title"]?.GetValue<string>();
            if (old != null) source = source.Replace(Js(old), Js(title.Groups[1].Value));
            cfg["title"] = title.Groups[1].Value;
            done.Add($"set the title to '{title.Groups[1].Value}'");
        }
        var colour = Regex.Match(req, @"(?:colou?r|background)\s+(?:to\s+)?(#?\w+)", RegexOptions.IgnoreCase);
        if (colour.Success)
        {
            source += "\ndocument.body.style.background = " + Js(colour.Groups[1].Value) + ";";
            done.Add($"set the background to {colour.Groups[1].Value}");
        }
        return JsonSerializer.Serialize(new
        {
            title = cfg["title"]?.GetValue<string>() ?? "Updated Widget", kind = "js", tone = "violet", icon = "fa-solid fa-shapes", w = 4, h = 3,
            source, configJson = cfg.ToJsonString(),
            explanation = done.Count == 0 ? $"Found nothing to change for: {req}" : "I " + string.Join(", ", done) + ".",
        });
    }

    // ---- Calendars ----

    record Ev(string Summary, DateTime Start, DateTime? End, bool Timed);

    const string Month = "jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?";
    static readonly Regex DateRx = new(@"\b(?:(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})|(?<d>\d{1,2})(?:st|nd|rd|th)? (?<mn>" + Month + @")(?:,? (?<y>\d{4}))?|(?<mn>" + Month +
        @") (?<d>\d{1,2})(?:st|nd|rd|th)?(?:,? (?<y>\d{4}))?)\b(?:[ T](?:at )?(?<t>\d{1,2}:\d{2}))?", RegexOptions.IgnoreCase);
    const string Stop = @"^(?:add|create|insert|schedule|an?|the|event|called|named)\b\s*|\s*\b(?:on|from|at|runs|starts|begins|is|are|between|held|the)$";

    /// <summary>The events of every date a text names: one a date, or one a "date to date" span; the summary is
    /// the clause before the date. A date without a year takes the first year of its clause, then of its paragraph.</summary>
    static List<Ev> Events(string text)
    {
        // A model reads dates in any wording, but only the forms DateRx accepts are found here:
        // 2025-05-05, 5th May 2025 or May 5, 2025, each with an optional time such as at 09:30.
        // For example, the clause "Conference 5 May to 7 May 2025" gives one all-day event named
        // Conference from 5 May up to, but not including, 8 May.
        var list = new List<Ev>();
        foreach (var para in Regex.Split(text, @"\r?\n\s*\r?\n"))
        {
            var paraYear = Regex.Match(para, @"\b20\d\d\b");
            foreach (var clause in Regex.Split(para, @"[;\n]|,(?!\s?\d{4})|\.\s| and "))
            {
                var ms = DateRx.Matches(clause);
                if (ms.Count == 0) continue;
                var year = Regex.Match(clause, @"\b20\d\d\b") is { Success: true } cy ? cy.Value : paraYear.Success ? paraYear.Value : DateTime.UtcNow.Year.ToString();
                var summary = clause[..ms[0].Index].Trim();
                while (Regex.IsMatch(summary, Stop, RegexOptions.IgnoreCase)) summary = Regex.Replace(summary, Stop, "", RegexOptions.IgnoreCase).Trim();
                if (summary == "") summary = "Event";
                DateTime At(Match m)
                {
                    var month = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value)
                        : DateTime.ParseExact(m.Groups["mn"].Value[..3], "MMM", CultureInfo.InvariantCulture).Month;
                    var d = new DateTime(int.Parse(m.Groups["y"].Success ? m.Groups["y"].Value : year), month, int.Parse(m.Groups["d"].Value));
                    return m.Groups["t"].Success ? d + TimeSpan.Parse(m.Groups["t"].Value) : d;
                }
                if (ms.Count == 2 && Regex.IsMatch(clause[(ms[0].Index + ms[0].Length)..ms[1].Index], @"^\s*(?:to|until|through|-)\s*$"))
                    list.Add(new Ev(summary, At(ms[0]), At(ms[1]).AddDays(1), false));
                else
                    list.AddRange(ms.Select(m => new Ev(summary, At(m), null, m.Groups["t"].Success)));
            }
        }
        return list;
    }

    static string Esc(string s) => s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,");

    static string VEvent(Ev e)
    {
        string Prop(string name, DateTime d) => e.Timed ? $"{name}:{d:yyyyMMdd'T'HHmmss'Z'}" : $"{name};VALUE=DATE:{d:yyyyMMdd}";
        return string.Join("\r\n", "BEGIN:VEVENT", $"UID:{Guid.NewGuid():N}@standin.local", $"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}",
            Prop("DTSTART", e.Start), Prop("DTEND", e.End ?? (e.Timed ? e.Start.AddHours(1) : e.Start.AddDays(1))), "SUMMARY:" + Esc(e.Summary), "END:VEVENT");
    }

    static string Calendar(string system, string user)
    {
        var request = Regex.Match(user, @"User Request:\n([\s\S]*?)(?:\nCalendar Name to use:|\n\nOutput ONLY)").Groups[1].Value.Trim();
        var search = Regex.Match(user, @"--- ONLINE SEARCH CONTEXT[^\n]*\n([\s\S]*?)\n-{20,}").Groups[1].Value;
        var name = Regex.Match(user, @"Calendar Name to use: (.+)") is { Success: true } n ? n.Groups[1].Value.Trim() : Title(request);
        var tz = Regex.Match(system, @"X-WR-TIMEZONE:([\w/+-]+)").Groups[1].Value;
        var kept = Regex.Matches(user, @"BEGIN:VEVENT[\s\S]*?END:VEVENT").Select(m => m.Value);
        // Unlike a model, this keeps every VEVENT block of the prompt as it is and only appends
        // events for the dates found in the search context and the request. Apart from those
        // dates, it reads only the calendar name and the time zone.
        var events = kept.Concat(Events(search + "\n\n" + request).Select(VEvent));
        return string.Join("\r\n", new[] { "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Stand-in//Calendar//EN", "CALSCALE:GREGORIAN",
            "X-WR-CALNAME:" + Esc(name), "X-WR-TIMEZONE:" + tz }.Concat(events).Append("END:VCALENDAR")) + "\r\n";
    }

    /// <summary>Understands: delete/remove X, rename X to Y, move X to DATE; otherwise adds the events of the dates named.</summary>
    static string ModifyCalendar(string user)
    {
        var ics = Regex.Match(user, @"BEGIN:VCALENDAR[\s\S]*END:VCALENDAR").Value;
        var req = Regex.Match(user, @"Modification Instructions:\r?\n([\s\S]*?)\r?\n\r?\nGenerate").Groups[1].Value.Trim();
        var blocks = Regex.Matches(ics, @"BEGIN:VEVENT[\s\S]*?END:VEVENT").Select(m => m.Value).ToList();
        var head = ics[..(blocks.Count > 0 ? ics.IndexOf("BEGIN:VEVENT", StringComparison.Ordinal) : ics.LastIndexOf("END:VCALENDAR", StringComparison.Ordinal))].TrimEnd();
        bool Has(string block, string what) => Regex.Match(block, @"^SUMMARY:(.*)$", RegexOptions.Multiline).Groups[1].Value.Contains(what.Trim(), StringComparison.OrdinalIgnoreCase);

        Match m;
        // Only one change is made per request: the first of delete, rename or move whose pattern
        // matches the whole instruction. Events are chosen by a case-insensitive substring of
        // their SUMMARY. Any other instruction adds the events of the dates it names instead.
        if ((m = Regex.Match(req, @"^(?:delete|remove|cancel|drop)\s+(?:the\s+)?(.+?)(?:\s+events?)?\.?$", RegexOptions.IgnoreCase)).Success)
            blocks.RemoveAll(b => Has(b, m.Groups[1].Value));
        else if ((m = Regex.Match(req, @"^rename\s+(?:the\s+)?(.+?)\s+to\s+(.+?)\.?$", RegexOptions.IgnoreCase)).Success)
            blocks = blocks.Select(b => Has(b, m.Groups[1].Value) ? Regex.Replace(b, @"^SUMMARY:[^\r\n]*", "SUMMARY:" + Esc(m.Groups[2].Value).Replace("$", "$$"), RegexOptions.Multiline) : b).ToList();
        else if ((m = Regex.Match(req, @"^(?:move|reschedule)\s+(?:the\s+)?(.+?)\s+to\s+(.+)$", RegexOptions.IgnoreCase)).Success && Events(m.Groups[2].Value) is [var to, ..])
            blocks = blocks.Select(b => Has(b, m.Groups[1].Value)
                ? Regex.Replace(Regex.Replace(b, @"^DT(?:START|END)[;:].*\r?\n", "", RegexOptions.Multiline), @"^SUMMARY:", string.Join("\r\n",
                    VEvent(to with { Summary = "" }).Split("\r\n").Where(l => l.StartsWith("DTSTART") || l.StartsWith("DTEND"))) + "\r\nSUMMARY:", RegexOptions.Multiline)
                : b).ToList();
        else
            blocks.AddRange(Events(req).Select(VEvent));
        return string.Join("\r\n", blocks.Prepend(head).Append("END:VCALENDAR")) + "\r\n";
    }
}

/// <summary>The SCHEMA block of a prompt, as AiService and ChatService render it.</summary>
class Schema
{
    public record Col(string Name, string Type, bool Pk, bool NotNull);
    public record Index(string Name, bool Unique, List<string> Cols);
    public record Table(string FullName, string Name, List<Col> Cols, List<Index> Indexes, List<string> Fks);

    public string Kind = "";
    public List<Table> Tables = [];
    public List<string> Views = [];

    public static Schema Parse(string text)
    {
        var s = new Schema { Kind = Regex.Match(text, @"Database type: (\w+)").Groups[1].Value };
        Table? t = null;
        foreach (var line in text.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            Match m;
            if ((m = Regex.Match(line, @"^TABLE (\S+)$")).Success)
                s.Tables.Add(t = new Table(m.Groups[1].Value, m.Groups[1].Value.Split('.').Last(), [], [], []));
            else if (t != null && (m = Regex.Match(line, @"^  - (\S+) (.*?) ?\((.*)\)$")).Success)
                t.Cols.Add(new Col(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value.Contains("PK"), m.Groups[3].Value.Contains("not null")));
            else if (t != null && (m = Regex.Match(line, @"^  INDEX (\S+)( UNIQUE)? \((.*)\)$")).Success)
                t.Indexes.Add(new Index(m.Groups[1].Value, m.Groups[2].Success, m.Groups[3].Value.Split(", ").ToList()));
            else if (t != null && line.StartsWith("  FK ")) t.Fks.Add(line[5..]);
            else if (line.StartsWith("  VIEW ")) s.Views.Add(line[7..]);
        }
        return s;
    }

    /// <summary>A name quoted for this database when it isn't plain lower case.</summary>
    public string Q(string name) => Regex.IsMatch(name, "^[a-z_][a-z0-9_]*$") ? name : Kind switch
    {
        "MySql" or "MariaDb" => $"`{name}`",
        "SqlServer" => $"[{name}]",
        _ => $"\"{name}\"",
    };

    public string Ref(Table t) => string.Join('.', t.FullName.Split('.').Select(Q));

    public string Limit(string sql, int n) => Kind == "SqlServer" ? Regex.Replace(sql, "^SELECT ", $"SELECT TOP {n} ") : $"{sql} LIMIT {n}";

    static bool Same(string word, string name) => word == name || word + "s" == name || word == name + "s";

    /// <summary>The table a text names (the longest name when several), or null.</summary>
    public Table? Named(string text)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToList();
        return Tables.Where(t => words.Any(w => Same(w, t.Name.ToLowerInvariant()))).MaxBy(t => t.Name.Length);
    }

    /// <summary>The tables whose names appear as words in a statement.</summary>
    public List<Table> Used(string sql)
    {
        var words = Regex.Matches(sql.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();
        return Tables.Where(t => words.Contains(t.Name.ToLowerInvariant())).ToList();
    }

    /// <summary>
    /// A SELECT on the table the request names (else the first): the columns it names, plus any quoted
    /// word taken as a column as written, else all columns; COUNT(*) when it asks how many.
    /// </summary>
    public (string Sql, Table Table, List<string> Cols) Select(string request)
    {
        var t = Named(request) ?? Tables.FirstOrDefault() ?? throw new InvalidOperationException("The SCHEMA block lists no table.");
        var words = Regex.Matches(request.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();
        if (Regex.IsMatch(request, @"\b(how many|count|number of)\b", RegexOptions.IgnoreCase))
            return ($"SELECT COUNT(*) AS total FROM {Ref(t)}", t, ["total"]);
        var cols = t.Cols.Where(c => words.Any(w => Same(w, c.Name.ToLowerInvariant()))).Select(c => c.Name)
            .Concat(Regex.Matches(request, @"[""'`](\w+)[""'`]").Select(m => m.Groups[1].Value)).Distinct().ToList();
        if (cols.Count == 0) cols = t.Cols.Select(c => c.Name).ToList();
        var list = string.Join(", ", cols.Select(Q));
        return (Limit($"SELECT {list} FROM {Ref(t)} ORDER BY {Q(cols[0])}", 50), t, cols);
    }
}
