/*
 * Connects to SQL Server and serves catalog listing, schema discovery, ad-hoc queries, and backup
 * and restore through one SqlConnection built from a Connector. That connection may be routed
 * through an SSH tunnel's local port. Every method that uses it opens it on first use and leaves
 * it open for later calls. GetSchemaAsync builds tables from its column pass first, then attaches
 * indexes and foreign keys only to those tables. Backup and restore dispatch on BackupMode:
 * Logical writes a schema script or pipes a script into sqlcmd, while Native runs BACKUP or
 * RESTORE DATABASE through a temp .bak file copied to or from the caller's stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DbTools.Connectors;
using Microsoft.Data.SqlClient;

namespace DbTools.Providers;

/// <summary>
/// SQL Server implementation of DbProviderBase; the Connection and Tunnel it assigns in the
/// constructor are shared by every method below.
/// </summary>
public class SqlServerProvider : DbProviderBase
{
    public override DbKind Kind => DbKind.SqlServer;
    /// <summary>
    /// These two modes match the arms of BackupAsync and RestoreAsync; any other mode makes both
    /// throw NotSupportedException.
    /// </summary>
    public override IReadOnlyList<BackupMode> SupportedBackupModes { get; } =
        new[]{ BackupMode.Logical, BackupMode.Native };

    /// <summary>
    /// Builds the connection string once and creates the connection without opening it, so the
    /// first query method called pays the open cost.
    /// </summary>
    public SqlServerProvider(Connector c, SshTunnelHandle? tunnel)
    {
        _c = c;
        Tunnel = tunnel;
        var csb = new SqlConnectionStringBuilder
        {
            DataSource     = tunnel is not null ? $"127.0.0.1,{tunnel.LocalPort}"
                              : !string.IsNullOrEmpty(c.Host) ? $"{c.Host},{c.Port ?? 1433}"
                              : c.Database,
            InitialCatalog = c.Database ?? "",
            UserID         = c.Username ?? "",
            Password       = Dpapi.Unprotect(c.PasswordProtected) ?? "",
            TrustServerCertificate = tunnel is not null,
            ConnectTimeout = 15,
            ApplicationName = "DbTools",
        };
        // Integrated security if no user provided
        if (string.IsNullOrEmpty(csb.UserID))
            csb.IntegratedSecurity = true;

        Connection = new SqlConnection(csb.ConnectionString);
    }

    /// <summary>
    /// Kept after construction because backup and restore reread Database, Host, Port, Username and
    /// the protected password from it.
    /// </summary>
    private readonly Connector _c;

    /// <summary>
    /// Round-trips a trivial query; any connection or login failure surfaces as the exception
    /// thrown by OpenAsync or ExecuteScalarAsync.
    /// </summary>
    public override async Task PingAsync(CancellationToken ct = default)
    {
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT 1";
        var v = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalarAsync gives null only when the query returns no row, which this query
        // should never do.
        if (v is null) throw new InvalidOperationException("Ping returned no value.");
    }

    public override async Task<IReadOnlyList<string>> ListDatabasesAsync(CancellationToken ct = default)
    {
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        // The four system databases are excluded, so a server with only system databases yields an
        // empty list.
        cmd.CommandText = "SELECT name FROM sys.databases WHERE name NOT IN ('master','tempdb','model','msdb') ORDER BY name";
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public override async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct = default)
    {
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        // Filters out sys, INFORMATION_SCHEMA, guest and the fixed database-role schemas, leaving
        // user-created schemas and dbo.
        cmd.CommandText = """
            SELECT name FROM sys.schemas
            WHERE name NOT IN ('sys','INFORMATION_SCHEMA','guest','db_owner','db_accessadmin',
              'db_securityadmin','db_ddladmin','db_backupoperator','db_datareader',
              'db_datawriter','db_denydatareader','db_denydatawriter')
            ORDER BY name
            """;
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Runs four catalog queries in sequence on the shared connection and assembles one
    /// DatabaseSchema. The column pass must come first because the index and foreign-key passes
    /// only attach to tables it created.
    /// </summary>
    public override async Task<DatabaseSchema> GetSchemaAsync(
        IReadOnlyList<string>? schemas = null,
        CancellationToken ct = default)
    {
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        var db = new DatabaseSchema { DbKind = "SqlServer" };
        // A null or empty list means no filter; otherwise matching ignores case, so "DBO" keeps
        // rows from "dbo".
        var sch = schemas is { Count: > 0 } ? new HashSet<string>(schemas, StringComparer.OrdinalIgnoreCase) : null;

        // Columns
        await using (var cmd = Connection.CreateCommand())
        {
            // Only base tables are read, ordered so each table's columns arrive together in
            // ordinal order. COLUMNPROPERTY returns 1 for identity or computed columns.
            cmd.CommandText = """
                SELECT t.TABLE_SCHEMA, t.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.IS_NULLABLE, c.COLUMN_DEFAULT,
                       c.ORDINAL_POSITION, c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE,
                       COLUMNPROPERTY(OBJECT_ID(QUOTENAME(t.TABLE_SCHEMA)+'.'+QUOTENAME(t.TABLE_NAME)), c.COLUMN_NAME, 'IsIdentity') AS IsIdentity,
                       COLUMNPROPERTY(OBJECT_ID(QUOTENAME(t.TABLE_SCHEMA)+'.'+QUOTENAME(t.TABLE_NAME)), c.COLUMN_NAME, 'IsComputed') AS IsComputed
                FROM INFORMATION_SCHEMA.TABLES t
                JOIN INFORMATION_SCHEMA.COLUMNS c ON c.TABLE_SCHEMA=t.TABLE_SCHEMA AND c.TABLE_NAME=t.TABLE_NAME
                WHERE t.TABLE_TYPE='BASE TABLE'
                ORDER BY t.TABLE_SCHEMA, t.TABLE_NAME, c.ORDINAL_POSITION
                """;
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                // Schema filtering is done client-side on each row, so the query still returns
                // every schema's columns.
                if (sch is not null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                // Table lookup compares schema and name exactly, so each table gets one TableInfo
                // no matter how many column rows it has.
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
                if (t is null) { t = new TableInfo { Schema = schemaName, Name = tableName }; db.Tables.Add(t); }
                // DataType is the normalized text from NormalizeType, while MaxLength,
                // NumericPrecision and NumericScale keep the raw catalog values; MaxLength is -1
                // for (max) types.
                t.Columns.Add(new ColumnInfo
                {
                    Name     = r.GetString(2),
                    DataType = NormalizeType(r.GetString(3), r.IsDBNull(7) ? null : r.GetInt32(7),
                                              r.IsDBNull(8) ? null : r.GetByte(8),
                                              r.IsDBNull(9) ? null : r.GetInt32(9)),
                    IsNullable = r.GetString(4) == "YES",
                    DefaultValue = r.IsDBNull(5) ? null : r.GetString(5),
                    Ordinal = r.GetInt32(6),
                    MaxLength = r.IsDBNull(7) ? null : r.GetInt32(7),
                    NumericPrecision = r.IsDBNull(8) ? null : r.GetByte(8),
                    NumericScale = r.IsDBNull(9) ? null : r.GetInt32(9),
                    IsIdentity = r.GetInt32(10) == 1,
                    IsComputed = r.GetInt32(11) == 1,
                });
            }
        }

        // Indexes
        await using (var cmd = Connection.CreateCommand())
        {
            // STRING_AGG joins each index's column names in key_ordinal order into one
            // comma-separated string. Hypothetical indexes are excluded.
            cmd.CommandText = """
                SELECT s.name, t.name, i.name, i.is_unique, i.is_primary_key,
                       STRING_AGG(c.name, ',') WITHIN GROUP (ORDER BY ic.key_ordinal) AS cols
                FROM sys.indexes i
                JOIN sys.tables t ON t.object_id = i.object_id
                JOIN sys.schemas s ON s.schema_id = t.schema_id
                JOIN sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id
                JOIN sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id
                WHERE i.is_hypothetical = 0
                GROUP BY s.name, t.name, i.name, i.is_unique, i.is_primary_key
                """;
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                if (sch is not null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
                // Indexes on tables skipped by the column pass, such as filtered-out schemas, are
                // dropped here.
                if (t is null) continue;
                // Columns splits the aggregated string back into a list, e.g. "OrderId,LineNo"
                // becomes two entries. The IsPrimary pass just below reads this list.
                t.Indexes.Add(new IndexInfo
                {
                    Name = r.GetString(2),
                    IsUnique = r.GetBoolean(3),
                    IsPrimary = r.GetBoolean(4),
                    Columns = r.GetString(5).Split(',').ToList(),
                });
            }
        }
        // The columns of the primary index are the key columns.
        foreach (var t in db.Tables) foreach (var col in t.Columns) col.IsPrimary = t.Indexes.Any(i => i.IsPrimary && i.Columns.Contains(col.Name));

        // Foreign keys
        await using (var cmd = Connection.CreateCommand())
        {
            // Both column lists are ordered by constraint_column_id, so position i in Columns
            // pairs with position i in ReferencedColumns.
            cmd.CommandText = """
                SELECT s.name, t.name, fk.name,
                       STRING_AGG(c1.name, ',') WITHIN GROUP (ORDER BY fkc.constraint_column_id),
                       rs.name, rt.name,
                       STRING_AGG(c2.name, ',') WITHIN GROUP (ORDER BY fkc.constraint_column_id),
                       fk.delete_referential_action_desc, fk.update_referential_action_desc
                FROM sys.foreign_keys fk
                JOIN sys.tables t ON t.object_id=fk.parent_object_id
                JOIN sys.schemas s ON s.schema_id=t.schema_id
                JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id
                JOIN sys.columns c1 ON c1.object_id=fkc.parent_object_id AND c1.column_id=fkc.parent_column_id
                JOIN sys.tables rt ON rt.object_id=fk.referenced_object_id
                JOIN sys.schemas rs ON rs.schema_id=rt.schema_id
                JOIN sys.columns c2 ON c2.object_id=fkc.referenced_object_id AND c2.column_id=fkc.referenced_column_id
                GROUP BY s.name, t.name, fk.name, rs.name, rt.name, fk.delete_referential_action_desc, fk.update_referential_action_desc
                """;
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                if (sch is not null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
                if (t is null) continue;
                // ReferencedTable is schema-qualified, e.g. "dbo.Customers". OnDelete and OnUpdate
                // carry the catalog's action text, such as NO_ACTION or CASCADE.
                t.ForeignKeys.Add(new ForeignKeyInfo
                {
                    Name = r.GetString(2),
                    Columns = r.GetString(3).Split(',').ToList(),
                    ReferencedTable = r.GetString(4) + "." + r.GetString(5),
                    ReferencedColumns = r.GetString(6).Split(',').ToList(),
                    OnDelete = r.GetString(7),
                    OnUpdate = r.GetString(8),
                });
            }
        }

        // Views
        await using (var cmd = Connection.CreateCommand())
        {
            // LEFT JOIN keeps views whose sys.sql_modules row is missing; Definition is null when
            // the module row or its definition is absent.
            cmd.CommandText = """
                SELECT s.name, v.name, m.definition
                FROM sys.views v
                JOIN sys.schemas s ON s.schema_id=v.schema_id
                LEFT JOIN sys.sql_modules m ON m.object_id=v.object_id
                """;
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                if (sch is not null && !sch.Contains(schemaName)) continue;
                db.Views.Add(new ViewInfo
                {
                    Schema = schemaName,
                    Name = r.GetString(1),
                    Definition = r.IsDBNull(2) ? null : r.GetString(2),
                });
            }
        }

        return db;
    }

    /// <summary>
    /// Timing starts after the connection is open, so ElapsedMs covers query execution plus
    /// building the result capped at maxRows.
    /// </summary>
    public override async Task<QueryResult> ExecuteQueryAsync(string sql, int maxRows, int timeoutSeconds, CancellationToken ct = default)
    {
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await using var r = await ExecuteReaderAsync(sql, timeoutSeconds, ct);
        var res = BuildResult(r, maxRows);
        sw.Stop();
        res.ElapsedMs = sw.ElapsedMilliseconds;
        return res;
    }

    /// <summary>
    /// Builds display type text from INFORMATION_SCHEMA values, whose lengths are in characters.
    /// nvarchar with -1 gives "nvarchar(max)", varchar with 50 gives "varchar(50)", and decimal
    /// with null precision and scale gives "decimal(18,0)".
    /// </summary>
    private static string NormalizeType(string dataType, int? maxLen, byte? precision, int? scale)
        => dataType.ToLowerInvariant() switch
        {
            "varchar" or "nvarchar" or "char" or "nchar" => $"{dataType}({(maxLen is null or -1 ? "max" : maxLen.ToString())})",
            "numeric" or "decimal" => $"{dataType}({precision ?? 18},{scale ?? 0})",
            _ => dataType,
        };

    /// <summary>
    /// Opens the connection if needed, then dispatches on req.Mode. Both paths write into output
    /// and compute the artifact's hash from it.
    /// </summary>
    public override async Task<BackupArtifact> BackupAsync(BackupRequest req, System.IO.Stream output, CancellationToken ct = default)
    {
        if (Connection is null) throw new InvalidOperationException("Connection not open.");
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        return req.Mode switch
        {
            BackupMode.Logical => await LogicalBackupAsync(req, output, ct),
            BackupMode.Native  => await NativeBackupAsync(req, output, ct),
            _ => throw new NotSupportedException($"Backup mode {req.Mode} not supported for SqlServer.")
        };
    }

    /// <summary>
    /// Logical SQL Server export of the connection's initial database: DROP/CREATE TABLE
    /// statements for every user table plus an INSERT column list per table, wrapped in
    /// BEGIN TRAN ; COMMIT ;. Row data is not written.
    /// </summary>
    private async Task<BackupArtifact> LogicalBackupAsync(BackupRequest req, System.IO.Stream output, CancellationToken ct)
    {
        // The UTC start time feeds the header comment, the file-name stamp and StartedAt.
        var started = DateTime.UtcNow;
        var dbName = _c.Database ?? "";
        // Writes pass through the stream returned for req.Compression, while the hash below is
        // computed on the raw output.
        var compressed = BackupStreams.Wrap(req.Compression, output);
        // UTF-8 writer without BOM.
        await using var writer = new StreamWriter(compressed, new System.Text.UTF8Encoding(false), 65536, leaveOpen: true)
        {
            NewLine = "\n"
        };
        // The header lines are SQL comments, so running the script ignores them.
        await writer.WriteLineAsync($"-- Poly Studio logical backup of [{dbName}]");
        await writer.WriteLineAsync($"-- Generated {started:O}");
        // XACT_ABORT ON makes any runtime error roll back the open transaction, so the BEGIN TRAN
        // ... COMMIT script applies entirely or not at all.
        await writer.WriteLineAsync("SET NOCOUNT ON; SET XACT_ABORT ON;");
        await writer.WriteLineAsync("BEGIN TRAN;");
        await writer.WriteLineAsync();

        // Schema (CREATE TABLE)
        await using (var cmd = Connection!.CreateCommand())
        {
            // Reads sys.columns directly, so max_length is in bytes. Joining on user_type_id names
            // alias types by their own name. is_ms_shipped = 0 keeps user tables only.
            cmd.CommandText = """
                SELECT s.name, t.name, c.name, ty.name, c.max_length, c.is_nullable, c.is_identity, c.is_computed, c.precision, c.scale
                FROM sys.tables t
                JOIN sys.schemas s ON s.schema_id = t.schema_id
                JOIN sys.columns c ON c.object_id = t.object_id
                JOIN sys.types ty ON ty.user_type_id = c.user_type_id
                WHERE t.is_ms_shipped = 0
                ORDER BY s.name, t.name, c.column_id
                """;
            cmd.CommandTimeout = 120;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            string? curSchema = null, curTable = null;
            var cols = new List<string>();
            while (await r.ReadAsync(ct))
            {
                var sch = r.GetString(0);
                var tn = r.GetString(1);
                // Rows are ordered by schema and table, so a change in either starts a new CREATE
                // TABLE block; the previous block is closed first.
                if (curSchema != sch || curTable != tn)
                {
                    if (curTable is not null) await writer.WriteLineAsync(");");
                    curSchema = sch; curTable = tn;
                    // For dbo.Orders this emits "IF OBJECT_ID('[dbo].[Orders]') IS NOT NULL DROP
                    // TABLE [dbo].[Orders];", so rerunning the script replaces existing tables.
                    await writer.WriteLineAsync($"IF OBJECT_ID('[{sch}].[{tn}]') IS NOT NULL DROP TABLE [{sch}].[{tn}];");
                    await writer.WriteLineAsync($"CREATE TABLE [{sch}].[{tn}] (");
                    cols = new List<string>();
                }
                var colName = r.GetString(2);
                var colType = r.GetString(3);
                // sys.columns.max_length is in bytes and is -1 for (max) types; nvarchar and nchar
                // take two bytes a character.
                var colLen = r.GetInt16(4);
                var nullable = r.GetBoolean(5);
                var identity = r.GetBoolean(6);
                var generated = r.GetBoolean(7);
                // Lengths are converted back to declared sizes: nvarchar with max_length 100 gives
                // nvarchar(50), varchar with 100 gives varchar(100), and -1 gives "(max)". Decimal
                // and numeric use precision and scale, e.g. decimal(10,2).
                var typeStr = colType.ToLowerInvariant() switch
                {
                    "varchar" or "nvarchar" or "char" or "nchar" or "binary" or "varbinary" =>
                        colLen == -1 ? colType + "(max)"
                        : $"{colType}({(colType.ToLowerInvariant() is "nvarchar" or "nchar" ? colLen / 2 : colLen)})",
                    "decimal" or "numeric" => $"{colType}({r.GetByte(8)},{r.GetByte(9)})",
                    _ => colType,
                };
                // Skip computed columns - they can't be inserted via plain INSERT.
                if (generated) continue;
                // Identity columns are always written as IDENTITY(1,1), whatever seed and
                // increment the source table has.
                var line = $"  [{colName}] {typeStr} {(nullable ? "NULL" : "NOT NULL")}{(identity ? " IDENTITY(1,1)" : "")}";
                cols.Add(line);
                await writer.WriteLineAsync(line + ",");
            }
            // Closes the last table's block, since the loop only closes a block when the next
            // table starts.
            if (curTable is not null) await writer.WriteLineAsync(");");
        }

        await writer.WriteLineAsync();

        // INSERT column lists per table, as comments: row data is not written, and an INSERT
        // without values would not run.
        await using (var cmd = Connection.CreateCommand())
        {
            // Computed columns are excluded here in SQL, matching the schema pass, which skips
            // them in code.
            cmd.CommandText = """
                SELECT s.name, t.name, c.name, c.column_id
                FROM sys.tables t
                JOIN sys.schemas s ON s.schema_id = t.schema_id
                JOIN sys.columns c ON c.object_id = t.object_id
                WHERE t.is_ms_shipped = 0 AND c.is_computed = 0
                ORDER BY s.name, t.name, c.column_id
                """;
            cmd.CommandTimeout = 120;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            string? curTable = null, curSchema = null;
            var cols = new List<string>();
            // A table's line is written once all its columns have been read.
            async Task WriteInsertAsync()
            {
                if (curTable is not null)
                    await writer.WriteLineAsync($"-- INSERT INTO [{curSchema}].[{curTable}] ([{string.Join("],[", cols)}])");
            }
            while (await r.ReadAsync(ct))
            {
                var sch = r.GetString(0);
                var tn = r.GetString(1);
                // Same grouping as the schema pass. For dbo.T with columns Id and Name, the line
                // written is "-- INSERT INTO [dbo].[T] ([Id],[Name])".
                if (curTable != tn || curSchema != sch)
                {
                    await WriteInsertAsync();
                    curTable = tn; curSchema = sch;
                    cols = new List<string>();
                }
                cols.Add(r.GetString(2));
            }
            // Emits the final table's line, which the loop never reaches because no following row
            // triggers it.
            await WriteInsertAsync();
        }

        await writer.WriteLineAsync();
        await writer.WriteLineAsync("COMMIT;");
        // The writer is disposed only when the method returns, so this flush must come before
        // FinalizeGzipAsync. Otherwise buffered text would land after the compressed stream is
        // finalized.
        await writer.FlushAsync();
        await BackupStreams.FinalizeGzipAsync(compressed, ct);
        // Hashing starts only after the compressed stream is finalized, so whatever
        // FinalizeGzipAsync writes to output is covered.
        var hash = await BackupStreams.ComputeSha256Async(output, 0, ct);
        var finished = DateTime.UtcNow;
        // BytesWritten is the file length only when output is a FileStream; any other stream
        // reports 0. The file name gets ".gz" only for Gzip compression.
        return new BackupArtifact
        {
            SuggestedFileName = $"{dbName}_{started:yyyyMMdd_HHmmss}.sql{(req.Compression == BackupCompression.Gzip ? ".gz" : "")}",
            ContentType = req.Compression == BackupCompression.Gzip ? "application/gzip" : "application/sql",
            BytesWritten = output is FileStream f ? f.Length : 0,
            Sha256 = hash,
            StartedAt = started,
            FinishedAt = finished,
            Notes = "Schema + column list only. Row data requires SELECT scripting; per-row INSERT is omitted here to keep artifacts small. Use Native for a full SQL Server backup.",
        };
    }

    /// <summary>
    /// Has the server write a .bak to a temp path, copies that file through the compression wrapper
    /// into output, then deletes it.
    /// </summary>
    private async Task<BackupArtifact> NativeBackupAsync(BackupRequest req, System.IO.Stream output, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var dbName = _c.Database ?? "";
        // Native SQL Server backup writes to a file; it goes to a temp file in the
        // system temp dir and is then copied into the output stream.
        var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"polyStudioBackup_{Guid.NewGuid():N}.bak");
        await using (var cmd = Connection!.CreateCommand())
        {
            // Brackets in the database name are doubled and quotes in the path are doubled, e.g.
            // "a]b" becomes [a]]b]. INIT and FORMAT overwrite any existing media at that path.
            cmd.CommandText = $"BACKUP DATABASE [{dbName.Replace("]", "]]")}] TO DISK = N'{tempFile.Replace("'", "''")}' WITH INIT, FORMAT";
            // Allows up to two hours for large databases before the command times out.
            cmd.CommandTimeout = 7200;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        long size;
        await using (var fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.Read, 65536, useAsync: true))
        {
            // The server has written the file itself; here it is opened at the same path and
            // streamed through the compression wrapper.
            var compressed = BackupStreams.Wrap(req.Compression, output);
            await fs.CopyToAsync(compressed, 65536, ct);
            await BackupStreams.FinalizeGzipAsync(compressed, ct);
            // size is the uncompressed .bak length, not the number of bytes written to output
            // after compression.
            size = fs.Length;
        }
        // A failed delete is ignored so cleanup cannot fail a backup that has already been copied
        // out.
        try { System.IO.File.Delete(tempFile); } catch { }
        var hash = await BackupStreams.ComputeSha256Async(output, 0, ct);
        var finished = DateTime.UtcNow;
        return new BackupArtifact
        {
            SuggestedFileName = $"{dbName}_{started:yyyyMMdd_HHmmss}.bak{(req.Compression == BackupCompression.Gzip ? ".gz" : "")}",
            ContentType = req.Compression == BackupCompression.Gzip ? "application/gzip" : "application/octet-stream",
            BytesWritten = size,
            Sha256 = hash,
            StartedAt = started,
            FinishedAt = finished,
            Notes = "Native BACKUP DATABASE dump. Restore with RESTORE DATABASE on the target server.",
        };
    }

    /// <summary>
    /// Dispatches on req.Mode; only the Native path uses Connection, while Logical runs through the
    /// external sqlcmd tool.
    /// </summary>
    public override async Task<RestoreArtifact> RestoreAsync(RestoreRequest req, System.IO.Stream input, CancellationToken ct = default)
    {
        return req.Mode switch
        {
            BackupMode.Logical => await RestoreLogicalAsync(req, input, ct),
            BackupMode.Native  => await RestoreNativeAsync(req, input, ct),
            _ => throw new NotSupportedException($"Restore mode {req.Mode} not supported for SqlServer.")
        };
    }

    private async Task<RestoreArtifact> RestoreLogicalAsync(RestoreRequest req, System.IO.Stream input, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // Finds sqlcmd from the request's configured path or the SQLCMD_PATH environment variable.
        var resolved = BackupToolLocator.Resolve("sqlcmd", req.Tools?.SqlCmdPath, "SQLCMD_PATH");
        var host = Tunnel is null ? _c.Host : "127.0.0.1";
        var port = Tunnel?.LocalPort ?? (uint)(_c.Port ?? 1433);
        var pwd = Dpapi.Unprotect(_c.PasswordProtected) ?? "";
        var dbName = _c.Database ?? "";
        // Embedded double quotes are backslash-escaped so each value stays a single argument. -b
        // makes sqlcmd exit with a non-zero code on a SQL error, which the ExitCode check below
        // relies on. Without a username sqlcmd uses integrated security (-E), as the connection
        // does; the password goes in SQLCMDPASSWORD, not on the command line.
        var login = string.IsNullOrEmpty(_c.Username) ? "-E" : $"-U \"{_c.Username.Replace("\"", "\\\"")}\"";
        var args = $"-S \"{host},{port}\" {login} -d \"{dbName.Replace("\"", "\\\"")}\" -b";
        using var proc = await BackupToolLocator.StartCheckedAsync(resolved, args,
            new Dictionary<string, string> { ["SQLCMDPASSWORD"] = pwd }, ct, true);
        // Both output pipes are drained before stdin is fed. Otherwise sqlcmd could block on a
        // full stdout or stderr buffer while this method blocks writing its input.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        // The input is decompressed as it is read, so sqlcmd receives plain script text and
        // bytesRead counts decompressed bytes.
        var decompressed = BackupStreams.Unwrap(req.Compression, input);
        long bytesRead = 0;
        var buffer = new byte[65536];
        try
        {
            int read;
            // Copies the script in 64 KB chunks into sqlcmd's stdin.
            while ((read = await decompressed.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await proc.StandardInput.BaseStream.WriteAsync(buffer, 0, read, ct);
                bytesRead += read;
            }
            await proc.StandardInput.BaseStream.FlushAsync(ct);
        }
        catch (System.IO.IOException)
        {
            // The child may exit early (auth failure) which closes
            // stdin → write throws IOException. Fall through
            // so we can surface its stderr instead. Other errors, such as corrupt
            // compressed input, fail the restore.
        }
        finally
        {
            // Closing stdin signals end of input; without it sqlcmd would keep waiting and
            // WaitForExitAsync would not return.
            try { proc.StandardInput.Close(); } catch { }
        }
        // Waits for exit and both output reads together, so neither reader is abandoned
        // mid-stream.
        await Task.WhenAll(proc.WaitForExitAsync(ct), stdoutTask, stderrTask);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (proc.ExitCode != 0)
        {
            // Prefers stderr, falls back to stdout, and finally to the bare exit code when both
            // are blank.
            var msg = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
            if (string.IsNullOrWhiteSpace(msg))
                msg = $"sqlcmd exited with code {proc.ExitCode}";
            throw new InvalidOperationException(
                "sqlcmd error: " + msg.Trim());
        }
        return new RestoreArtifact
        {
            BytesRead = bytesRead,
            StartedAt = started,
            FinishedAt = DateTime.UtcNow,
            Notes = $"Restored via sqlcmd ({resolved}) to {dbName}.",
        };
    }

    /// <summary>
    /// Writes the decompressed input to a temp .bak, restores the connector's database from it over
    /// the open connection, and always removes the temp file.
    /// </summary>
    private async Task<RestoreArtifact> RestoreNativeAsync(RestoreRequest req, System.IO.Stream input, CancellationToken ct)
    {
        if (Connection is null) throw new InvalidOperationException("Connection not open.");
        if (Connection.State != ConnectionState.Open) await Connection.OpenAsync(ct);
        var started = DateTime.UtcNow;
        var dbName = _c.Database ?? "";
        // Uses a random name in the temp directory; the RESTORE statement reads the file from this
        // same path.
        var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"polyStudioRestore_{Guid.NewGuid():N}.bak");
        long bytesRead = 0;
        try
        {
            // FileShare.None keeps other processes from opening the file while it is being
            // written. The using block closes it before RESTORE reads it.
            await using (var fs = new System.IO.FileStream(tempFile, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                System.IO.FileShare.None, 65536, useAsync: true))
            {
                var decompressed = BackupStreams.Unwrap(req.Compression, input);
                var buffer = new byte[65536];
                int read;
                while ((read = await decompressed.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read, ct);
                    bytesRead += read;
                }
            }
            await using (var cmd = Connection.CreateCommand())
            {
                // Close all connections, switch to single user, restore, switch back.
                var quotedDb = dbName.Replace("]", "]]");
                // USE master moves this session out of the target database so it can be taken
                // over. ROLLBACK IMMEDIATE rolls back other sessions' open transactions and
                // disconnects them. REPLACE overwrites the existing database. Afterwards this
                // connection's current database remains master.
                cmd.CommandText = $"""
                    USE master;
                    ALTER DATABASE [{quotedDb}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                    RESTORE DATABASE [{quotedDb}] FROM DISK = N'{tempFile.Replace("'", "''")}' WITH REPLACE;
                    ALTER DATABASE [{quotedDb}] SET MULTI_USER;
                    """;
                // Two hours, matching the native backup timeout.
                cmd.CommandTimeout = 7200;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            return new RestoreArtifact
            {
                BytesRead = bytesRead,
                StartedAt = started,
                FinishedAt = DateTime.UtcNow,
                Notes = $"Restored via RESTORE DATABASE from .bak to [{dbName}].",
            };
        }
        finally
        {
            // Runs whether the restore succeeded or threw, so a failed restore does not leave the
            // .bak behind; delete errors are ignored.
            if (System.IO.File.Exists(tempFile))
            {
                try { System.IO.File.Delete(tempFile); } catch { }
            }
        }
    }
}
