namespace DbTools.Providers;

/// <summary>Tables and views of a database as a provider reads them.</summary>
public class DatabaseSchema
{
    public string DbKind { get; set; } = "";
    public List<TableInfo> Tables { get; set; } = new();
    public List<ViewInfo> Views { get; set; } = new();
}

public class TableInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"Schema.Name", or Name alone when there is no schema.</summary>
    public string FullName => string.IsNullOrEmpty(Schema) ? Name : $"{Schema}.{Name}";
    public List<ColumnInfo> Columns { get; set; } = new();
    public List<IndexInfo> Indexes { get; set; } = new();
    public List<ForeignKeyInfo> ForeignKeys { get; set; } = new();
}

public class ColumnInfo
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsNullable { get; set; }
    public string? DefaultValue { get; set; }
    public int Ordinal { get; set; }
    public int? MaxLength { get; set; }
    public int? NumericPrecision { get; set; }
    public int? NumericScale { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsComputed { get; set; }
    public bool IsPrimary { get; set; }
}

public class IndexInfo
{
    public string Name { get; set; } = "";
    public bool IsUnique { get; set; }
    public bool IsPrimary { get; set; }
    public List<string> Columns { get; set; } = new();
    public string? Filter { get; set; }
}

public class ForeignKeyInfo
{
    public string Name { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public string ReferencedTable { get; set; } = "";
    public List<string> ReferencedColumns { get; set; } = new();
    public string? OnDelete { get; set; }
    public string? OnUpdate { get; set; }
}

public class ViewInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string FullName => string.IsNullOrEmpty(Schema) ? Name : $"{Schema}.{Name}";
    public string? Definition { get; set; }
}

/// <summary>The first result set of a query, capped at the requested number of rows.</summary>
public class QueryResult
{
    public List<QueryColumn> Columns { get; set; } = new();
    public List<object?[]> Rows { get; set; } = new();
    public int RowCount { get; set; }
    public long ElapsedMs { get; set; }
    public string? Message { get; set; }
    public bool Truncated { get; set; }
}

public class QueryColumn
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsNumeric { get; set; }
}

public class BackupRequest
{
    public BackupMode Mode { get; set; }
    public BackupCompression Compression { get; set; }
    public DbTools.Backups.BackupToolOptions? Tools { get; set; }
}

public class RestoreRequest
{
    public BackupMode Mode { get; set; }
    public BackupCompression Compression { get; set; }
    public DbTools.Backups.BackupToolOptions? Tools { get; set; }
    public bool CleanFirst { get; set; }
}

public class BackupArtifact
{
    public string SuggestedFileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    public long BytesWritten { get; set; }
    public string? Sha256 { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public string? Notes { get; set; }
}

public class RestoreArtifact
{
    public long BytesRead { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public string? Notes { get; set; }
}
