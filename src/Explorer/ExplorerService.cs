/*
 * Runs SQL against a stored connector and logs queries to history. RunAsync loads the connector
 * with its SSH tunnel, then checks ownership (admins skip this), the license and write permission.
 * It then clamps the row limit, executes through a provider and attaches a chart suggestion.
 * LooksLikeWrite drives the write check by reducing the SQL to uppercase word tokens outside
 * comments and quoted text. RecordHistory is called on its own and saves at once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using DbTools.Auth;
using DbTools.Connectors;
using DbTools.Providers;

namespace DbTools.Explorer;

public class ExplorerService
{
    private readonly ExplorerOptions _opt;
    private readonly LicenseService _license;
    public ExplorerService(IOptions<ExplorerOptions> opt, LicenseService license) { _opt = opt.Value; _license = license; }

    public async Task<(QueryResult Result, ChartSuggestion Chart, Connector Connector)> RunAsync(AppDbContext db, SshTunnelService ssh, string userId, bool isAdmin, ExplorerQueryRequest req, CancellationToken ct)
    {
        var connector = await db.Connectors.AsNoTracking().Include(x => x.SshTunnel).FirstOrDefaultAsync(x => x.Id == req.ConnectorId, ct)
            ?? throw new InvalidOperationException("Connector not found.");
        if (!isAdmin && connector.CreatedById != userId) throw new UnauthorizedAccessException("Not your connector.");
        _license.EnsureConnectorAllowed(db, req.ConnectorId);
        if (string.IsNullOrWhiteSpace(req.Sql)) throw new InvalidOperationException("SQL is empty.");
        var isWrite = LooksLikeWrite(req.Sql);
        if (isWrite && !connector.AllowWrites) throw new InvalidOperationException("Connector is read-only. Enable AllowWrites on the connector to run non-SELECT statements.");
        // The requested limit is capped by HardMaxRows, so a hard maximum of 5000 and a request of
        // 10000 give 5000. An omitted limit uses DefaultMaxRows, and any result below 1 also falls
        // back to DefaultMaxRows.
        var maxRows = Math.Min(_opt.HardMaxRows, req.MaxRows ?? _opt.DefaultMaxRows);
        if (maxRows < 1) maxRows = _opt.DefaultMaxRows;
        await using var provider = ProviderRegistry.Create(connector, ssh);
        var result = await provider.ExecuteQueryAsync(req.Sql, maxRows, _opt.QueryTimeoutSeconds, ct);
        if (isWrite) result.Message = "Statement executed (writes allowed on this connector).";
        var chart = ChartDetector.Suggest(result);
        return (result, chart, connector);
    }

    public async Task RecordHistory(AppDbContext db, string userId, Guid connectorId, string sql, int durationMs, int rowCount, string? error, CancellationToken ct)
    {
        // Stored SQL keeps only its first 8000 characters.
        db.QueryHistory.Add(new QueryHistoryEntry { UserId = userId, ConnectorId = connectorId, Sql = sql.Length > 8000 ? sql[..8000] : sql, RanAt = DateTime.UtcNow, DurationMs = durationMs, RowCount = rowCount, Error = error });
        await db.SaveChangesAsync(ct);
    }

    public static bool LooksLikeWrite(string sql)
    {
        var words = new System.Text.StringBuilder(sql.Length);
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // A line comment is skipped up to its newline, which the loop increment then passes.
            // Each removed span becomes one space, so the words on either side stay separate.
            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                while (i < sql.Length && sql[i] != '\n') i++;
                words.Append(' ');
            }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*' && !(i + 2 < sql.Length && (sql[i + 2] == '!' || sql[i + 2] == '+')))
            {
                var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                words.Append(' ');
            }
            else if (c is '\'' or '"' or '`' or '[')
            {
                var close = c == '[' ? ']' : c;
                var end = sql.IndexOf(close, i + 1);
                i = end < 0 ? sql.Length : end;
                words.Append(' ');
            }
            else if (c == '(') words.Append(" ( ");
            else words.Append(char.IsLetterOrDigit(c) || c == '_' ? char.ToUpperInvariant(c) : ' ');
        }
        var list = words.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // REPLACE followed by "(" is the string function; otherwise it is MySQL's or SQLite's REPLACE statement.
        return list.Where((w, i) => w is "INSERT" or "UPDATE" or "DELETE" or "CREATE" or "REVOKE" or "MERGE" or "ALTER" or "GRANT" or "DROP" or "TRUNCATE"
                or "EXEC" or "EXECUTE" or "CALL" or "UPSERT" || (w == "REPLACE" && list.ElementAtOrDefault(i + 1) != "(")).Any();
    }
}
