/*
 * Declares the supported database engines, backup options and a provider contract for one engine:
 * pinging, listing databases and schemas, reading schema, running queries, and streaming backups
 * and restores.
 */
namespace DbTools.Providers;

public enum DbKind
{
    SqlServer,
    Postgres,
    MySql,
    MariaDb,
    Sqlite,
}

public enum BackupMode
{
    Logical,

    Native,
}

public enum BackupCompression
{
    None,
    Gzip,
}

/// <summary>
/// Providers are async-disposable, so callers release them with await using.
/// </summary>
public interface IDbProvider : IAsyncDisposable
{
    DbKind Kind { get; }

    Task PingAsync(CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListDatabasesAsync(CancellationToken ct = default);

    Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct = default);

    Task<DatabaseSchema> GetSchemaAsync(IReadOnlyList<string>? schemas = null, CancellationToken ct = default);

    Task<QueryResult> ExecuteQueryAsync(string sql, int maxRows, int timeoutSeconds, CancellationToken ct = default);

    /// <summary>
    /// Settable separately from the per-call timeout passed to ExecuteQueryAsync.
    /// </summary>
    int ExecuteTimeoutSeconds { get; set; }

    IReadOnlyList<BackupMode> SupportedBackupModes { get; }

    /// <summary>
    /// Backups write to a stream the caller supplies, and restores read from one.
    /// </summary>
    Task<BackupArtifact> BackupAsync(BackupRequest req, Stream output, CancellationToken ct = default);

    Task<RestoreArtifact> RestoreAsync(RestoreRequest req, Stream input, CancellationToken ct = default);
}
