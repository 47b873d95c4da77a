using DbTools.Connectors;
using Microsoft.Data.Sqlite;
using Npgsql;
using MySqlConnector;
using Microsoft.Data.SqlClient;

namespace DbTools.Providers;

/// <summary>Factory: Connector entity + optional SSH tunnel → provider instance.</summary>
public static class ProviderRegistry
{
    /// <summary>
    /// Opens whatever SSH tunnel the connector needs (a no-op if it has none) and
    /// returns the matching provider.
    /// </summary>
    public static IDbProvider Create(Connector c, SshTunnelService ssh)
    {
        // A tunnel is opened only when the connector names one; otherwise every provider receives
        // a null tunnel and connects directly.
        var tunnel = c.SshTunnelId is not null ? ssh.Open(c) : null;

        // MariaDb shares the MySQL provider, told apart only by the isMariaDb flag. Any kind not
        // listed throws.
        return c.DbKind switch
        {
            DbKind.SqlServer => new SqlServerProvider(c, tunnel),
            DbKind.Postgres  => new PostgresProvider(c, tunnel),
            DbKind.MySql     => new MySqlProvider(c, tunnel),
            DbKind.MariaDb   => new MySqlProvider(c, tunnel, isMariaDb: true),
            DbKind.Sqlite    => new SqliteProvider(c, tunnel),
            _                => throw new NotSupportedException($"Unsupported DB kind: {c.DbKind}"),
        };
    }

    /// <summary>Backup modes a provider can offer.</summary>
    public static IReadOnlyList<BackupMode> SupportedBackupModesFor(DbKind kind)
    {
        // Sqlite offers only the native mode. Unknown kinds get an empty list rather than an
        // exception, so callers see no backup options.
        return kind switch
        {
            DbKind.SqlServer => new[] { BackupMode.Logical, BackupMode.Native },
            DbKind.Postgres  => new[] { BackupMode.Logical, BackupMode.Native },
            DbKind.MySql     => new[] { BackupMode.Logical, BackupMode.Native },
            DbKind.MariaDb   => new[] { BackupMode.Logical, BackupMode.Native },
            DbKind.Sqlite    => new[] { BackupMode.Native },
            _                => Array.Empty<BackupMode>()
        };
    }
}
