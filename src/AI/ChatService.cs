/*
 * Answers natural-language questions about a connector's database by having the OllamaClient write
 * a single SELECT, running it and storing the exchange. AskAsync checks access, gets the schema
 * from GetSchemaAsync, renders it to prompt text and parses the model's reply. GetSchemaAsync
 * reads a cached JSON row or introspects through a provider and upserts that row. The query is
 * rejected if it looks like a write, then run with up to two model-driven corrections fed by the
 * database's error text. The user turn and the assistant turn are saved together. GetHistoryAsync
 * and ClearHistoryAsync read and delete those rows per user and connector.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using System.Text;
using System.Text.Json;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Explorer;
using DbTools.Providers;
using Microsoft.Extensions.Options;

namespace DbTools.AI;

/// <summary>
/// Holds only injected services and option snapshots, so no per-request state is kept in fields
/// between calls.
/// </summary>
public class ChatService
{
    private readonly AppDbContext _db;
    private readonly SshTunnelService _ssh;
    private readonly OllamaClient _ollama;
    /// <summary>
    /// MaxPromptTokens from these options sizes the schema text budget in RenderSchema.
    /// </summary>
    private readonly OllamaOptions _aiOpt;
    /// <summary>
    /// Supplies HardMaxRows and QueryTimeoutSeconds for every query AskAsync runs.
    /// </summary>
    private readonly ExplorerOptions _expOpt;

    public ChatService(AppDbContext db, SshTunnelService ssh, OllamaClient ollama,
        IOptions<OllamaOptions> aiOpt, IOptions<ExplorerOptions> expOpt)
    {
        _db = db;
        _ssh = ssh;
        _ollama = ollama;
        // IOptions.Value is read once here, so both option objects stay fixed for the life of this
        // instance.
        _aiOpt = aiOpt.Value;
        _expOpt = expOpt.Value;
    }

    /// <summary>
    /// Get or refresh cached schema for a connector.
    /// </summary>
    public async Task<(DatabaseSchema Schema, DateTime CachedAt)> GetSchemaAsync(Guid connectorId, bool forceRefresh, CancellationToken ct)
    {
        // The SshTunnel navigation is included so the connector handed to ProviderRegistry.Create
        // carries it. A missing connector throws even when a cached schema exists.
        var connector = await _db.Connectors.AsNoTracking().Include(c => c.SshTunnel)
            .FirstOrDefaultAsync(c => c.Id == connectorId, ct)
            ?? throw new InvalidOperationException("Connector not found.");

        // Check cache
        if (!forceRefresh)
        {
            // One cache row per connector, matched by ConnectorId and read without tracking
            // because it is only read here.
            var cached = await _db.ConnectorSchemas.AsNoTracking()
                .FirstOrDefaultAsync(s => s.ConnectorId == connectorId, ct);

            // An empty SchemaJson, or JSON that deserializes to null, falls through to a fresh
            // introspection instead of being returned.
            if (cached is not null && !string.IsNullOrEmpty(cached.SchemaJson))
            {
                var schema = JsonSerializer.Deserialize<DatabaseSchema>(cached.SchemaJson);
                // The cache row's SchemaUpdatedAt is returned as the CachedAt value.
                if (schema is not null)
                    return (schema, cached.SchemaUpdatedAt);
            }
        }

        // Introspect fresh
        var provider = ProviderRegistry.Create(connector, _ssh);
        try
        {
            var schema = await provider.GetSchemaAsync(null, ct);

            // Save to cache
            var json = JsonSerializer.Serialize(schema);
            // Queried with tracking this time, so the property changes made to an existing row
            // below are written by SaveChangesAsync.
            var existing = await _db.ConnectorSchemas.FirstOrDefaultAsync(s => s.ConnectorId == connectorId, ct);
            if (existing is null)
            {
                // First introspection for this connector: a new cache row is inserted with the
                // table count taken from the schema.
                _db.ConnectorSchemas.Add(new ConnectorSchema
                {
                    ConnectorId = connectorId,
                    ConnectorLabel = connector.Label,
                    SchemaJson = json,
                    TableCount = schema.Tables.Count,
                    SchemaUpdatedAt = DateTime.UtcNow
                });
            }
            else
            {
                existing.SchemaJson = json;
                existing.ConnectorLabel = connector.Label;
                existing.TableCount = schema.Tables.Count;
                existing.SchemaUpdatedAt = DateTime.UtcNow;
            }
            await _db.SaveChangesAsync(ct);

            // This is a second DateTime.UtcNow call, so it can differ slightly from the
            // SchemaUpdatedAt stored above.
            return (schema, DateTime.UtcNow);
        }
        finally
        {
            // The provider is disposed even when introspection or the cache save throws.
            if (provider is not null) await provider.DisposeAsync();
        }
    }

    /// <summary>
    /// Render schema into a compact text suitable for the AI prompt.
    /// </summary>
    private string RenderSchema(DatabaseSchema schema)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Database type: {schema.DbKind}");

        // Sorting by FullName makes the rendered text, and therefore where truncation falls, the
        // same on every call.
        var tables = schema.Tables.OrderBy(t => t.FullName).ToList();
        // The token budget is turned into a rough character budget, floored at 1. For example,
        // MaxPromptTokens 8000 gives 2000.
        var charBudget = Math.Max(1, _aiOpt.MaxPromptTokens / 4);
        var usedChars = 0;

        sb.AppendLine($"Tables ({tables.Count}):");
        foreach (var t in tables)
        {
            var tableLine = RenderTable(t);
            // Each table's rendered length is divided by 4 before it is added, so a 400-character
            // block adds 100. With a budget of 2000, roughly 8000 characters of table text fit.
            usedChars += tableLine.Length / 4;
            // The table that pushes the total past the budget is itself left out. The note below
            // reports the full table count, not the number actually shown.
            if (usedChars > charBudget && sb.Length > 0)
            {
                sb.AppendLine($"...({tables.Count} tables total, schema truncated)");
                break;
            }
            sb.AppendLine(tableLine);
        }

        // Views are not counted against the budget. Only their names are listed, with no columns.
        if (schema.Views.Count > 0)
        {
            sb.AppendLine($"Views ({schema.Views.Count}):");
            // At most 50 views, in name order.
            foreach (var v in schema.Views.OrderBy(v => v.FullName).Take(50))
            {
                sb.AppendLine($"  VIEW {v.FullName}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Renders one table as a TABLE heading, then one line per column, index and foreign key. A key
    /// column, for example, renders as "  - id int (PK, not null, identity)".
    /// </summary>
    private static string RenderTable(TableInfo t)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"TABLE {t.FullName}");
        foreach (var c in t.Columns)
        {
            var flags = new List<string>();
            if (c.IsPrimary) flags.Add("PK");
            // Every column gets exactly one of null or not null, so the flag list in parentheses
            // is never empty.
            if (c.IsNullable) flags.Add("null"); else flags.Add("not null");
            if (c.IsIdentity) flags.Add("identity");
            if (c.DefaultValue is not null) flags.Add($"default {c.DefaultValue}");
            sb.AppendLine($"  - {c.Name} {c.DataType} ({string.Join(", ", flags)})");
        }
        foreach (var idx in t.Indexes)
            sb.AppendLine($"  INDEX {idx.Name}{(idx.IsUnique ? " UNIQUE" : "")} ({string.Join(", ", idx.Columns)})");
        foreach (var fk in t.ForeignKeys)
            sb.AppendLine($"  FK {fk.Name}: {string.Join(", ", fk.Columns)} -> {fk.ReferencedTable}({string.Join(", ", fk.ReferencedColumns)})");
        // The result already ends with a newline, and RenderSchema's AppendLine adds another,
        // which leaves a blank line between tables.
        return sb.ToString();
    }

    /// <summary>
    /// Main entry point: chat about this connector's database.
    /// </summary>
    public async Task<ChatResponse> AskAsync(ChatRequest req, string? userId, CancellationToken ct)
    {
        // Validate connector: only admin may use any connector; others only their own.
        var connector = await _db.Connectors.AsNoTracking().Include(c => c.SshTunnel)
            .FirstOrDefaultAsync(c => c.Id == req.ConnectorId, ct)
            ?? throw new InvalidOperationException("Connector not found.");
        // A null HttpUser counts as non-admin. Plain string equality is used, so a null userId
        // passes only for a connector whose CreatedById is also null.
        if (!IsAdmin(req.HttpUser) && connector.CreatedById != userId)
            throw new UnauthorizedAccessException("Not your connector.");

        // Get schema
        var (schema, cachedAt) = await GetSchemaAsync(req.ConnectorId, forceRefresh: false, ct);
        // Uses the cached schema when one exists. A schema change in the database is picked up
        // only after a forced refresh.
        var schemaText = RenderSchema(schema);

        // Build conversation history for LLM
        var historyCtx = BuildHistoryContext(req.History);

        // Ask AI for SQL
        var systemPrompt = BuildSystemPrompt();
        var userPrompt = BuildUserPrompt(schemaText, req.Message, historyCtx);

        // Failures from the model call propagate, and nothing is saved for this turn.
        var aiResponse = await _ollama.CompleteAsync(systemPrompt, userPrompt, ct);
        // ParseAiResponse throws when no SQL can be extracted, which also ends the turn before
        // anything is saved.
        var (sql, explanation) = ParseAiResponse(aiResponse);

        // Safety: reject anything that looks like a write/DDL
        if (ExplorerService.LooksLikeWrite(sql))
            throw new InvalidOperationException("I can only generate SELECT queries for safety. Your request may have required a data modification.");

        // Execute. If the generated SQL errors, give the model the schema + the SQL +
        // the database's own error message, ask for a corrected query and re-run it.
        // At most two corrections are tried before the turn fails.
        QueryResult? result = null;
        // These hold the outcome of the last attempt and are what gets saved and returned.
        // rowCount and elapsed stay 0 unless a run succeeds.
        ChartSuggestion? chart = null;
        int elapsed = 0, rowCount = 0;
        string? error = null;
        string? quietFixNote = null;
        var currentSql = sql;

        // attempt takes the values 0, 1 and 2, giving at most three executions with a correction
        // request between them.
        for (var attempt = 0; attempt <= 2; attempt++)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                // A fresh provider is created and disposed for each attempt via await using.
                await using var provider = ProviderRegistry.Create(connector, _ssh);
                // Rows are capped at the smaller of HardMaxRows and 1000. For example, HardMaxRows
                // 5000 gives 1000, and 200 gives 200.
                var max = Math.Min(_expOpt.HardMaxRows, 1000);
                result = await provider.ExecuteQueryAsync(currentSql, max, _expOpt.QueryTimeoutSeconds, ct);
                sw.Stop();
                elapsed = (int)sw.ElapsedMilliseconds;
                rowCount = result.RowCount;
                chart = ChartDetector.Suggest(result);
                error = null; // success - clear any earlier heal attempt's error
                break;        // query ran fine
            }
            catch (Exception ex)
            {
                // Any exception is caught here, cancellation included, and only its message is
                // kept.
                error = ex.Message; // DB error text, e.g. "column x does not exist"
            }

            // Couldn't run it. Ask the model to fix it using the real DB error,
            // unless this was already the last attempt.
            if (attempt < 2)
            {
                try
                {
                    // The current SQL is sent, so a second correction works from the first
                    // correction, not from the original query.
                    var heal = await HealSqlAsync(schemaText, currentSql, error, ct);
                    // The comparison is trimmed and case-insensitive. A "fix" identical to the
                    // failing query counts as no progress and ends the loop with the error kept.
                    if (!string.IsNullOrWhiteSpace(heal.Sql)
                        && !string.Equals(heal.Sql.Trim(), currentSql.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        currentSql = heal.Sql;
                        // A later correction overwrites this note, so it names only the error
                        // behind the most recent fix.
                        quietFixNote = string.IsNullOrWhiteSpace(heal.Explanation)
                            ? $"Automatically fixed after error: {error}"
                            : $"Automatically fixed after error: {error}\n\n{heal.Explanation}";
                    }
                    else
                    {
                        // Model returned nothing usable - keep the original error.
                        break;
                    }
                }
                catch
                {
                    // Exceptions from HealSqlAsync, including a failed model call, end the loop
                    // with the last database error still set.
                    break; // healing itself failed - report the original DB error.
                }
                // The healed SQL gets the same safety check as the first query.
                if (ExplorerService.LooksLikeWrite(currentSql))
                    throw new InvalidOperationException("I can only generate SELECT queries for safety. Your request may have required a data modification.");
            }
        }

        // If healing changed the SQL, the executed query is what we return.
        sql = currentSql;

        // Save to history. If the query failed, surface that in the assistant's
        // message - otherwise the chat would say it produced no results, which is
        // useless for diagnosis.
        var userMsg = new ChatMessage
        {
            UserId = userId,
            ConnectorId = req.ConnectorId,
            Role = "user",
            Content = req.Message,
            CreatedAt = DateTime.UtcNow
        };
        // The user turn is added only after execution is finished, and both turns are written by
        // the single SaveChangesAsync below.
        _db.ChatMessages.Add(userMsg);

        // An error takes priority over the fix note. On success after healing, the note is
        // followed by the explanation from the first model reply.
        var assistantText = error is not null
            ? $"I generated the SQL but it produced an error:\n\n{error}\n\nYou can try rephrasing your question or check the schema."
            : quietFixNote is not null
                ? $"{quietFixNote}\n\n{explanation}"
                : explanation;

        // Sql holds the last SQL attempted, even when every attempt failed.
        var asstMsg = new ChatMessage
        {
            UserId = userId,
            ConnectorId = req.ConnectorId,
            Role = "assistant",
            Content = assistantText,
            Sql = sql,
            RowCount = rowCount,
            DurationMs = elapsed,
            CreatedAt = DateTime.UtcNow
        };
        _db.ChatMessages.Add(asstMsg);
        await _db.SaveChangesAsync(ct);

        // Build response
        return new ChatResponse
        {
            Id = asstMsg.Id,
            Explanation = assistantText,
            Sql = sql,
            Columns = result?.Columns.Select(c => c.Name).ToList() ?? new List<string>(),
            Rows = result?.Rows ?? new List<object?[]>(),
            Chart = chart?.CanChart == true ? chart : null,
            ElapsedMs = elapsed,
            RowCount = rowCount,
            CreatedAt = asstMsg.CreatedAt,
            Error = error
        };
    }

    /// <summary>
    /// Admin is decided only by the "admin" role on the request's principal.
    /// </summary>
    private static bool IsAdmin(System.Security.Claims.ClaimsPrincipal? user) =>
        user is not null && user.IsInRole("admin");

    /// <summary>
    /// Given a schema, a failing SQL statement, and the database's own error
    /// message, ask the model for a corrected SELECT. Returns the new SQL and a
    /// short explanation, or empty strings if the model can't produce one.
    /// </summary>
    private async Task<(string Sql, string Explanation)> HealSqlAsync(
        string schemaText, string sql, string error, CancellationToken ct)
    {
        // The marker lines requested here are exactly what ParseFixedSql searches for, so the two
        // must change together.
        const string prompt = """
            You are a senior database engineer who fixes broken SQL. Given a database schema, a SQL statement that produced an error, produce a corrected SELECT statement.
            Respond in this exact format:
            FIXED_SQL_BEGIN
            <the corrected SQL, no markdown fences>
            FIXED_SQL_END
            EXPLANATION
            <short explanation of the fix>
            Rules:
            - Only use tables and columns that exist in the SCHEMA. Never invent identifiers.
            - Keep the user's intent intact - fix the broken part, do not redesign the query.
            - Return SELECT statements only.
            """;

        // The user message is labelled SCHEMA, ORIGINAL_SQL and ERROR_FROM_DATABASE sections,
        // followed by a "Fix it:" line.
        var user = new StringBuilder();
        user.AppendLine($"SCHEMA:\n{schemaText}");
        user.AppendLine();
        user.AppendLine("ORIGINAL_SQL:");
        user.AppendLine(sql);
        user.AppendLine();
        user.AppendLine("ERROR_FROM_DATABASE:");
        user.AppendLine(error.Trim());
        user.AppendLine();
        user.AppendLine("Fix it:");

        // Any exception from the model call propagates to AskAsync, where it ends healing.
        var raw = await _ollama.CompleteAsync(prompt, user.ToString(), ct);
        return ParseFixedSql(raw);
    }

    /// <summary>
    /// Dedicated, unambiguous markers for the healed SQL. Unlike the SQL/Explanation
    /// parser, these won't collide when the model returns SQL inside prose.
    /// </summary>
    private static (string Sql, string Explanation) ParseFixedSql(string raw)
    {
        // Both markers are matched case-insensitively at their first occurrence.
        var beginIdx = raw.IndexOf("FIXED_SQL_BEGIN", StringComparison.OrdinalIgnoreCase);
        var endIdx = raw.IndexOf("FIXED_SQL_END", StringComparison.OrdinalIgnoreCase);

        // The markers are used only if the end marker follows the begin marker. Otherwise parsing
        // drops to the fenced-block fallback.
        if (beginIdx >= 0 && endIdx > beginIdx)
        {
            // The newline search is limited to the span between the two markers.
            var newlineAfter = raw.IndexOf('\n', beginIdx, endIdx - beginIdx);
            // The SQL starts on the line after the begin marker, so any text on the marker's own
            // line is ignored; with both markers on one line it starts right after the begin marker.
            var sqlText = newlineAfter > 0
                ? raw[(newlineAfter + 1)..endIdx].Trim()
                : raw[(beginIdx + "FIXED_SQL_BEGIN".Length)..endIdx].Trim();

            // Everything after the end marker becomes the explanation, with leading colons,
            // newlines and spaces removed. For example, "FIXED_SQL_BEGIN\nSELECT
            // 1;\nFIXED_SQL_END" yields SQL "SELECT 1" and an empty explanation.
            var explanationText = endIdx + "FIXED_SQL_END".Length < raw.Length
                ? raw[(endIdx + "FIXED_SQL_END".Length)..].TrimStart(':', '\n', '\r', ' ').Trim()
                : "";

            // Empty text between the markers is not accepted and falls through to the fence
            // search.
            if (!string.IsNullOrWhiteSpace(sqlText))
                return (sqlText.TrimEnd(';'), explanationText);
        }

        // Fallback: look for a ``` fenced block.
        var fenceStart = raw.IndexOf("```", StringComparison.Ordinal);
        // fenceEnd is the end of the opening fence line, and the closing fence is searched from
        // there, so a language tag on the opening line is skipped.
        if (fenceStart >= 0)
        {
            var fenceEnd = raw.IndexOf('\n', fenceStart);
            var closingFence = raw.IndexOf("```", fenceEnd is > 0 ? fenceEnd : fenceStart + 3, StringComparison.Ordinal);
            if (fenceEnd > 0 && closingFence > fenceEnd)
            {
                var code = raw[(fenceEnd + 1)..closingFence].Trim();
                if (code.StartsWith("sql", StringComparison.OrdinalIgnoreCase))
                    code = code[3..].Trim();
                if (!string.IsNullOrWhiteSpace(code))
                    return (code.TrimEnd(';'), "");
            }
        }

        // Two empty strings tell AskAsync that no usable correction came back, which stops the
        // healing loop.
        return ("", "");
    }

    private string BuildSystemPrompt()
    {
        // The "SQL:" line required by this format is the first marker ParseAiResponse looks for,
        // so changing the format here means changing the parser too.
        return """
        You are a senior database analyst embedded in a data exploration tool. Given a database schema and a user's natural language question, generate a single, correct SQL SELECT statement.

        Rules:
        - Return ONLY a SELECT statement. Never INSERT, UPDATE, DELETE, DROP, ALTER, or any DDL/DML.
        - Use only tables and columns that exist in the provided SCHEMA. Never invent identifiers. Match the exact casing shown in the SCHEMA.
        - IMPORTANT identifier casing: in PostgreSQL, unquoted identifiers are folded to lowercase. If a table or column name in the SCHEMA contains uppercase letters (e.g. "UserInfo", "CustomerId"), you MUST write it quoted with double quotes (e.g. "public"."UserInfo") or the query will fail with 'relation does not exist'. Use quoted mixed-case identifiers exactly as listed in the schema.
        - Include human-readable label columns (names, descriptions) alongside any ID/foreign-key column.
        - Use clear, readable column aliases where they improve readability.
        - Order results sensibly (by name, by value descending, etc.) unless the user specifies otherwise.
        - For time-series and date queries, GROUP BY the date/time period and ORDER BY the date ascending so trends and charts are chronological.
        - When querying dates, ensure clean date expressions (e.g. 'Sun, 23rd Aug') as the primary grouping dimension.
        - Limit results to a reasonable number (e.g. TOP 50 or LIMIT 50) for browsing.

        Response format:
        First, write a brief 1-3 sentence explanation of what the query does.
        Then write the SQL on its own line prefixed by exactly this marker:
        SQL:
         followed by the SELECT statement.

        Example:
        Here are the top 10 customers by total order amount, showing their names and spend.
        SQL:
        SELECT c.customer_name, SUM(o.amount) AS total_spent FROM customers c JOIN orders o ON c.id = o.customer_id GROUP BY c.customer_name ORDER BY total_spent DESC LIMIT 10
        """;
    }

    /// <summary>
    /// Builds SCHEMA, then an optional CONVERSATION HISTORY, then USER QUESTION, separated by blank
    /// lines. History is left out when it is blank.
    /// </summary>
    private static string BuildUserPrompt(string schemaText, string userMessage, string historyContext)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"SCHEMA:\n{schemaText}");
        if (!string.IsNullOrWhiteSpace(historyContext))
        {
            sb.AppendLine();
            sb.AppendLine("CONVERSATION HISTORY:");
            sb.AppendLine(historyContext);
        }
        sb.AppendLine();
        sb.AppendLine($"USER QUESTION:\n{userMessage}");
        sb.AppendLine();
        sb.AppendLine("Write the SQL. Remember to include human-readable name/label columns, not just IDs, so the output is understandable.");
        return sb.ToString();
    }

    private static string BuildHistoryContext(List<ChatHistoryItem>? history)
    {
        if (history is null || history.Count == 0) return "";
        var sb = new StringBuilder();
        // Only the last 10 items are used, in the order given. An assistant item also carries its
        // SQL on a bracketed line.
        foreach (var h in history.TakeLast(10))
        {
            sb.AppendLine($"{h.Role}: {h.Content}");
            if (h.Role == "assistant" && !string.IsNullOrWhiteSpace(h.Sql))
                sb.AppendLine($"  [Generated SQL: {h.Sql}]");
        }
        return sb.ToString();
    }

    private static (string Sql, string Explanation) ParseAiResponse(string response)
    {
        var clean = response.Trim();

        // Find "SQL:" marker - tolerant of leading newlines and SQL markdown formatting
        var markers = new[] { "SQL:\n", "```sql\n", "```\n" };
        int sqlSectionStart = -1;
        var matchedMarker = "";

        foreach (var marker in markers)
        {
            var idx = clean.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) { sqlSectionStart = idx; matchedMarker = marker; break; }
        }

        string explanation, sql;

        if (sqlSectionStart >= 0)
        {
            // All text before the matched marker is the explanation. For example, "Top
            // customers.\nSQL:\nSELECT * FROM t;" gives "Top customers." and SQL "SELECT * FROM
            // t".
            explanation = clean[..sqlSectionStart].Trim();
            var afterMarker = clean[(sqlSectionStart + matchedMarker.Length)..].Trim();

            // Strip trailing ``` if this was a ```sql block
            var fence = afterMarker.LastIndexOf("```", StringComparison.Ordinal);
            // Cuts at the last ``` so a closing fence and anything after it is dropped.
            if (fence > 0) afterMarker = afterMarker[..fence].Trim();

            sql = afterMarker.TrimEnd(';');
        }
        else
        {
            // No marker found - try to find SELECT directly
            var lines = clean.Split('\n');
            var selectLines = new List<string>();
            var explLines = new List<string>();
            var inSelect = false;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (!inSelect && trimmed.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                    inSelect = true;

                if (inSelect) selectLines.Add(line);
                else if (!string.IsNullOrWhiteSpace(trimmed)) explLines.Add(trimmed);
            }

            explanation = explLines.Count > 0 ? string.Join(" ", explLines) : "Here's the query I generated.";
            sql = string.Join("\n", selectLines).Trim().TrimEnd(';');
        }

        // Throwing here prevents an empty query from reaching execution or being saved.
        if (string.IsNullOrWhiteSpace(sql))
            throw new InvalidOperationException("AI did not generate valid SQL. Try rephrasing your question.");

        // A blank explanation is replaced with a default sentence, so callers always get text.
        return (sql, string.IsNullOrWhiteSpace(explanation) ? "Here's the query I generated." : explanation);
    }

    /// <summary>
    /// Get chat history for a connector, most recent first.
    /// </summary>
    public async Task<List<ChatMessageDto>> GetHistoryAsync(string? userId, Guid connectorId, int limit, CancellationToken ct)
    {
        // Filters on exact userId equality, so a null userId returns only rows saved with a null
        // UserId. Newest first, at most limit rows.
        return await _db.ChatMessages.AsNoTracking()
            .Where(m => m.UserId == userId && m.ConnectorId == connectorId)
            .OrderByDescending(m => m.CreatedAt)
            .Take(limit)
            .Select(m => new ChatMessageDto
            {
                Id = m.Id,
                Role = m.Role,
                Content = m.Content,
                Sql = m.Sql,
                RowCount = m.RowCount,
                DurationMs = m.DurationMs,
                CreatedAt = m.CreatedAt
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Clear all chat history for a connector.
    /// </summary>
    public async Task ClearHistoryAsync(string? userId, Guid connectorId, CancellationToken ct)
    {
        // ExecuteDeleteAsync deletes the rows directly in the database without loading them, so no
        // SaveChangesAsync is needed and tracked entities are not updated.
        await _db.ChatMessages
            .Where(m => m.UserId == userId && m.ConnectorId == connectorId)
            .ExecuteDeleteAsync(ct);
    }
}
