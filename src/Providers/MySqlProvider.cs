using System.Diagnostics;
using DbTools.Connectors;
using MySqlConnector;

namespace DbTools.Providers;

/// <summary>MySQL and MariaDB provider on MySqlConnector; backups go through mysqldump / mariadb-dump.</summary>
public class MySqlProvider : DbProviderBase
{
    public override DbKind Kind => _isMariaDb ? DbKind.MariaDb : DbKind.MySql;
    public override IReadOnlyList<BackupMode> SupportedBackupModes => ProviderRegistry.SupportedBackupModesFor(Kind);

    private readonly Connector _c;
    private readonly bool _isMariaDb;

    // Tables of the connector's database, or of every user database when it names none.
    private const string SchemaFilter =
        "{0}table_schema NOT IN ('information_schema','mysql','performance_schema','sys') AND (DATABASE() IS NULL OR {0}table_schema = DATABASE())";

    public MySqlProvider(Connector c, SshTunnelHandle? tunnel, bool isMariaDb = false)
    {
        _c = c;
        _isMariaDb = isMariaDb;
        Tunnel = tunnel;
        var csb = new MySqlConnectionStringBuilder
        {
            Server = tunnel is null ? c.Host! : "127.0.0.1",
            Port = tunnel is null ? (uint)(c.Port ?? 3306) : tunnel.LocalPort,
            Database = c.Database ?? "",
            UserID = c.Username ?? "",
            Password = Dpapi.Unprotect(c.PasswordProtected) ?? "",
            ConnectionTimeout = 15,
            ApplicationName = "Poly Studio"
        };
        Connection = new MySqlConnection(csb.ConnectionString);
    }

    public override async Task PingAsync(CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT 1";
        await cmd.ExecuteScalarAsync(ct);
    }

    public override async Task<IReadOnlyList<string>> ListDatabasesAsync(CancellationToken ct = default) =>
        await ReadStringsAsync("SELECT schema_name FROM information_schema.schemata " +
            "WHERE schema_name NOT IN ('information_schema','mysql','performance_schema','sys') ORDER BY schema_name", ct);

