/*
 * Reads and manages a single SQLite database file. It connects to the file, checks the connection,
 * reads tables, columns, indexes, foreign keys and views into a DatabaseSchema, runs ad-hoc
 * queries, and copies the whole database out and back in. The file path comes from the connector's
 * Host, or from its Database when Host is empty; the constructor, backup and restore each apply
 * this same rule. Each query method opens the shared Connection first if it is not already open.
 * Backup snapshots the database with VACUUM INTO a temporary file and streams it through the
 * chosen compression, while restore closes the connection, writes the input beside the database,
 * swaps it in and reopens.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using DbTools.Connectors;

namespace DbTools.Providers;

public class SqliteProvider : DbProviderBase
{
    public override DbKind Kind => DbKind.Sqlite;

    /// <summary>
    /// Only native backups are offered, as produced by BackupAsync below.
    /// </summary>
    public override IReadOnlyList<BackupMode> SupportedBackupModes { get; } = new[] { BackupMode.Native };

    /// <summary>
    /// Kept so that backup and restore can work out the file path and the backup name again.
    /// </summary>
    private readonly Connector _c;

    public SqliteProvider(Connector c, SshTunnelHandle? tunnel)
    {
        _c = c; Tunnel = tunnel;
        // For example, an empty Host with Database "app.db" gives "Data Source=app.db", and a null
        // Database with an empty Host gives an empty Data Source.
        var path = string.IsNullOrEmpty(c.Host) ? c.Database ?? "" : c.Host;
        Connection = new SqliteConnection($"Data Source={path}");
    }

    public override async Task PingAsync(CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        await using var cmd = Connection.CreateCommand();
        cmd.CommandText = "SELECT 1";
        await cmd.ExecuteScalarAsync(ct);
    }

    // SQLite has no schema concept.
    public override async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct = default) => new List<string>();

    public override async Task<DatabaseSchema> GetSchemaAsync(IReadOnlyList<string>? schemas = null, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var s = new DatabaseSchema { DbKind = "Sqlite" };

        await using var cmd = Connection.CreateCommand();
        // Tables whose names start with sqlite_ are left out, so SQLite's internal tables are not
        // reported as user tables.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        cmd.CommandTimeout = 60;
        var tables = new List<string>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct)) tables.Add(r.GetString(0));
        }

        foreach (var t in tables)
        {
            var ti = new TableInfo { Schema = "", Name = t };
            s.Tables.Add(ti);

            await using var col = Connection.CreateCommand();
            // Row layout: cid, name, type, notnull, dflt_value, pk. The reads below use ordinals 1
            // through 5.
            col.CommandText = $"PRAGMA table_info({Q(t)})";
            await using (var r = await col.ExecuteReaderAsync(ct))
            {
                int ord = 0;
                while (await r.ReadAsync(ct))
                {
                    ti.Columns.Add(new ColumnInfo
                    {
                        Name = r.GetString(1),
                        DataType = r.GetString(2),
                        IsNullable = r.GetInt32(3) == 0,
                        DefaultValue = r.IsDBNull(4) ? null : r.GetString(4),
                        Ordinal = ord++,
                        // pk is the column's position in the primary key, 0 outside it.
                        IsPrimary = r.GetInt32(5) > 0,
                    });
                }
            }

            await using var idx = Connection.CreateCommand();
            // Row layout: seq, name, unique, origin. The index name read here is then used to
            // query that index's columns.
            idx.CommandText = $"PRAGMA index_list({Q(t)})";
            await using (var r = await idx.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    var name = r.GetString(1);
                    var unique = r.GetInt32(2) == 1;
                    var ii = new IndexInfo { Name = name, IsUnique = unique };

                    await using var ic = Connection.CreateCommand();
                    // The index_info reader is opened while the index_list reader is still open,
                    // so both commands run on the same connection at the same time.
                    ic.CommandText = $"PRAGMA index_info({Q(name)})";
                    await using var icr = await ic.ExecuteReaderAsync(ct);
                    while (await icr.ReadAsync(ct)) ii.Columns.Add(icr.GetString(2));
                    // origin is "pk" for the index of a PRIMARY KEY constraint, "u" for UNIQUE and
                    // "c" for CREATE INDEX.
                    ii.IsPrimary = r.GetString(3) == "pk";
                    ti.Indexes.Add(ii);
                }
            }

            await using var fk = Connection.CreateCommand();
            fk.CommandText = $"PRAGMA foreign_key_list({Q(t)})";
            await using (var r = await fk.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    // Row layout: id, seq, table, from, to, on_update, on_delete. Each row becomes
                    // its own entry, named from the table and the "from" column. A two-column key
                    // therefore gives two entries, for example fk_orders_a and fk_orders_b.
                    ti.ForeignKeys.Add(new ForeignKeyInfo
                    {
                        Name = $"fk_{t}_{r.GetString(3)}",
                        Columns = new() { r.GetString(3) },
                        ReferencedTable = r.GetString(2),
                        // A NULL "to" references the parent table's primary key, named by no column.
                        ReferencedColumns = r.IsDBNull(4) ? new() : new() { r.GetString(4) },
                        OnDelete = r.IsDBNull(6) ? null : r.GetString(6),
                        OnUpdate = r.IsDBNull(5) ? null : r.GetString(5),
                    });
                }
            }
        }

        await using var vcmd = Connection.CreateCommand();
        // Each view's stored CREATE VIEW text becomes its Definition.
        vcmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type='view' ORDER BY name";
        vcmd.CommandTimeout = 60;
        await using (var r = await vcmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                s.Views.Add(new ViewInfo { Name = r.GetString(0), Definition = r.IsDBNull(1) ? null : r.GetString(1) });
            }
        }

        return s;
    }

    /// <summary>
    /// The stopwatch covers both running the statement and building the result from the reader, so
    /// ElapsedMs includes the time spent reading rows up to maxRows.
    /// </summary>
    public override async Task<QueryResult> ExecuteQueryAsync(string sql, int maxRows, int timeoutSeconds, CancellationToken ct = default)
    {
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var sw = Stopwatch.StartNew();
        await using var reader = await ExecuteReaderAsync(sql, timeoutSeconds, ct);
        var result = BuildResult(reader, maxRows);
        sw.Stop();
        result.ElapsedMs = sw.ElapsedMilliseconds;
        return result;
    }

    static string Q(string ident) => "\"" + ident.Replace("\"", "\"\"") + "\"";

    public override async Task<BackupArtifact> BackupAsync(BackupRequest req, Stream output, CancellationToken ct = default)
    {
        if (Connection == null) throw new InvalidOperationException("Connection not open.");
        if (Connection.State != System.Data.ConnectionState.Open) await Connection.OpenAsync(ct);
        var started = DateTime.UtcNow;
        var path = string.IsNullOrEmpty(_c.Host) ? _c.Database ?? "" : _c.Host;
        // A random GUID in the name keeps concurrent backups from sharing a temporary file.
        var tempFile = Path.Combine(Path.GetTempPath(), $"polyStudioBackup_{Guid.NewGuid():N}.db");
        await using (var cmd = Connection.CreateCommand())
        {
            // The path is embedded as a SQL string literal, so single quotes are doubled. A path
            // such as /tmp/o'b.db becomes '/tmp/o''b.db'.
            cmd.CommandText = $"VACUUM INTO '{tempFile.Replace("'", "''")}'";
            cmd.CommandTimeout = 600;
            await cmd.ExecuteNonQueryAsync(ct);
        }

        long size;
        try
        {
            await using (var fs = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true))
            {
                // The copy goes through the compression wrapper chosen by the request.
                // FinalizeGzipAsync is called after the copy so that the wrapper is completed
                // before the hash is taken.
                var compressed = BackupStreams.Wrap(req.Compression, output);
                await fs.CopyToAsync(compressed, 65536, ct);
                await BackupStreams.FinalizeGzipAsync(compressed, ct);
                // This is the length of the uncompressed snapshot file, not the number of
                // compressed bytes written to output.
                size = fs.Length;
            }
        }
        finally
        {
            // The temp copy is deleted whether or not the copy succeeded. Failing to delete it is
            // ignored, so a successful backup is not turned into an error.
            try { System.IO.File.Delete(tempFile); } catch { }
        }

        var sha = await BackupStreams.ComputeSha256Async(output, 0, ct);
        var ended = DateTime.UtcNow;
        // The name has the form name_yyyyMMdd_HHmmss.db, with .gz added for Gzip. The timestamp is
        // the UTC start time.
        return new BackupArtifact
        {
            SuggestedFileName = $"{SanitizeName(_c.Database ?? "sqlite")}_{started:yyyyMMdd_HHmmss}.db" + (req.Compression == BackupCompression.Gzip ? ".gz" : ""),
            ContentType = req.Compression == BackupCompression.Gzip ? "application/gzip" : "application/octet-stream",
            BytesWritten = size,
            Sha256 = sha,
            StartedAt = started,
            FinishedAt = ended,
        };
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name on the current platform with an
    /// underscore. For example, "a/b" becomes "a_b".
    /// </summary>
    static string SanitizeName(string s)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(bad.Contains(c) ? '_' : c);
        return sb.ToString();
    }

    public override async Task<RestoreArtifact> RestoreAsync(RestoreRequest req, Stream input, CancellationToken ct = default)
    {
        var started = DateTime.UtcNow;
        var path = string.IsNullOrEmpty(_c.Host) ? _c.Database ?? "" : _c.Host;
        var dbPath = Path.GetFullPath(path);

        // Close the connection so we can replace the file.
        if (Connection != null && Connection.State != System.Data.ConnectionState.Closed) await Connection.CloseAsync();
        // Clearing every pool releases pooled handles that could still hold the database file open
        // when it is replaced.
        SqliteConnection.ClearAllPools();

        long bytesRead = 0;
        // The input is written to a file beside the database, which replaces the live database
        // only once the whole input has been read. A corrupt or failing input stream leaves the
        // old contents in place.
        var restoringPath = dbPath + ".restoring";
        try
        {
            await using (var fs = new FileStream(restoringPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                var decompressed = BackupStreams.Unwrap(req.Compression, input);
                var buffer = new byte[65536];
                int read;
                while ((read = await decompressed.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    bytesRead += read;
                }
            }
            // The finished file replaces the database in one move, overwriting the old file.
            File.Move(restoringPath, dbPath, overwrite: true);
        }
        finally
        {
            // Left only when the restore failed; a failed delete must not hide that error.
            try { File.Delete(restoringPath); } catch { }
        }

        // The connection is reopened only when the restore succeeds. If an exception occurs, it
        // stays closed until a later method opens it on demand.
        if (Connection != null) await Connection.OpenAsync(ct);

        return new RestoreArtifact
        {
            BytesRead = bytesRead,
            StartedAt = started,
            FinishedAt = DateTime.UtcNow,
            Notes = $"Restored SQLite database to {dbPath} ({bytesRead} bytes).",
        };
    }
}
