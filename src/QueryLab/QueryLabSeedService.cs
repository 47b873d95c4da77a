using DbTools.Auth;
using DbTools.Providers;
using Microsoft.EntityFrameworkCore;

namespace DbTools.QueryLab;

/// <summary>
/// Creates demo Query Lab pages on request: one page per connector, with catalogue queries written
/// for that connector's database kind. Never runs at startup.
/// </summary>
public class QueryLabSeedService
{
    private readonly AppDbContext _db;
    public QueryLabSeedService(AppDbContext db) { _db = db; }

    /// <summary>
    /// Seeds a page for each given connector, or for every connector the user may use when none is
    /// given (all for an admin, their own otherwise). Throws InvalidOperationException when no
    /// usable connector remains.
    /// </summary>
    public async Task<(int Pages, int Cards, int ConnectorsUsed)> SeedAsync(string userId, bool isAdmin, List<Guid>? connectorIds, string? pageNamePrefix, CancellationToken ct)
    {
        var q = _db.Connectors.AsNoTracking().AsQueryable();
        if (!isAdmin) q = q.Where(c => c.CreatedById == userId);
        if (connectorIds is { Count: > 0 }) q = q.Where(c => connectorIds.Contains(c.Id));
        var connectors = await q.OrderBy(c => c.Label).ToListAsync(ct);
        if (connectors.Count == 0) throw new InvalidOperationException("No usable connector to seed Query Lab pages from.");

        var prefix = string.IsNullOrWhiteSpace(pageNamePrefix) ? "Demo" : pageNamePrefix.Trim();
        var order = await _db.QueryLabPages.Where(p => p.CreatedById == userId).MaxAsync(p => (int?)p.Order, ct) ?? 0;
        int cards = 0;
        foreach (var c in connectors)
        {
            var page = new QueryLabPage
            {
                Name = $"{prefix} - {c.Label}",
                Description = $"Catalogue overview of {c.Label} ({c.DbKind}).",
                Order = ++order,
                CreatedById = userId
            };
            var n = 0;
            foreach (var (title, chart, sql) in CardsFor(c.DbKind))
                page.Cards.Add(new QueryLabCard { Title = title, ChartType = chart, Sql = sql, ConnectorId = c.Id, Order = ++n });
            cards += n;
            _db.QueryLabPages.Add(page);
        }
        await _db.SaveChangesAsync(ct);
        return (connectors.Count, cards, connectors.Count);
    }

    /// <summary>Title, chart type and catalogue SQL of the demo cards for one database kind.</summary>
    private static (string Title, string Chart, string Sql)[] CardsFor(DbKind kind) => kind switch
    {
        DbKind.Postgres => new[]
        {
            ("Tables", "stat", "SELECT COUNT(*) AS table_count FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND table_schema NOT IN ('pg_catalog', 'information_schema')"),
            ("Largest tables", "bar", "SELECT c.relname AS table_name, pg_total_relation_size(c.oid) AS total_bytes FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'r' AND n.nspname NOT IN ('pg_catalog', 'information_schema') ORDER BY total_bytes DESC LIMIT 10"),
            ("Tables per schema", "pie", "SELECT table_schema AS schema_name, COUNT(*) AS table_count FROM information_schema.tables WHERE table_type = 'BASE TABLE' GROUP BY table_schema ORDER BY table_count DESC"),
            ("Columns by data type", "doughnut", "SELECT data_type, COUNT(*) AS column_count FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema') GROUP BY data_type ORDER BY column_count DESC"),
            ("Columns by position", "line", "SELECT ordinal_position, COUNT(*) AS column_count FROM information_schema.columns WHERE table_schema NOT IN ('pg_catalog', 'information_schema') GROUP BY ordinal_position ORDER BY ordinal_position"),
        },
        DbKind.MySql or DbKind.MariaDb => new[]
        {
            ("Tables", "stat", "SELECT COUNT(*) AS table_count FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND table_schema = DATABASE()"),
            ("Largest tables", "bar", "SELECT table_name AS table_name, COALESCE(data_length, 0) + COALESCE(index_length, 0) AS total_bytes FROM information_schema.tables WHERE table_type = 'BASE TABLE' AND table_schema = DATABASE() ORDER BY total_bytes DESC LIMIT 10"),
            ("Tables per schema", "pie", "SELECT table_schema AS schema_name, COUNT(*) AS table_count FROM information_schema.tables WHERE table_type = 'BASE TABLE' GROUP BY table_schema ORDER BY table_count DESC"),
            ("Columns by data type", "doughnut", "SELECT data_type AS data_type, COUNT(*) AS column_count FROM information_schema.columns WHERE table_schema = DATABASE() GROUP BY data_type ORDER BY column_count DESC"),
            ("Columns by position", "line", "SELECT ordinal_position AS ordinal_position, COUNT(*) AS column_count FROM information_schema.columns WHERE table_schema = DATABASE() GROUP BY ordinal_position ORDER BY ordinal_position"),
        },
        DbKind.SqlServer => new[]
        {
            ("Tables", "stat", "SELECT COUNT(*) AS table_count FROM sys.tables"),
            ("Largest tables", "bar", "SELECT TOP 10 t.name AS table_name, SUM(a.total_pages) * 8192 AS total_bytes FROM sys.tables t JOIN sys.indexes i ON i.object_id = t.object_id JOIN sys.partitions p ON p.object_id = i.object_id AND p.index_id = i.index_id JOIN sys.allocation_units a ON a.container_id = p.partition_id GROUP BY t.name ORDER BY total_bytes DESC"),
            ("Tables per schema", "pie", "SELECT s.name AS schema_name, COUNT(*) AS table_count FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id GROUP BY s.name ORDER BY table_count DESC"),
            ("Columns by data type", "doughnut", "SELECT ty.name AS data_type, COUNT(*) AS column_count FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id JOIN sys.types ty ON ty.user_type_id = c.user_type_id GROUP BY ty.name ORDER BY column_count DESC"),
            ("Columns by position", "line", "SELECT c.column_id AS ordinal_position, COUNT(*) AS column_count FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id GROUP BY c.column_id ORDER BY c.column_id"),
        },
        _ => new[]
        {
            ("Tables", "stat", "SELECT COUNT(*) AS table_count FROM sqlite_master WHERE type = 'table'"),
            ("Widest tables", "bar", "SELECT m.name AS table_name, COUNT(*) AS column_count FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' GROUP BY m.name ORDER BY column_count DESC LIMIT 10"),
            ("Objects by type", "pie", "SELECT type AS object_type, COUNT(*) AS object_count FROM sqlite_master GROUP BY type ORDER BY object_count DESC"),
            ("Columns by data type", "doughnut", "SELECT p.type AS data_type, COUNT(*) AS column_count FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' GROUP BY p.type ORDER BY column_count DESC"),
            ("Columns by position", "line", "SELECT p.cid + 1 AS ordinal_position, COUNT(*) AS column_count FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' GROUP BY p.cid ORDER BY p.cid"),
        },
    };
}
