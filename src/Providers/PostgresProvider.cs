/*
 * Gives a PostgreSQL backend for the shared provider base: it reads server metadata and runs
 * queries over one Npgsql connection, and it backs up and restores databases by running the
 * pg_dump, psql and pg_restore programs. The constructor builds the connection string, sending it
 * to a local port when an SSH tunnel is present, and keeps the connector so the backup and restore
 * methods can rebuild the same host, port, database, user and password for the external tools.
 * Each query method opens the shared connection only if it is not already open, so they can be
 * called in any order. Backup streams tool output into an optionally compressed stream, and
 * restore feeds decompressed input to a tool.
 */
using System.Diagnostics;
using DbTools.Connectors;
using Npgsql;

namespace DbTools.Providers;

/// <summary>Provider PostgreSQL oparty na Npgsql.</summary>
public class PostgresProvider : DbProviderBase
{
    public override DbKind Kind => DbKind.Postgres;
    /// <summary>
    /// Logical backups produce plain SQL text and Native backups produce pg_dump's custom archive,
    /// as BackupAsync shows.
    /// </summary>
    public override IReadOnlyList<BackupMode> SupportedBackupModes { get; } = [BackupMode.Logical, BackupMode.Native];

    /// <summary>
    /// Kept after construction because the backup and restore methods rebuild host, port and
    /// credentials from it rather than from the connection string.
    /// </summary>
    private readonly Connector _c;

