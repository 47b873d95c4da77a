/*
 * Turns database metadata, schema differences, backup history and widget source into prompts for a
 * language model, then shapes the model's free-text replies into SQL, markdown or typed suggestion
 * objects. Operations that work on a connector first go through ResolveAsync, which loads the
 * connector and applies the owner-or-admin rule. They then open a schema provider and flatten the
 * schema into a size-capped text block. Each operation pairs a fixed system prompt with a user
 * prompt and makes at most one model call, except ModifyFullWidgetAsync, which can fall back to
 * GenerateFullWidgetAsync and so make a second call. The static helpers parse the replies,
 * tolerating code fences, stray prose and missing fields by filling defaults or throwing
 * InvalidOperationException with a user-facing message.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DbTools.Auth;
using DbTools.Backups;
using DbTools.Compare;
using DbTools.Compare.ScriptGenerators;
using DbTools.Connectors;
using DbTools.Providers;
using DbTools.QueryLab;
using System.Text.Json;

namespace DbTools.AI;

/// <summary>
/// All public methods pass their cancellation token to the model call, but the connector lookup and
/// the schema introspection are called without it. Only BackupInsightsAsync also passes it to the
/// database query.
/// </summary>
public class AiService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Handed to ProviderRegistry.Create together with each connector; this class uses it for
    /// nothing else.
    /// </summary>
    private readonly SshTunnelService _ssh;
    private readonly OllamaClient _ollama;
    /// <summary>
    /// The options value is read once, in the constructor. Only MaxPromptTokens is used here, to
    /// size the schema text.
    /// </summary>
    private readonly OllamaOptions _opt;

    public AiService(AppDbContext db, SshTunnelService ssh, OllamaClient ollama, IOptions<OllamaOptions> opt)
    {
        _db = db;
        _ssh = ssh;
        _ollama = ollama;
        _opt = opt.Value;
    }

    /// <summary>
    /// Loads a connector without change tracking and returns it only if the caller is in the admin
    /// role or created it. The lookup runs before the permission check, so an unknown id raises
    /// 'Connector not found.' for every caller, while another user's id raises
    /// UnauthorizedAccessException. Every caller leaves includeSsh at true, so the SshTunnel
    /// navigation is always loaded before the connector reaches ProviderRegistry.Create.
    /// </summary>
    private async Task<Connector> ResolveAsync(Guid id, HttpContext http, bool includeSsh = true)
    {
        var q = _db.Connectors.AsNoTracking();
        if (includeSsh) q = q.Include(c => c.SshTunnel);
        var c = await q.FirstOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("Connector not found.");
        var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
        if (!http.User.IsInRole("admin") && c.CreatedById != userId)
            throw new UnauthorizedAccessException("Not your connector.");
        return c;
    }

    // Render an introspected schema to a compact, LLM-friendly text block.
    private async Task<string> BuildSchemaPromptAsync(Connector c, IReadOnlyList<string>? schemas)
    {
        // The provider is disposed when this method returns, so it lives only for introspection
        // and is gone before any model call starts.
        await using var provider = ProviderRegistry.Create(c, _ssh);
        var schema = await provider.GetSchemaAsync(schemas);
        return RenderSchema(schema);
    }

    // Renders a full schema to the compact text block used across AI prompts.
    private string RenderSchema(DatabaseSchema schema)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Database type: {schema.DbKind}");
        var tables = schema.Tables.OrderBy(t => t.FullName).ToList();
        // The budget is a quarter of MaxPromptTokens, and each table block adds a quarter of its
        // character length. With MaxPromptTokens 8000 the budget is 2000: twenty 400-character
        // blocks reach exactly 2000 and are all listed, and a twenty-first pushes the total to
        // 2100 and ends the list. Math.Max keeps the budget at 1 or more when the setting is below
        // 4.
        var budgetChars = Math.Max(1, _opt.MaxPromptTokens / 4);
        int used = 0;
        sb.AppendLine($"Tables ({tables.Count}):");
        foreach (var t in tables)
        {
            var block = RenderTable(t);
            used += block.Length / 4;
            // The table that pushes the total over the cap is dropped, not cut short, so each
            // table listed is always complete; the first table is always listed. The note keeps
            // the full table count so the model knows some tables are missing.
            if (used > budgetChars && t != tables[0])
            {
                sb.AppendLine($"...({tables.Count} tables total, schema truncated)");
                break;
            }
            sb.AppendLine(block);
        }
        // Views are listed by name only, the first 50 in name order. They do not count against the
        // character budget, so they are added even after the table list was cut.
        if (schema.Views.Count > 0)
        {
            sb.AppendLine($"Views ({schema.Views.Count}):");
            foreach (var v in schema.Views.OrderBy(v => v.FullName).Take(50))
                sb.AppendLine($"  VIEW {v.FullName}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Renders one table as a header line plus one line per column, index and foreign key; a key
    /// column might appear as '  - id int (PK, not null, identity)'. Only an explicit false for
    /// IsNullable gives 'not null', and any other value is shown as 'null'. Default values are
    /// printed as stored, without quoting.
    /// </summary>
    private static string RenderTable(TableInfo t)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"TABLE {t.FullName}");
        foreach (var col in t.Columns)
        {
            var flags = new List<string>();
            if (col.IsPrimary) flags.Add("PK");
            if (col.IsNullable == false) flags.Add("not null"); else flags.Add("null");
            if (col.IsIdentity) flags.Add("identity");
            if (col.DefaultValue != null) flags.Add("default " + col.DefaultValue);
            sb.AppendLine($"  - {col.Name} {col.DataType} ({string.Join(", ", flags)})");
        }
        foreach (var ix in t.Indexes)
            sb.AppendLine($"  INDEX {ix.Name}{(ix.IsUnique ? " UNIQUE" : "")} ({string.Join(", ", ix.Columns)})");
        foreach (var fk in t.ForeignKeys)
            sb.AppendLine($"  FK {fk.Name}: {string.Join(", ", fk.Columns)} -> {fk.ReferencedTable}({string.Join(", ", fk.ReferencedColumns)})");
        return sb.ToString();
    }

    /// <summary>
    /// Sends the schema with a null schema filter together with the user's request, and returns the
    /// model's reply as is, without stripping fences or parsing it.
    /// </summary>
    public async Task<string> TextToSqlAsync(Guid connectorId, string prompt, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);
        var system = @"You are a senior database engineer. Given a schema and a user request, generate a single, correct, production-quality SQL statement for the given database type. Return ONLY the SQL. Do not include explanations, markdown fences, or a trailing semicolon note. Prefer SELECT unless the request clearly asks to modify data. Never invent tables or columns that are not in the schema.

Selection guidelines:
- Include descriptive 'label' columns (names, titles, descriptions) alongside any ID/foreign-key column, so the result is human-readable. For example, include student name or email, not only student_id.
- When the request implies a display field but the exact column is ambiguous, pick the most natural name/description column and alias it clearly (e.g. SELECT s.student_id, s.student_name).
- Use clear, readable column aliases where it improves readability.
- Order results sensibly (e.g. by name or newest first) unless the request specifies otherwise.";
        var promptText = $"SCHEMA:\n{schemaText}\n\nREQUEST:\n{prompt}\n\nWrite the SQL. Remember to include human-readable name/label columns, not just IDs, so the output is understandable without lookups:";
        return await _ollama.CompleteAsync(system, promptText, ct);
    }

    /// <summary>
    /// Both connectors go through the ownership check. The dialect is the explicit override or the
    /// target's DbKind name, matched exactly and case-sensitively, so 'postgres' throws
    /// NotSupportedException. MariaDb reuses the MySQL generator with its flag set to true.
    /// </summary>
    public async Task<string> ReviewCompareAsync(Guid sourceId, Guid targetId, string? targetDialect, HttpContext http, CancellationToken ct)
    {
        var src = await ResolveAsync(sourceId, http);
        var tgt = await ResolveAsync(targetId, http);
        var dialect = targetDialect ?? tgt.DbKind.ToString();

        IScriptGenerator gen = dialect switch
        {
            "SqlServer" => new SqlServerScriptGenerator(),
            "Postgres" => new PostgresScriptGenerator(),
            "MySql" => new MySqlScriptGenerator(false),
            "MariaDb" => new MySqlScriptGenerator(true),
            "Sqlite" => new SqliteScriptGenerator(),
            _ => throw new NotSupportedException("Unsupported target dialect: " + dialect)
        };

        // Both providers stay open until the method ends, including during the model call, because
        // await using disposes them at the end of the method scope. The schemas are read one after
        // the other, source first, and the comparer and generator both receive them in
        // source-then-target order.
        await using var sourceP = ProviderRegistry.Create(src, _ssh);
        await using var targetP = ProviderRegistry.Create(tgt, _ssh);
        var sSchema = await sourceP.GetSchemaAsync();
        var tSchema = await targetP.GetSchemaAsync();
        var diffs = new SchemaComparer().Compare(sSchema, tSchema);
        var script = gen.Generate(diffs, sSchema, tSchema);
        var diffText = RenderDiffs(diffs);

        var system = @"You are a senior database migration reviewer. Given the list of schema differences and the generated ALTER script, produce a concise markdown review with these sections: '## Summary', '## Risks' (data loss, destructive drops, FK/index impact), and '## Recommendations' (safer ordering or guarded statements). Be specific and reference object names.";
        var prompt = $"DIFFS:\n{diffText}\n\nGENERATED SCRIPT (dialect {dialect}):\n{script}\n\nReview it:";
        return await _ollama.CompleteAsync(system, prompt, ct);
    }

    /// <summary>
    /// Flattens the diff tree depth-first into indented lines, two spaces per level, through a
    /// recursive local function that appends to one shared StringBuilder. A child at depth 1 with
    /// ObjectName orders, SubName total and a Detail prints two spaces, the kind and action in
    /// brackets, 'orders.total', then ' - ' and the detail. An empty SubName or Detail is simply
    /// left out.
    /// </summary>
    private static string RenderDiffs(List<DiffNode> diffs)
    {
        var sb = new StringBuilder();
        void Walk(List<DiffNode> nodes, int depth)
        {
            foreach (var n in nodes)
            {
                var pad = new string(' ', depth * 2);
                var path = n.ObjectName + (string.IsNullOrEmpty(n.SubName) ? "" : "." + n.SubName);
                sb.AppendLine($"{pad}[{n.Kind} {n.Action}] {path}{(string.IsNullOrEmpty(n.Detail) ? "" : " - " + n.Detail)}");
                Walk(n.Children, depth + 1);
            }
        }
        Walk(diffs, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Follows the same schema-plus-text pattern as TextToSqlAsync and returns the model's markdown
    /// untouched; the SQL is neither run nor parsed here.
    /// </summary>
    public async Task<string> ExplainAsync(Guid connectorId, string sql, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);
        var system = @"You are a database performance analyst. Given a schema and a SQL query, explain in concise markdown what the query does, which tables/columns/indexes it touches, and any obvious performance concerns. Use headings and bullet lists.";
        var prompt = $"SCHEMA:\n{schemaText}\n\nQUERY:\n{sql}\n\nExplain:";
        return await _ollama.CompleteAsync(system, prompt, ct);
    }

    /// <summary>
    /// Returns the rewritten SQL and a markdown explanation, both cut out of one model reply by its
    /// marker lines.
    /// </summary>
    public async Task<(string optimizedSql, string explanation)> OptimizeAsync(Guid connectorId, string sql, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);
        var system = @"You are a database performance expert. Given a schema and a query, produce an optimized equivalent query plus a short markdown explanation. Respond in this exact format:
OPTIMIZED_SQL_BEGIN
<the optimized SQL, no fences>
OPTIMIZED_SQL_END
EXPLANATION
<short markdown>";
        var prompt = $"SCHEMA:\n{schemaText}\n\nQUERY:\n{sql}\n\nOptimize:";
        var raw = await _ollama.CompleteAsync(system, prompt, ct);
        // Markers are found case-insensitively, each by its first occurrence. The block is used
        // only when the end marker comes after the begin marker; otherwise the whole reply is
        // returned as the SQL with an empty explanation. For 'OPTIMIZED_SQL_BEGIN\nSELECT
        // 1\nOPTIMIZED_SQL_END\nEXPLANATION\nUse index' the SQL is 'SELECT 1'.
        var begin = raw.IndexOf("OPTIMIZED_SQL_BEGIN", StringComparison.OrdinalIgnoreCase);
        var end = raw.IndexOf("OPTIMIZED_SQL_END", StringComparison.OrdinalIgnoreCase);
        if (begin >= 0 && end > begin)
        {
            // The SQL starts on the line after the marker, or right after the marker when the end
            // marker is on the same line.
            var sqlStart = raw.IndexOf('\n', begin, end - begin);
            // sqlStart lies between begin and end, so the slice runs forward as far as end.
            var optimized = sqlStart > 0 ? raw[(sqlStart + 1)..end].Trim() : raw[(begin + "OPTIMIZED_SQL_BEGIN".Length)..end].Trim();
            // Only colons, line breaks and spaces are trimmed after the end marker, so in the
            // example above the explanation starts with the 'EXPLANATION' line itself. A reply
            // that ends right at the marker gives an empty explanation.
            var rest = end + "OPTIMIZED_SQL_END".Length;
            var explanation = rest < raw.Length ? raw[rest..].TrimStart(':', '\n', '\r', ' ').Trim() : "";
            return (optimized, explanation);
        }
        return (raw, "");
    }

    // "Fix SQL" - takes an original (broken) statement, the database's error message,
    // and optional user guidance, asks the LLM for a corrected statement plus a
    // short markdown explanation. The connector's schema is introspected for context.
    public async Task<(string fixedSql, string explanation)> FixSqlAsync(
        Guid connectorId, string sql, string? error, string? guidance,
        HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);
        var system = @"You are a senior database engineer who fixes broken SQL. Given a database schema, a SQL statement that produced an error, and (optionally) a short user note, produce a corrected SELECT-equivalent statement plus a brief markdown explanation of what you changed and why.
Respond in this exact format:
FIXED_SQL_BEGIN
<the corrected SQL, no markdown fences>
FIXED_SQL_END
EXPLANATION
<short markdown>
Rules:
- Only use tables and columns that exist in the SCHEMA. Never invent identifiers.
- Prefer SELECT unless the original intent was clearly a write (and the schema grants writes).
- If the error suggests the wrong identifier (e.g. column/table not found), pick the closest matching name from the schema and alias clearly.
- Keep the user's intent intact - fix the broken part, do not redesign the query.";
        // The error and guidance sections are added, trimmed, only when they are not blank, so the
        // model sees only labels that have content. The original SQL is passed exactly as given.
        var sb = new StringBuilder();
        sb.AppendLine($"SCHEMA:\n{schemaText}");
        sb.AppendLine();
        sb.AppendLine("ORIGINAL_SQL:");
        sb.AppendLine(sql);
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(error))
        {
            sb.AppendLine("ERROR_FROM_DATABASE:");
            sb.AppendLine(error.Trim());
            sb.AppendLine();
        }
        if (!string.IsNullOrWhiteSpace(guidance))
        {
            sb.AppendLine("USER_GUIDANCE:");
            sb.AppendLine(guidance.Trim());
            sb.AppendLine();
        }
        sb.AppendLine("Fix it:");
        var raw = await _ollama.CompleteAsync(system, sb.ToString(), ct);

        // Parsing mirrors OptimizeAsync, with one difference: an empty statement between
        // well-formed markers is an error rather than a result, while a reply without markers is
        // accepted as raw output.
        var begin = raw.IndexOf("FIXED_SQL_BEGIN", StringComparison.OrdinalIgnoreCase);
        var end = raw.IndexOf("FIXED_SQL_END", StringComparison.OrdinalIgnoreCase);
        if (begin >= 0 && end > begin)
        {
            var sqlStart = raw.IndexOf('\n', begin, end - begin);
            var fixedSql = sqlStart > 0 ? raw[(sqlStart + 1)..end].Trim() : raw[(begin + "FIXED_SQL_BEGIN".Length)..end].Trim();
            var rest = end + "FIXED_SQL_END".Length;
            var explanation = rest < raw.Length ? raw[rest..].TrimStart(':', '\n', '\r', ' ').Trim() : "";
            if (string.IsNullOrWhiteSpace(fixedSql))
                throw new InvalidOperationException("AI returned empty SQL. Try again with more guidance.");
            return (fixedSql, explanation);
        }
        // Fallback: model ignored the format. Return the whole output, stripped of
        // code fences, as the fixed SQL.
        var stripped = StripCodeFences(raw).Trim();
        return (stripped, "AI did not return a structured response - showing the raw output.");
    }

    /// <summary>
    /// The only connector operation that passes the caller's schema list to GetSchemaAsync instead
    /// of null.
    /// </summary>
    public async Task<string> DocumentSchemaAsync(Guid connectorId, IReadOnlyList<string> schemas, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, schemas);
        var system = @"You are a technical writer. Given a database schema, produce a markdown data dictionary: a title, one subsection per table listing columns (name, type, nullability, primary key), then key indexes and foreign keys. Add a one-line description of each table where it is clear from context, otherwise keep the description generic.";
        var prompt = "SCHEMA:\n" + schemaText + "\n\nWrite the data dictionary:";
        return await _ollama.CompleteAsync(system, prompt, ct);
    }

    /// <summary>
    /// Needs no connector, because it reads backup run history from the application database.
    /// Admins see every run; everyone else sees only runs whose TriggeredById equals their
    /// NameIdentifier claim.
    /// </summary>
    public async Task<string> BackupInsightsAsync(HttpContext http, CancellationToken ct)
    {
        var userId = http.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
        var isAdmin = http.User.IsInRole("admin");
        var q = _db.BackupRuns.AsNoTracking().AsQueryable();
        if (!isAdmin)
            q = q.Where(r => r.TriggeredById == userId);

        // Only the newest 200 runs by start time are sent, which bounds the prompt size. When none
        // are in view the method returns a fixed message and never calls the model.
        var runs = await q.OrderByDescending(r => r.StartedAt).Take(200).ToListAsync(ct);
        if (runs.Count == 0)
            return "No backup runs found yet to analyze.";

        var sb = new StringBuilder();
        sb.AppendLine($"Recent runs ({runs.Count} in view):");
        foreach (var r in runs)
        {
            // Duration is whole seconds, rounded by the '0' format, so a run from 10:00:00 to
            // 10:02:30.6 shows 151s; runs without FinishedAt show '?'. Start times use the 'u'
            // universal sortable format.
            var dur = r.FinishedAt is null ? "?" : (r.FinishedAt.Value - r.StartedAt).TotalSeconds.ToString("0");
            sb.AppendLine(
                $"- {r.ConnectorLabel} ({r.DbKind}) status={r.Status} mode={r.Mode} comp={r.Compression} " +
                $"bytes={r.BytesWritten} dur={dur}s " +
                $"started={r.StartedAt:u}" + (string.IsNullOrEmpty(r.Error) ? "" : " error=" + r.Error));
        }

        var system = @"You are a backup reliability analyst. Given backup run history, summarize health in concise markdown: '## Overall health' (success rate), '## Problem patterns' (recurring failures by connector/engine), and '## Recommendations' (retention, scheduling, troubleshooting). Be specific.";
        // Concatenating the StringBuilder with a string calls its ToString, so the prompt is the
        // run list followed by the instruction.
        var prompt = sb + "\n\nAnalyze:";
        return await _ollama.CompleteAsync(system, prompt, ct);
    }

    // ---- Auto-generate a dashboard page from a prompt --------------------------
    // Asks the configured LLM to propose a QueryLabPage with a few cards. Each
    // card carries a SQL query, a chart type, and a friendly title. Output is
    // strict JSON so it can be parsed into a page suggestion.
    public async Task<AiQueryLabPageSuggestion> GenerateQueryLabPageAsync(
        Guid connectorId, string prompt, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);

        var system = @"You design SQL dashboard pages. Given a database schema and a user request, propose ONE dashboard page with a short name, a one-sentence description, and between 4 and 8 cards. Each card has a title, one SELECT SQL statement, and a chart type. Respond with strict JSON matching this shape:
{
  ""name"": string,
  ""description"": string,
  ""cards"": [
    { ""title"": string, ""sql"": string, ""chartType"": ""bar""|""line""|""pie""|""doughnut"" }
  ]
}
Rules:
- Output MUST be valid JSON only. No markdown fences, no commentary, no trailing text.
- Every SQL must be a single SELECT statement. No DDL, no INSERT/UPDATE/DELETE.
- Use only tables and columns that exist in the SCHEMA. Never invent identifiers.
- Include human-readable label columns (names, descriptions) alongside any IDs.
- Use ORDER BY on time/aggregate queries so charts render sensibly.
- Pick chartType based on the data: time series -> line, top-N comparison -> bar, share-of-total -> pie or doughnut.
- Limit result rows implicitly with sensible aggregation (GROUP BY) or TOP/LIMIT clauses where appropriate.";
        var user = $"SCHEMA:\n{schemaText}\n\nREQUEST:\n{prompt}\n\nReturn JSON only:";
        var raw = await _ollama.CompleteAsync(system, user, ct);

        // ExtractJsonBlock first removes fences and surrounding prose, so only a reply with no
        // parsable object reaches the JsonException handler. That handler's message quotes the
        // first 200 characters of the raw reply.
        var jsonBlock = ExtractJsonBlock(raw);
        try
        {
            using var doc = JsonDocument.Parse(jsonBlock);
            var root = doc.RootElement;
            var name = root.TryGetProperty("name", out var nameEl) ? (nameEl.GetString() ?? "").Trim() : "";
            var description = root.TryGetProperty("description", out var descEl) ? (descEl.GetString() ?? "").Trim() : "";
            // A missing or blank name falls back to the connector label, for example 'AI dashboard
            // - Sales'. The description may stay empty.
            if (string.IsNullOrWhiteSpace(name)) name = "AI dashboard - " + c.Label;

            var cards = new List<AiQueryLabCardSuggestion>();
            if (root.TryGetProperty("cards", out var cardsEl) && cardsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var cardEl in cardsEl.EnumerateArray())
                {
                    // Cards that are not objects, or that lack a title or SQL, are skipped instead
                    // of failing the whole page. chartType is lower-cased, and anything outside
                    // the four chart kinds becomes 'bar', so 'Area' and a JSON null both yield
                    // 'bar'.
                    if (cardEl.ValueKind != JsonValueKind.Object) continue;
                    var title = cardEl.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "").Trim() : "";
                    var sql = cardEl.TryGetProperty("sql", out var sqlEl) ? (sqlEl.GetString() ?? "").Trim() : "";
                    var chartType = cardEl.TryGetProperty("chartType", out var chartEl) ? (chartEl.GetString() ?? "bar").Trim().ToLowerInvariant() : "bar";
                    if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(sql)) continue;
                    if (chartType is not ("bar" or "line" or "pie" or "doughnut")) chartType = "bar";
                    cards.Add(new AiQueryLabCardSuggestion(title, StripCodeFences(sql), chartType));
                    // Stops at eight accepted cards, so if the model returns ten valid ones the
                    // last two are dropped; skipped cards do not count toward the limit. The
                    // system prompt asks for 4 to 8 cards, but the code enforces only 1 to 8.
                    if (cards.Count >= 8) break;
                }
            }
            // Zero usable cards counts as a failure. This throw is an InvalidOperationException,
            // not a JsonException, so the catch below does not rewrap it.
            if (cards.Count == 0)
                throw new InvalidOperationException("AI returned no cards. Try a more specific prompt.");

            // The suggestion is tagged with the connector's id, label and DbKind name alongside
            // the parsed cards.
            return new AiQueryLabPageSuggestion(name, description, c.Id, c.Label, c.DbKind.ToString(), cards);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("AI returned invalid JSON: " + ex.Message + ". Snippet: " + Truncate(raw, 200));
        }
    }

    /// <summary>
    /// Single-card version of page generation that also accepts the 'table' and 'stat' chart types.
    /// Missing SQL is an error, while a missing title is rebuilt from the prompt: 'top 5 products
    /// by revenue this month please' gives 'Top 5 Products By Revenue This'.
    /// </summary>
    public async Task<AiQueryLabCardSuggestion> GenerateCardAsync(
        Guid connectorId, string prompt, HttpContext http, CancellationToken ct)
    {
        var c = await ResolveAsync(connectorId, http);
        var schemaText = await BuildSchemaPromptAsync(c, null);

        var system = @"You design SQL dashboard cards. Given a database schema and a user request, produce ONE card with a short title, a single SELECT statement, and a chart type. Respond with strict JSON matching this shape:
{
  ""title"": string,
  ""sql"": string,
  ""chartType"": ""bar""|""line""|""pie""|""doughnut""|""table""|""stat""
}
Rules:
- Output MUST be valid JSON only. No markdown fences, no commentary, no trailing text.
- SQL must be a single SELECT statement. No DDL, no INSERT/UPDATE/DELETE.
- Use only tables and columns that exist in the SCHEMA. Never invent identifiers.
- Include human-readable label columns (names, descriptions) alongside any IDs.
- Pick chartType based on the data: time series -> line, top-N -> bar, share-of-total -> pie/doughnut, single KPI -> stat, raw rows -> table.";
        var user = $"SCHEMA:\n{schemaText}\n\nREQUEST:\n{prompt}\n\nReturn JSON only:";
        var raw = await _ollama.CompleteAsync(system, user, ct);

        var jsonBlock = ExtractJsonBlock(raw);
        try
        {
            using var doc = JsonDocument.Parse(jsonBlock);
            var root = doc.RootElement;
            var title = root.TryGetProperty("title", out var titleEl) ? (titleEl.GetString() ?? "").Trim() : "";
            var sql = root.TryGetProperty("sql", out var sqlEl) ? (sqlEl.GetString() ?? "").Trim() : "";
            var chartType = root.TryGetProperty("chartType", out var chartEl) ? (chartEl.GetString() ?? "bar").Trim().ToLowerInvariant() : "bar";
            // The chart kind is normalized before the SQL check, so an unknown kind alone never
            // makes the call fail.
            if (chartType is not ("bar" or "line" or "pie" or "doughnut" or "table" or "stat")) chartType = "bar";
            if (string.IsNullOrWhiteSpace(sql))
                throw new InvalidOperationException("AI returned no SQL. Try a more specific prompt.");
            if (string.IsNullOrWhiteSpace(title)) title = DeriveTitleFromPrompt(prompt);
            return new AiQueryLabCardSuggestion(title, StripCodeFences(sql), chartType);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("AI returned invalid JSON: " + ex.Message + ". Snippet: " + Truncate(raw, 200));
        }
    }

    /// <summary>
    /// Takes no connector or HttpContext, so no schema or ownership lookup happens and the model
    /// writes a self-contained script widget. The template hint is added to the prompt only when it
    /// is not blank.
    /// </summary>
    public async Task<GeneratedWidgetResult> GenerateFullWidgetAsync(string prompt, string? templateKind, CancellationToken ct)
    {
        var system = @"You are an expert full-stack developer and UI designer who creates interactive dashboard widgets using the PolyWidget SDK.

The PolyWidget SDK runs in a sandboxed iframe. JavaScript code communicates via the global `PolyWidget` object and renders into `<div id=""root"">`.
Available SDK API:
- PolyWidget.on('init', function(e){ ... }) - e.config (JSON config), e.data. Register to render.
- PolyWidget.on('refresh', function(){ ... }) - called when refreshed.
- PolyWidget.on('resize', function(e){ ... }) - e.width, e.height.
- PolyWidget.getConfig() -> object
- PolyWidget.getData() -> any
- PolyWidget.setHeight(px)
- PolyWidget.sendData(data)
- PolyWidget.reportError(msg)
- PolyWidget.refresh()

Response format:
Respond with a JSON object with these EXACT keys:
{
  ""title"": ""Short Widget Title"",
  ""kind"": ""js"",
  ""tone"": ""violet"" (or indigo, sky, emerald, amber, rose, fuchsia),
  ""icon"": ""fa-solid fa-gauge"" (FontAwesome icon),
  ""w"": 4,
  ""h"": 3,
  ""source"": ""// Complete executable JavaScript code here"",
  ""configJson"": ""{}"",
  ""explanation"": ""Brief overview of what this widget does.""
}

Rules:
- Inside `source`, write complete, robust, beautiful ES5/ES6 JavaScript that renders modern UI directly into `document.getElementById('root')`.
- Use modern styles with gradients, cards, stats, or SVG/canvas charts.
- Output ONLY the valid JSON object. No Markdown code fences around the JSON.";

        var user = "Create a dashboard widget for this requirement:\n" + prompt + "\n" +
                   (string.IsNullOrWhiteSpace(templateKind) ? "" : "Preferred template/kind: " + templateKind + "\n");

        var raw = await _ollama.CompleteAsync(system, user, ct);
        var jsonBlock = ExtractJsonBlock(raw);
        try
        {
            // Keys match case-insensitively, so the lower-case JSON keys bind to the result's
            // properties. A result is accepted only when Source is not blank. Source is passed
            // through ExtractWidgetCode in case the model fenced it, and blank or non-positive
            // fields get fixed defaults such as a 4 by 3 size.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = JsonSerializer.Deserialize<GeneratedWidgetResult>(jsonBlock, options);
            if (result != null && !string.IsNullOrWhiteSpace(result.Source))
            {
                result.Source = ExtractWidgetCode(result.Source);
                if (string.IsNullOrWhiteSpace(result.Title)) result.Title = DeriveTitleFromPrompt(prompt);
                if (result.W <= 0) result.W = 4;
                if (result.H <= 0) result.H = 3;
                if (string.IsNullOrWhiteSpace(result.Tone)) result.Tone = "violet";
                if (string.IsNullOrWhiteSpace(result.Icon)) result.Icon = "fa-solid fa-shapes";
                if (string.IsNullOrWhiteSpace(result.Explanation)) result.Explanation = "Custom " + result.Title + " widget created successfully.";
                return result;
            }
        }
        catch
        {
            // Fallback below if the model fails to emit JSON properly
        }

        // Any failure while deserializing, or a result without Source, lands here. The script is
        // pulled from the raw reply, and if nothing is left a minimal placeholder that shows the
        // derived title is used instead. The title is HTML-encoded before it is spliced into the
        // markup string inside that script.
        var extractedCode = ExtractWidgetCode(raw);
        if (string.IsNullOrWhiteSpace(extractedCode))
        {
            var safeTitle = System.Net.WebUtility.HtmlEncode(DeriveTitleFromPrompt(prompt));
            extractedCode = @"PolyWidget.on('init', function (e) {
  var root = document.getElementById('root');
  root.innerHTML = '<div style=""padding:16px;text-align:center;font-family:system-ui;""><h3 style=""margin:0 0 8px;font-size:16px;"">" + safeTitle + @"</h3><p style=""color:#64748b;font-size:12px;"">Widget ready.</p></div>';
});";
        }

        // Fallback results always use the fixed defaults and a title derived from the prompt,
        // ignoring any partial JSON the model returned.
        return new GeneratedWidgetResult
        {
            Title = DeriveTitleFromPrompt(prompt),
            Kind = "js",
            Tone = "violet",
            Icon = "fa-solid fa-shapes",
            W = 4,
            H = 3,
            Source = extractedCode,
            ConfigJson = "{}",
            Explanation = "Generated custom widget for '" + prompt + "'."
        };
    }

    /// <summary>
    /// Sends the current script, the current config when it is not blank, and the requested change.
    /// Like GenerateFullWidgetAsync it needs no connector.
    /// </summary>
    public async Task<GeneratedWidgetResult> ModifyFullWidgetAsync(string currentSource, string? currentConfig, string prompt, CancellationToken ct)
    {
        var system = @"You are an expert front-end developer who maintains and updates PolyWidget SDK widgets.

Available SDK API:
- PolyWidget.on('init', function(e){ ... })
- PolyWidget.on('refresh', function(){ ... })
- PolyWidget.on('resize', function(e){ ... })
- PolyWidget.getConfig() / getData()
- PolyWidget.setHeight(px), sendData(data), reportError(msg), refresh()

Respond with a JSON object with these EXACT keys:
{
  ""title"": ""Widget Title"",
  ""kind"": ""js"",
  ""tone"": ""violet"",
  ""icon"": ""fa-solid fa-shapes"",
  ""w"": 4,
  ""h"": 3,
  ""source"": ""// Complete updated JavaScript code here"",
  ""configJson"": ""{}"",
  ""explanation"": ""Summary of modifications made.""
}

Rules:
- Apply the user's requested modifications accurately while preserving existing working functionality.
- Output ONLY valid JSON.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Current widget source:");
        sb.AppendLine(currentSource);
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(currentConfig))
        {
            sb.AppendLine("Current config JSON:");
            sb.AppendLine(currentConfig);
            sb.AppendLine();
        }
        sb.AppendLine("Requested modifications:");
        sb.AppendLine(prompt);

        var raw = await _ollama.CompleteAsync(system, sb.ToString(), ct);
        var jsonBlock = ExtractJsonBlock(raw);
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = JsonSerializer.Deserialize<GeneratedWidgetResult>(jsonBlock, options);
            // Accepted JSON results are normalized as in GenerateFullWidgetAsync, except that the
            // title fallback is 'Updated Widget'.
            if (result != null && !string.IsNullOrWhiteSpace(result.Source))
            {
                result.Source = ExtractWidgetCode(result.Source);
                if (string.IsNullOrWhiteSpace(result.Title)) result.Title = "Updated Widget";
                if (result.W <= 0) result.W = 4;
                if (result.H <= 0) result.H = 3;
                if (string.IsNullOrWhiteSpace(result.Tone)) result.Tone = "violet";
                if (string.IsNullOrWhiteSpace(result.Icon)) result.Icon = "fa-solid fa-shapes";
                if (string.IsNullOrWhiteSpace(result.Explanation)) result.Explanation = "Applied requested modifications to widget.";
                return result;
            }
        }
        catch { }

        // Fallback order: first the code extracted from the raw reply if it contains
        // 'PolyWidget.on', then the unchanged current source if that contains it, and otherwise a
        // fresh widget from GenerateFullWidgetAsync, which makes a second model call and discards
        // the current source. The containment checks are plain case-sensitive substring tests.
        var updatedSource = ExtractWidgetCode(raw);
        if (string.IsNullOrWhiteSpace(updatedSource) || !updatedSource.Contains("PolyWidget.on"))
        {
            if (!string.IsNullOrWhiteSpace(currentSource) && currentSource.Contains("PolyWidget.on"))
            {
                updatedSource = currentSource;
            }
            else
            {
                return await GenerateFullWidgetAsync(prompt, null, ct);
            }
        }

        var fallbackTitle = DeriveTitleFromPrompt(prompt);
        // The config is returned exactly as passed in, which may be null, because this path keeps
        // no model-supplied config.
        return new GeneratedWidgetResult
        {
            Title = string.IsNullOrWhiteSpace(fallbackTitle) ? "Custom Widget" : fallbackTitle,
            Kind = "js",
            Tone = "violet",
            Icon = "fa-solid fa-shapes",
            W = 4,
            H = 3,
            Source = updatedSource,
            ConfigJson = currentConfig,
            Explanation = "Applied requested modifications to widget."
        };
    }

    /// <summary>
    /// Prefers the last closed fenced block that is tagged js or javascript or has no tag, matched
    /// case-insensitively. For 'intro ```js\nA\n``` more ```\nB\n```' it returns 'B'. A null input
    /// is treated as empty text.
    /// </summary>
    private static string ExtractWidgetCode(string raw)
    {
        var code = raw ?? "";
        var rx = new System.Text.RegularExpressions.Regex(
            @"```(?:javascript|js)?\s*\n([\s\S]*?)```",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var matches = rx.Matches(code);
        if (matches.Count > 0)
        {
            var bestBlock = matches[matches.Count - 1].Groups[1].Value.Trim();
            if (!string.IsNullOrWhiteSpace(bestBlock))
                return bestBlock.TrimEnd(';');
        }

        var openRx = new System.Text.RegularExpressions.Regex(@"```(?:javascript|js)?\s*\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var openMatches = openRx.Matches(code);
        if (openMatches.Count > 0)
        {
            // With an opening fence but no closing one, as in a reply cut off mid-block,
            // everything after the last opening fence is returned. Both branches trim all trailing
            // semicolons, so 'draw();;' becomes 'draw()'.
            var idx = openMatches[openMatches.Count - 1].Index + openMatches[openMatches.Count - 1].Length;
            var extracted = code[idx..].Trim();
            if (!string.IsNullOrWhiteSpace(extracted))
                return extracted.TrimEnd(';');
        }

        // When no fence pattern matches, StripCodeFences handles the text; unfenced text loses
        // only its surrounding whitespace and trailing semicolons.
        return StripCodeFences(code);
    }

    // Pulls the outermost {...} JSON object out of a possibly noisy LLM response.
    private static string ExtractJsonBlock(string raw)
    {
        // A leading fence is removed by dropping its first line and everything from the last fence
        // on. The slice then runs from the first '{' to the last '}', so 'Sure: {"title":"A"}
        // done' yields the object alone. Without such a pair, the trimmed text is returned for the
        // JSON parser to reject.
        var s = raw.Trim();
        if (s.StartsWith("```"))
        {
            var firstNl = s.IndexOf('\n');
            var lastFence = s.LastIndexOf("```", StringComparison.Ordinal);
            if (firstNl > 0 && lastFence > firstNl)
                s = s[(firstNl + 1)..lastFence].Trim();
        }

        var open = s.IndexOf('{');
        var close = s.LastIndexOf('}');
        if (open >= 0 && close > open)
            return s[open..(close + 1)];
        return s;
    }

    /// <summary>
    /// Removes a fence only when the text starts with one and a closing fence follows its first
    /// line break; the language-tag line goes with it. Trailing semicolons are trimmed in every
    /// case, so card SQL never ends with one.
    /// </summary>
    private static string StripCodeFences(string s)
    {
        var t = s.Trim();
        if (t.StartsWith("```"))
        {
            var firstNl = t.IndexOf('\n');
            var lastFence = t.LastIndexOf("```", StringComparison.Ordinal);
            if (firstNl > 0 && lastFence > firstNl)
                t = t[(firstNl + 1)..lastFence].Trim();
        }
        return t.TrimEnd(';');
    }

    /// <summary>
    /// Cuts to n characters and appends '...', so a 250-character reply becomes its first 200
    /// characters plus the ellipsis; shorter text comes back unchanged.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "..." : s;

    // Fallback title when the model omits one - first 6 words of the prompt.
    private static string DeriveTitleFromPrompt(string prompt)
    {
        // Newlines become spaces before splitting, and punctuation is trimmed only at word ends.
        // Tokens left empty are dropped before six are taken, so 'Show me , sales by region!'
        // gives 'Show Me Sales By Region'.
        if (string.IsNullOrWhiteSpace(prompt)) return "Untitled card";
        var words = prompt.Replace("\n", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim(new[] { '.', ',', ';', ':', '!', '?', '"', '\'', '(', ')' }))
            .Where(w => w.Length > 0)
            .Take(6)
            .ToList();
        if (words.Count == 0) return "Untitled card";
        var title = string.Join(' ', words);
        // Six long words can still pass 80 characters, in which case the title is cut at 80 and
        // given '...'. Lower-casing before title-casing means acronyms lose their capitals, so
        // 'SQL errors' becomes 'Sql Errors'.
        if (title.Length > 80) title = title[..80].TrimEnd() + "...";
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(title.ToLowerInvariant());
    }
}