    /// <summary>A MySQL schema is a database: the connector's own.</summary>
    public override async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct = default) =>
        await ReadStringsAsync("SELECT schema_name FROM information_schema.schemata WHERE schema_name = DATABASE()", ct);

    private async Task<List<string>> ReadStringsAsync(string sql, CancellationToken ct)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public override async Task<DatabaseSchema> GetSchemaAsync(IReadOnlyList<string>? schemas = null, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var db = new DatabaseSchema { DbKind = Kind.ToString() };
        var sch = schemas is { Count: > 0 } ? new HashSet<string>(schemas, StringComparer.OrdinalIgnoreCase) : null;
        TableInfo? Find(string schemaName, string tableName) =>
            db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
        static int? Int(System.Data.Common.DbDataReader r, int i) =>
            r.IsDBNull(i) ? null : (int)Math.Min(int.MaxValue, Convert.ToInt64(r.GetValue(i)));

        // Columns, with the full column type (varchar(50), int(11) unsigned, enum('a','b')).
        await foreach (var r in QueryAsync($@"
SELECT c.table_schema, c.table_name, c.column_name, c.column_type, c.is_nullable, c.column_default,
       c.ordinal_position, c.character_maximum_length, c.numeric_precision, c.numeric_scale, c.extra, c.column_key
FROM information_schema.columns c
JOIN information_schema.tables t ON t.table_schema=c.table_schema AND t.table_name=c.table_name
WHERE t.table_type='BASE TABLE' AND {string.Format(SchemaFilter, "c.")}
ORDER BY c.table_schema, c.table_name, c.ordinal_position", ct))
        {
            var schemaName = r.GetString(0);
            if (sch != null && !sch.Contains(schemaName)) continue;
            var tableName = r.GetString(1);
            var t = Find(schemaName, tableName);
            if (t is null) { t = new TableInfo { Schema = schemaName, Name = tableName }; db.Tables.Add(t); }
            var extra = r.IsDBNull(10) ? "" : r.GetString(10);
            // MariaDB reports "no default" on a nullable column as the text NULL.
            var def = r.IsDBNull(5) ? null : r.GetString(5);
            t.Columns.Add(new ColumnInfo
            {
                Name = r.GetString(2),
                DataType = r.GetString(3),
                IsNullable = r.GetString(4) == "YES",
                DefaultValue = def == "NULL" ? null : def,
                Ordinal = Int(r, 6) ?? 0,
                MaxLength = Int(r, 7),
                NumericPrecision = Int(r, 8),
                NumericScale = Int(r, 9),
                IsIdentity = extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase),
                IsComputed = extra.Contains("GENERATED", StringComparison.OrdinalIgnoreCase),
                IsPrimary = !r.IsDBNull(11) && r.GetString(11) == "PRI"
            });
        }

        // Indexes
        await foreach (var r in QueryAsync($@"
SELECT table_schema, table_name, index_name, MIN(non_unique),
       GROUP_CONCAT(column_name ORDER BY seq_in_index SEPARATOR ',')
FROM information_schema.statistics
WHERE {string.Format(SchemaFilter, "")}
GROUP BY table_schema, table_name, index_name", ct))
        {
            var t = Find(r.GetString(0), r.GetString(1));
            if (t is null) continue;
            var name = r.GetString(2);
            t.Indexes.Add(new IndexInfo
            {
                Name = name,
                IsUnique = Convert.ToInt64(r.GetValue(3)) == 0,
                IsPrimary = name == "PRIMARY",
                Columns = (r.IsDBNull(4) ? "" : r.GetString(4)).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
            });
        }

        // Foreign keys
        await foreach (var r in QueryAsync($@"
SELECT k.table_schema, k.table_name, k.constraint_name,
       GROUP_CONCAT(k.column_name ORDER BY k.ordinal_position SEPARATOR ','),
       k.referenced_table_schema, k.referenced_table_name,
       GROUP_CONCAT(k.referenced_column_name ORDER BY k.ordinal_position SEPARATOR ','),
       rc.delete_rule, rc.update_rule
FROM information_schema.key_column_usage k
JOIN information_schema.referential_constraints rc
  ON rc.constraint_schema=k.constraint_schema AND rc.table_name=k.table_name AND rc.constraint_name=k.constraint_name
WHERE k.referenced_table_name IS NOT NULL AND {string.Format(SchemaFilter, "k.")}
GROUP BY k.table_schema, k.table_name, k.constraint_name, k.referenced_table_schema, k.referenced_table_name, rc.delete_rule, rc.update_rule", ct))
        {
            var t = Find(r.GetString(0), r.GetString(1));
            if (t is null) continue;
            t.ForeignKeys.Add(new ForeignKeyInfo
            {
                Name = r.GetString(2),
                Columns = r.GetString(3).Split(',').ToList(),
                ReferencedTable = r.GetString(4) + "." + r.GetString(5),
                ReferencedColumns = r.GetString(6).Split(',').ToList(),
                OnDelete = r.GetString(7),
                OnUpdate = r.GetString(8)
            });
        }

        // Views
        await foreach (var r in QueryAsync($@"
SELECT table_schema, table_name, view_definition FROM information_schema.views
WHERE {string.Format(SchemaFilter, "")} ORDER BY table_schema, table_name", ct))
        {
            var vs = r.GetString(0);
            if (sch != null && !sch.Contains(vs)) continue;
            db.Views.Add(new ViewInfo { Schema = vs, Name = r.GetString(1), Definition = r.IsDBNull(2) ? null : r.GetString(2) });
        }

        return db;
    }

    private async IAsyncEnumerable<System.Data.Common.DbDataReader> QueryAsync(string sql,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 60;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) yield return r;
    }

    public override async Task<QueryResult> ExecuteQueryAsync(string sql, int maxRows, int timeoutSeconds, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var sw = Stopwatch.StartNew();
        await using var r = await ExecuteReaderAsync(sql, timeoutSeconds, ct);
        var qr = BuildResult(r, maxRows);
        sw.Stop();
        qr.ElapsedMs = sw.ElapsedMilliseconds;
        return qr;
    }

    /// <summary>One argument for the command line (the same rules as PostgresProvider's).</summary>
    private static string QuoteArg(string? value)
    {
        var sb = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        foreach (var ch in value ?? "")
        {
            if (ch == '\\') { backslashes++; continue; }
            if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', backslashes); sb.Append(ch); }
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>mariadb-dump / mariadb for MariaDB, mysqldump / mysql for MySQL; the other name when the first is missing.</summary>
    private string ResolveTool(bool dump, DbTools.Backups.BackupToolOptions? tools)
    {
        var (mine, other) = dump
            ? (_isMariaDb ? ("mariadb-dump", "mysqldump") : ("mysqldump", "mariadb-dump"))
            : (_isMariaDb ? ("mariadb", "mysql") : ("mysql", "mariadb"));
        var configured = dump ? tools?.MySqlDumpPath : tools?.MySqlClientPath;
        var env = dump ? "MYSQLDUMP_PATH" : "MYSQL_PATH";
        var sibling = dump ? null : tools?.MySqlDumpPath;
        try { return BackupToolLocator.Resolve(mine, configured, env, sibling); }
        catch (FileNotFoundException) { return BackupToolLocator.Resolve(other, configured, env, sibling); }
    }

    /// <summary>Connection arguments of the command-line tools; the password goes in MYSQL_PWD.</summary>
    private string ConnectionArgs()
    {
        var host = Tunnel is null ? _c.Host ?? "127.0.0.1" : "127.0.0.1";
        var port = Tunnel is null ? (uint)(_c.Port ?? 3306) : Tunnel.LocalPort;
        return $"--protocol=TCP --host={QuoteArg(host)} --port={port} --user={QuoteArg(_c.Username ?? "root")} --default-character-set=utf8mb4";
    }

    private Dictionary<string, string> ToolEnv() => new() { ["MYSQL_PWD"] = Dpapi.Unprotect(_c.PasswordProtected) ?? "" };

    /// <summary>
    /// Logical: tables, views, triggers and data as SQL. Native: the same plus stored routines and
    /// events, with binary columns as hex. Both restore with the mysql / mariadb client.
    /// </summary>
    public override async Task<BackupArtifact> BackupAsync(BackupRequest req, Stream output, CancellationToken ct = default)
    {
        if (req.Mode is not (BackupMode.Logical or BackupMode.Native))
            throw new NotSupportedException($"Backup mode {req.Mode} not supported for {Kind}.");
        var started = DateTime.UtcNow;
        var resolved = ResolveTool(true, req.Tools);
        var tool = Path.GetFileNameWithoutExtension(resolved);
        var dbName = _c.Database ?? "";
        var args = $"{ConnectionArgs()} --single-transaction --no-tablespaces";
        if (req.Mode == BackupMode.Native) args += " --routines --events --hex-blob";
        args += " " + QuoteArg(dbName);
        using var proc = await BackupToolLocator.StartCheckedAsync(resolved, args, ToolEnv(), ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var compressed = BackupStreams.Wrap(req.Compression, output);
        await proc.StandardOutput.BaseStream.CopyToAsync(compressed, 64 * 1024, ct);
        await proc.WaitForExitAsync(ct);
        var stderr = await stderrTask;
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"{tool} exited {proc.ExitCode}: {stderr?.Trim()}");
        await BackupStreams.FinalizeGzipAsync(compressed, ct);
        var sha = await BackupStreams.ComputeSha256Async(output, 0, ct);
        return new BackupArtifact
        {
            SuggestedFileName = $"{dbName}_{started:yyyyMMdd_HHmmss}.sql{(req.Compression == BackupCompression.Gzip ? ".gz" : "")}",
            ContentType = req.Compression == BackupCompression.Gzip ? "application/gzip" : "application/sql",
            BytesWritten = output is FileStream fs ? fs.Length : 0,
            Sha256 = sha,
            StartedAt = started,
            FinishedAt = DateTime.UtcNow,
            Notes = $"Generated via {tool} ({resolved}). Restore with the mysql or mariadb client."
        };
    }

    public override async Task<RestoreArtifact> RestoreAsync(RestoreRequest req, Stream input, CancellationToken ct = default)
    {
        if (req.Mode is not (BackupMode.Logical or BackupMode.Native))
            throw new NotSupportedException($"Restore mode {req.Mode} not supported for {Kind}.");
        var started = DateTime.UtcNow;
        var resolved = ResolveTool(false, req.Tools);
        var tool = Path.GetFileNameWithoutExtension(resolved);
        var dbName = _c.Database ?? "";
        using var proc = await BackupToolLocator.StartCheckedAsync(resolved, $"{ConnectionArgs()} --database={QuoteArg(dbName)}",
            ToolEnv(), ct, redirectStdIn: true);
        // Both output pipes are drained while the input is written, so the client can't block on them.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var decompressed = BackupStreams.Unwrap(req.Compression, input);
        long bytesRead = 0;
        try
        {
            if (req.CleanFirst)
            {
                var q = "`" + dbName.Replace("`", "``") + "`";
                await proc.StandardInput.WriteAsync($"DROP DATABASE IF EXISTS {q};\nCREATE DATABASE {q};\nUSE {q};\n");
                await proc.StandardInput.FlushAsync(ct);
            }
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await decompressed.ReadAsync(buffer, ct)) > 0)
            {
                await proc.StandardInput.BaseStream.WriteAsync(buffer.AsMemory(0, read), ct);
                bytesRead += read;
            }
            await proc.StandardInput.BaseStream.FlushAsync(ct);
        }
        catch (IOException)
        {
            // The client closed its input early (an error); its stderr says why.
        }
        finally
        {
            try { proc.StandardInput.Close(); } catch { }
        }
        await Task.WhenAll(proc.WaitForExitAsync(ct), stdoutTask, stderrTask);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (proc.ExitCode != 0)
        {
            var details = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
            if (string.IsNullOrWhiteSpace(details)) details = $"{tool} exited with code {proc.ExitCode}";
            throw new InvalidOperationException($"{tool} error: {details.Trim()}");
        }
        return new RestoreArtifact { BytesRead = bytesRead, StartedAt = started, FinishedAt = DateTime.UtcNow, Notes = $"Restored via {tool} ({resolved}) to {dbName}." + (req.CleanFirst ? " (Database wiped before restore)" : "") };
    }
}