    public PostgresProvider(Connector c, SshTunnelHandle? tunnel)
    {
        _c = c;
        Tunnel = tunnel;
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = tunnel is null ? c.Host! : "127.0.0.1",
            Port = (int)(tunnel is null ? (uint)(c.Port ?? 5432) : tunnel.LocalPort),
            Database = c.Database ?? "",
            Username = c.Username ?? "",
            Password = Dpapi.Unprotect(c.PasswordProtected) ?? "",
            Timeout = 15,
            ApplicationName = "Poly Studio"
        };
        // Only built here and not opened; each query method opens it on demand.
        Connection = new NpgsqlConnection(csb.ConnectionString);
    }

    /// <summary>
    /// A round trip with SELECT 1 proves both that the connection opens and that the server
    /// answers.
    /// </summary>
    public override async Task PingAsync(CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT 1";
        await cmd.ExecuteScalarAsync(ct);
    }

    public override async Task<IReadOnlyList<string>> ListDatabasesAsync(CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        // Template databases and databases that refuse connections are left out, so each name
        // listed can be connected to.
        cmd.CommandText = "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn ORDER BY datname";
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    public override async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        // System catalogs and per-session temporary schemas are filtered out so only user schemas
        // are offered.
        cmd.CommandText = "SELECT schema_name FROM information_schema.schemata " +
                          "WHERE schema_name NOT IN ('pg_catalog','information_schema','pg_toast') AND schema_name NOT LIKE 'pg_temp_%' ORDER BY schema_name";
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Runs four catalog queries in a fixed order: columns, indexes, foreign keys, views. The
    /// column pass is the only one that creates TableInfo entries, so the index and foreign key
    /// passes must come after it. They attach to existing tables and drop rows for tables it did
    /// not create.
    /// </summary>
    public override async Task<DatabaseSchema> GetSchemaAsync(IReadOnlyList<string>? schemas = null, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var db = new DatabaseSchema { DbKind = "Postgres" };
        // A null or empty list means no filter; otherwise schema names are matched
        // case-insensitively, so "Public" selects "public".
        var sch = schemas is { Count: > 0 } ? new HashSet<string>(schemas, StringComparer.OrdinalIgnoreCase) : null;

        // Kolumny
        await using (var cmd = Connection.CreateCommand())
        {
            cmd.CommandText = @"
SELECT t.table_schema, t.table_name, c.column_name, c.data_type, c.is_nullable, c.column_default,
       c.ordinal_position, c.character_maximum_length, c.numeric_precision, c.numeric_scale,
       (c.is_identity = 'YES') AS is_identity,
       (c.is_generated = 'ALWAYS') AS is_generated
FROM information_schema.tables t
JOIN information_schema.columns c ON c.table_schema=t.table_schema AND c.table_name=t.table_name
WHERE t.table_type='BASE TABLE' AND t.table_schema NOT IN ('pg_catalog', 'information_schema', 'pg_toast') AND t.table_schema NOT LIKE 'pg_temp_%'
ORDER BY t.table_schema, t.table_name, c.ordinal_position";
            // Catalog queries on large databases can run long, so they get 60 seconds instead of
            // the default.
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                // The filter is applied client-side after the query returns every non-system
                // schema.
                if (sch != null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
                // A table's first column row creates its entry; the rows are ordered by schema,
                // table and ordinal, so columns are appended in position order.
                if (t is null) { t = new TableInfo { Schema = schemaName, Name = tableName }; db.Tables.Add(t); }
                // Length, precision and scale are read here once so NormalizeType can build a
                // compact type name from them.
                var max = r.IsDBNull(7) ? (int?)null : r.GetInt32(7);
                var prec = r.IsDBNull(8) ? (int?)null : r.GetInt32(8);
                var scl = r.IsDBNull(9) ? (int?)null : r.GetInt32(9);
                t.Columns.Add(new ColumnInfo
                {
                    Name = r.GetString(2),
                    DataType = NormalizeType(r.GetString(3), max, prec, scl),
                    IsNullable = r.GetString(4) == "YES",
                    DefaultValue = r.IsDBNull(5) ? null : r.GetString(5),
                    Ordinal = r.GetInt32(6),
                    MaxLength = r.IsDBNull(7) ? null : r.GetInt32(7),
                    NumericPrecision = r.IsDBNull(8) ? null : r.GetInt32(8),
                    NumericScale = r.IsDBNull(9) ? null : r.GetInt32(9),
                    IsIdentity = r.GetBoolean(10),
                    IsComputed = r.GetBoolean(11)
                });
            }
        }

        // Indeksy
        await using (var cmd = Connection.CreateCommand())
        {
            // Unnesting indkey with ordinality keeps the index's column order. Key positions that
            // are expressions have attnum 0, which matches no pg_attribute row, so only plain
            // columns appear in the list. indpred is turned back into SQL text as the
            // partial-index filter.
            cmd.CommandText = @"
SELECT n.nspname, t.relname, i.relname, ix.indisunique, ix.indisprimary,
       ARRAY_TO_STRING(ARRAY_AGG(a.attname ORDER BY x.ord), ','), pg_get_expr(ix.indpred, ix.indrelid)
FROM pg_index ix
JOIN pg_class t ON t.oid=ix.indrelid
JOIN pg_class i ON i.oid=ix.indexrelid
JOIN pg_namespace n ON n.oid=t.relnamespace
JOIN LATERAL UNNEST(ix.indkey) WITH ORDINALITY AS x(attnum, ord) ON TRUE
JOIN pg_attribute a ON a.attrelid=t.oid AND a.attnum=x.attnum
WHERE t.relkind='r'
GROUP BY n.nspname, t.relname, i.relname, ix.indisunique, ix.indisprimary, ix.indpred, ix.indrelid";
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                if (sch != null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
                // Indexes of tables the column pass did not create, including those in excluded
                // schemas, are skipped.
                if (t is null) continue;
                t.Indexes.Add(new IndexInfo
                {
                    Name = r.GetString(2),
                    IsUnique = r.GetBoolean(3),
                    IsPrimary = r.GetBoolean(4),
                    Columns = r.GetString(5).Split(',').ToList(),
                    Filter = r.IsDBNull(6) ? null : r.GetString(6)
                });
            }
        }
        // The columns of the primary index are the key columns.
        foreach (var t in db.Tables) foreach (var col in t.Columns) col.IsPrimary = t.Indexes.Any(i => i.IsPrimary && i.Columns.Contains(col.Name));

        // FK
        await using (var cmd = Connection.CreateCommand())
        {
            // Referencing and referenced columns are paired through position_in_unique_constraint,
            // and both aggregates are ordered by the referencing column's position, so the two
            // comma-separated lists line up index by index.
            cmd.CommandText = @"
SELECT tc.table_schema, tc.table_name, tc.constraint_name,
       STRING_AGG(kcu.column_name, ',' ORDER BY kcu.ordinal_position),
       ccu.table_schema, ccu.table_name,
       STRING_AGG(ccu.column_name, ',' ORDER BY kcu.ordinal_position),
       rc.delete_rule, rc.update_rule
FROM information_schema.table_constraints tc
JOIN information_schema.key_column_usage kcu ON kcu.constraint_name=tc.constraint_name AND kcu.table_schema=tc.table_schema
JOIN information_schema.referential_constraints rc ON rc.constraint_name=tc.constraint_name AND rc.constraint_schema=tc.constraint_schema
JOIN information_schema.key_column_usage ccu ON ccu.constraint_schema=rc.unique_constraint_schema AND ccu.constraint_name=rc.unique_constraint_name AND ccu.ordinal_position=kcu.position_in_unique_constraint
WHERE tc.constraint_type='FOREIGN KEY'
GROUP BY tc.table_schema, tc.table_name, tc.constraint_name, ccu.table_schema, ccu.table_name, rc.delete_rule, rc.update_rule";
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var schemaName = r.GetString(0);
                if (sch != null && !sch.Contains(schemaName)) continue;
                var tableName = r.GetString(1);
                var t = db.Tables.FirstOrDefault(x => x.Schema == schemaName && x.Name == tableName);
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
        }

        // Widoki
        await using (var cmd = Connection.CreateCommand())
        {
            // Views are read separately and are not tied to TableInfo entries, so they do not
            // depend on the column pass.
            cmd.CommandText = @"
SELECT table_schema, table_name, view_definition
FROM information_schema.views
WHERE table_schema NOT IN ('pg_catalog','information_schema')";
            cmd.CommandTimeout = 60;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var vs = r.GetString(0);
                if (sch != null && !sch.Contains(vs)) continue;
                // A null view_definition is kept as null instead of an empty string.
                db.Views.Add(new ViewInfo { Schema = vs, Name = r.GetString(1), Definition = r.IsDBNull(2) ? null : r.GetString(2) });
            }
        }

        return db;
    }

    /// <summary>
    /// The stopwatch covers executing the statement and building the result up to maxRows, so
    /// ElapsedMs includes reading the rows.
    /// </summary>
    public override async Task<QueryResult> ExecuteQueryAsync(string sql, int maxRows, int timeoutSeconds, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var sw = Stopwatch.StartNew();
        await using var r = await ExecuteReaderAsync(sql, timeoutSeconds, ct);
        var qr = BuildResult(r, maxRows);
        sw.Stop();
        // Timing is set after BuildResult so that the result's elapsed time includes consuming the
        // reader.
        qr.ElapsedMs = sw.ElapsedMilliseconds;
        return qr;
    }

    /// <summary>
    /// Shortens catalog type names using their size facets: "character varying" or "character" with
    /// length 50 becomes "varchar(50)" and becomes "text" with no length, while "numeric" with
    /// precision 10 and scale 2 becomes "numeric(10,2)". Any other name is returned in its original
    /// case.
    /// </summary>
    private static string NormalizeType(string dataType, int? maxLen, int? precision, int? scale) => dataType.ToLowerInvariant() switch
    {
        "character varying" or "character" when maxLen.HasValue => $"varchar({maxLen})",
        "character varying" or "character" => "text",
        "numeric" when precision.HasValue && scale.HasValue => $"numeric({precision},{scale})",
        "numeric" => "numeric",
        _ => dataType
    };

    /// <summary>
    /// Quotes one command-line argument using the backslash-before-quote convention. A run of
    /// backslashes is kept as it is unless a quote or the closing quote follows it, and then it is
    /// doubled. So a"b becomes "a\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
    /// </summary>
    private static string QuoteArg(string? value)
    {
        var sb = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        foreach (var ch in value ?? "")
        {
            if (ch == '\\') { backslashes++; continue; }
            // Backslashes before a quote are doubled and one more escapes the quote itself: two
            // backslashes followed by a quote give five backslashes and the quote.
            if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', backslashes); sb.Append(ch); }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped.
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    public override Task<BackupArtifact> BackupAsync(BackupRequest req, Stream output, CancellationToken ct = default) =>
        req.Mode switch
        {
            // plain = format plain 'SQL' ("zwykły SQL")
            BackupMode.Logical => LogicalBackupAsync(req, output, ct, useCustom: false),
            BackupMode.Native => LogicalBackupAsync(req, output, ct, useCustom: true),
            _ => throw new NotSupportedException($"Backup mode {req.Mode} not supported for Postgres.")
        };

    /// <summary>
    /// Both modes run pg_dump; useCustom only adds -Fc to write a custom-format archive instead of
    /// plain SQL. --no-owner and --no-privileges leave out ownership and GRANT statements, so the
    /// dump can be loaded under a different role.
    /// </summary>
    private async Task<BackupArtifact> LogicalBackupAsync(BackupRequest req, Stream output, CancellationToken ct, bool useCustom)
    {
        var started = DateTime.UtcNow;
        var resolved = BackupToolLocator.Resolve("pg_dump", req.Tools?.PgDumpPath, "PG_DUMP_PATH");
        var dbName = _c.Database ?? "";
        var host = Tunnel is null ? _c.Host! : "127.0.0.1";
        // The same host and port rules as the constructor, so pg_dump reaches the server through
        // the tunnel when there is one.
        var port = (int)(Tunnel is null ? (uint)(_c.Port ?? 5432) : Tunnel.LocalPort);
        var pass = Dpapi.Unprotect(_c.PasswordProtected) ?? "";
        var args = $"--no-owner --no-privileges --host={QuoteArg(host)} --port={port} --dbname={QuoteArg(dbName)} --username={QuoteArg(_c.Username ?? "postgres")}";
        if (useCustom) args = "-Fc " + args;
        using var proc = await BackupToolLocator.StartCheckedAsync(resolved, args,
            new Dictionary<string, string> { ["PGPASSWORD"] = pass, ["PGCLIENTENCODING"] = "UTF8" }, ct);
        // stderr is drained in parallel with the stdout copy; if it were read only afterwards, a
        // full stderr pipe could block pg_dump while the copy waits for more output.
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var compressed = BackupStreams.Wrap(req.Compression, output);
        // Copies in 64 KB chunks through the compression wrapper, which writes into the caller's
        // stream.
        await proc.StandardOutput.BaseStream.CopyToAsync(compressed, 64 * 1024, ct);
        await proc.WaitForExitAsync(ct);
        var stderr = await stderrTask;
        if (proc.ExitCode != 0)
        {
            var message = stderr?.Trim() ?? "";
            // A version-mismatch message gets its own error that explains the cause; any other
            // failure reports the exit code and stderr.
            if (message.Contains("server version mismatch", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("pg_dump failed due to version mismatch: " + message + ". Your client pg_dump version is older than the target PostgreSQL server. PostgreSQL requires client utilities to be equal to or newer than the server version. Please configure the path to a newer pg_dump.exe in Settings -> System Configuration -> Backup Tools.");
            throw new InvalidOperationException($"pg_dump exited {proc.ExitCode}: {message}");
        }
        // Reached only on exit code 0, so the stream is finalized only after a successful dump.
        await BackupStreams.FinalizeGzipAsync(compressed, ct);
        // Runs after finalization so the hashed bytes include everything written to output from
        // position 0.
        var sha = await BackupStreams.ComputeSha256Async(output, 0, ct);
        var finished = DateTime.UtcNow;
        return new BackupArtifact
        {
            SuggestedFileName = $"{dbName}_{started:yyyyMMdd_HHmmss}.{(useCustom ? "dump" : "sql")}{(req.Compression == BackupCompression.Gzip ? ".gz" : "")}",
            ContentType = req.Compression == BackupCompression.Gzip ? "application/gzip"
                       : (useCustom ? "application/octet-stream" : "application/sql"),
            BytesWritten = output is FileStream fs ? fs.Length : 0,
            Sha256 = sha,
            StartedAt = started,
            FinishedAt = finished,
            Notes = $"Generated via pg_dump ({resolved}). Restore with psql -f (plain) or pg_restore (custom)."
        };
    }

    /// <summary>
    /// Logical input is treated as plain SQL and fed to psql; Native input is treated as a custom
    /// archive and given to pg_restore.
    /// </summary>
    public override async Task<RestoreArtifact> RestoreAsync(RestoreRequest req, Stream input, CancellationToken ct = default)
    {
        return req.Mode switch
        {
            BackupMode.Logical => await RestoreLogicalAsync(req, input, ct),
            BackupMode.Native => await RestoreNativeAsync(req, input, ct),
            _ => throw new NotSupportedException($"Restore mode {req.Mode} not supported for Postgres.")
        };
    }

    private async Task<RestoreArtifact> RestoreLogicalAsync(RestoreRequest req, Stream input, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // The configured pg_dump path is also passed to the locator alongside the psql settings.
        var resolved = BackupToolLocator.Resolve("psql", req.Tools?.PsqlPath, "PSQL_PATH", req.Tools?.PgDumpPath);
        var dbName = _c.Database ?? "";
        var host = Tunnel is null ? _c.Host ?? "127.0.0.1" : "127.0.0.1";
        var port = (int)(Tunnel is null ? (uint)(_c.Port ?? 5432) : Tunnel.LocalPort);
        var pass = Dpapi.Unprotect(_c.PasswordProtected) ?? "";
        // -X skips the user's psqlrc and -q reduces output. ON_ERROR_STOP=1 makes psql stop at the
        // first failing statement and exit non-zero, which the exit-code check below turns into an
        // exception.
        var args = $"-X -q -v ON_ERROR_STOP=1 --host={QuoteArg(host)} --port={port} --dbname={QuoteArg(dbName)} --username={QuoteArg(_c.Username ?? "postgres")}";
        using var proc = await BackupToolLocator.StartCheckedAsync(resolved, args,
            new Dictionary<string, string> { ["PGPASSWORD"] = pass, ["PGCLIENTENCODING"] = "UTF8" }, ct, redirectStdIn: true);
        // Both output pipes are drained while input is written, so psql cannot block on a full
        // pipe.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        var decompressed = BackupStreams.Unwrap(req.Compression, input);
        // leaveOpen keeps the caller's stream open; a byte-order mark, if present, decides the
        // encoding instead of UTF-8.
        using var reader = new StreamReader(decompressed, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 64 * 1024, leaveOpen: true);
        long bytesRead = 0;

        try
        {
            // These statements go in ahead of the dump, so the public schema is dropped with
            // everything in it and recreated empty before any line of the file runs.
            if (req.CleanFirst)
            {
                // Standard psql approach to wipe public schema cleanly
                await proc.StandardInput.WriteAsync("DROP SCHEMA IF EXISTS public CASCADE;\n");
                await proc.StandardInput.WriteAsync("CREATE SCHEMA public;\n");
                await proc.StandardInput.WriteAsync("GRANT ALL ON SCHEMA public TO postgres;\n");
                await proc.StandardInput.WriteAsync("GRANT ALL ON SCHEMA public TO public;\n");
            }

            string? line;
            while ((line = await reader.ReadLineAsync(ct)) != null)
            {
                // Counts the UTF-8 bytes of each line plus one for its newline, so the total
                // measures decompressed text: "SELECT 1;" counts 10.
                bytesRead += System.Text.Encoding.UTF8.GetByteCount(line) + 1;
                if (line.TrimStart().StartsWith("SET transaction_timeout", StringComparison.OrdinalIgnoreCase))
                {
                    // The setting is sent as an SQL comment so it cannot raise an error on a
                    // server that rejects it, which ON_ERROR_STOP=1 would turn into an abort.
                    line = "-- " + line;
                }
                await proc.StandardInput.WriteAsync(line + "\n");
            }
            await proc.StandardInput.FlushAsync();
        }
        catch (IOException)
        {
            // EPIPE (Broken pipe) occurs when psql closes early due to an error.
            // Just drain the streams and let psql finish. Other errors, such as corrupt
            // compressed input, fail the restore.
        }
        finally
        {
            // Closing stdin is what tells psql the script has ended; failures here are ignored
            // because psql may already have closed the pipe.
            try { proc.StandardInput.Close(); } catch { }
        }

        // All three are awaited together so both output texts are complete before the exit code is
        // read.
        await Task.WhenAll(proc.WaitForExitAsync(ct), stdoutTask, stderrTask);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        if (proc.ExitCode != 0)
        {
            // stderr is preferred; stdout is used when stderr is blank, and a bare exit-code
            // message when both are blank.
            var details = !string.IsNullOrWhiteSpace(stderr) ? stderr : stdout;
            if (string.IsNullOrWhiteSpace(details)) details = $"psql exited with code {proc.ExitCode}";
            throw new InvalidOperationException($"psql error: {details.Trim()}");
        }
        return new RestoreArtifact { BytesRead = bytesRead, StartedAt = started, FinishedAt = DateTime.UtcNow, Notes = $"Restored via psql ({resolved}) to {dbName}." + (req.CleanFirst ? " (Schema wiped before restore)" : "") };
    }

    private async Task<RestoreArtifact> RestoreNativeAsync(RestoreRequest req, Stream input, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // The configured pg_dump path is also passed to the locator, as in the logical restore.
        var resolved = BackupToolLocator.Resolve("pg_restore", req.Tools?.PgRestorePath, "PG_RESTORE_PATH", req.Tools?.PgDumpPath);
        
        // Write input to a temporary file because pg_restore -Fc requires seeking capability
        var tempFile = Path.Combine(Path.GetTempPath(), $"polyStudioRestore_{Guid.NewGuid():N}.dump");
        long bytesRead = 0;
        try
        {
            await using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var decompressed = BackupStreams.Unwrap(req.Compression, input);
                byte[] buffer = new byte[64 * 1024];
                int read;
                // Copies the decompressed archive to the temp file in 64 KB chunks, so bytesRead
                // counts bytes after decompression.
                while ((read = await decompressed.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytesRead += read;
                }
            }

            var dbName = _c.Database ?? "";
            var host = Tunnel is null ? _c.Host! : "127.0.0.1";
            var port = (int)(Tunnel is null ? (uint)(_c.Port ?? 5432) : Tunnel.LocalPort);
            var pass = Dpapi.Unprotect(_c.PasswordProtected) ?? "";
            
            // --clean drops each object before recreating it, and --if-exists keeps those drops
            // from failing when an object is absent.
            string cleanArgs = req.CleanFirst ? "--clean --if-exists" : "";
            
            // pg_restore reads the archive from the temp file path given as its last argument, not
            // from stdin.
            var args = $"{cleanArgs} --no-owner --host={QuoteArg(host)} --port={port} --dbname={QuoteArg(dbName)} --username={QuoteArg(_c.Username ?? "postgres")} \"{tempFile}\"";
            
            using var proc = await BackupToolLocator.StartCheckedAsync(resolved, args,
                new Dictionary<string, string> { ["PGPASSWORD"] = pass, ["PGCLIENTENCODING"] = "UTF8" }, ct, redirectStdIn: true);
            
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(proc.WaitForExitAsync(ct), stdoutTask, stderrTask);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            if (proc.ExitCode != 0)
            {
                var details = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                // The output is split into trimmed, non-empty lines so each message can be judged
                // separately.
                var lines = details.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Select(l => l.Trim())
                                 .Where(l => !string.IsNullOrEmpty(l))
                                 .ToList();

                // Lines about transaction_timeout, the summary of ignored errors, "does not exist,
                // skipping" notices and pg_restore warnings are treated as harmless.
                var nonWarningLines = lines
                    .Where(l => !l.Contains("transaction_timeout", StringComparison.OrdinalIgnoreCase) &&
                                !l.Contains("errors ignored on restore", StringComparison.OrdinalIgnoreCase) &&
                                !l.Contains("does not exist, skipping", StringComparison.OrdinalIgnoreCase) &&
                                !l.StartsWith("pg_restore: warning:", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Exit code 1 is accepted only when every line was harmless: "pg_restore: warning:
                // errors ignored on restore: 2" alone passes, while any other line, or any code
                // other than 1, throws with the full output.
                if (proc.ExitCode != 1 || nonWarningLines.Count > 0)
                {
                    throw new InvalidOperationException($"pg_restore exited with code {proc.ExitCode}: {details.Trim()}");
                }
            }
            return new RestoreArtifact { BytesRead = bytesRead, StartedAt = started, FinishedAt = DateTime.UtcNow, Notes = $"Restored via pg_restore ({resolved}) to {dbName}." };
        }
        finally
        {
            // The temp file is removed whether the restore succeeded or failed; a failed delete is
            // ignored so it cannot hide the restore's own result.
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }
}
