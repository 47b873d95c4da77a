using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace DbTools.Auth;

/// <summary>
/// Custom IConfigurationProvider that reads AppSettings from SQLite at startup.
/// Runs after JSON/env variable providers, so DB values override them.
/// </summary>
public class SqliteConfigurationProvider : ConfigurationProvider
{
    private readonly string _connectionString;

    public SqliteConfigurationProvider(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Keys are matched without case sensitivity, the same as configuration keys. A repeated key
    /// keeps the last row read.
    /// </summary>
    public override void Load()
    {
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key, Value FROM AppSettings;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var key   = reader.GetString(0);
                // A NULL value is kept as a present key with a null value.
                var value = reader.IsDBNull(1) ? null : reader.GetString(1);
                data[key] = value;
            }
        }
        catch (SqliteException)
        {
            // Table doesn't exist yet (first run, migrations not applied), or the database is
            // locked: keep the values loaded before (none on the first load)
            return;
        }
        catch (Exception)
        {
            // Any other error — keep the values loaded before, never block startup
            return;
        }

        // Data is replaced only after a successful read.
        Data = data;
    }

    /// <summary>Signals IConfiguration that the provider has new data.</summary>
    public void Reload()
    {
        Load();
        OnReload();
    }
}

/// <summary>
/// IConfigurationSource factory called from builder.Configuration.AddSqlite().
/// </summary>
public class SqliteConfigurationSource : IConfigurationSource
{
    /// <summary>
    /// The default relative path resolves against the working directory, not the application
    /// directory.
    /// </summary>
    public string ConnectionString { get; set; } = "Data Source=app.db";

    public IConfigurationProvider Build(IConfigurationBuilder builder)
        => new SqliteConfigurationProvider(ConnectionString);
}

/// <summary>
/// Extension on IConfigurationBuilder — call before builder.Build()
/// so DB values take priority over appsettings.json.
/// </summary>
public static class SqliteConfigurationExtensions
{
    /// <summary>
    /// Providers added later take precedence, so this must be added after the JSON and environment
    /// variable sources for database values to win over them.
    /// </summary>
    public static IConfigurationBuilder AddSqlite(
        this IConfigurationBuilder builder,
        string connectionString)
    {
        return builder.Add(new SqliteConfigurationSource { ConnectionString = connectionString });
    }
}
