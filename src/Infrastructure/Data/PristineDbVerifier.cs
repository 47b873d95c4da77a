using Microsoft.Data.Sqlite;

namespace PolyStudio.Infrastructure.Data;

/// <summary>
/// Checks that a template database holds no user data: the checks of the --seed-template
/// assertion in Program.cs, run read-only on an existing file.
/// </summary>
public static class PristineDbVerifier
{
    /// <summary>Tables that must be empty in a pristine database.</summary>
    private static readonly string[] UserDataTables =
    {
        "Connectors", "SshTunnels", "QueryHistory", "BackupRuns", "RestoreRuns", "SyncSchedules",
        "QueryLabPages", "QueryLabCards", "SecurityAuditLogs", "DashboardBoards", "DashboardWidgets",
        "WidgetOverrides", "ChatMessages", "ConnectorSchemas", "UserAssets",
    };

    /// <summary>
    /// Prints each failing check; false when a check fails or the file or its schema is missing.
    /// repoRoot is accepted for source-tree layouts and is not needed here.
    /// </summary>
    public static bool Verify(string dbPath, string? repoRoot)
    {
        if (!File.Exists(dbPath))
        {
            Console.WriteLine($"[Verify] Database not found: {dbPath}");
            return false;
        }

        var ok = true;
        try
        {
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString());
            conn.Open();
            foreach (var table in UserDataTables)
            {
                var n = Scalar(conn, $"SELECT COUNT(*) FROM \"{table}\"");
                if (n > 0) { Console.WriteLine($"[Verify] {table} has {n} row(s)."); ok = false; }
            }
            var users = Scalar(conn, "SELECT COUNT(*) FROM \"AspNetUsers\"");
            if (users > 1) { Console.WriteLine($"[Verify] AspNetUsers has {users} users (at most 1 allowed)."); ok = false; }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM \"AppSettings\" WHERE Key = $key";
            cmd.Parameters.AddWithValue("$key", "Port");
            var port = cmd.ExecuteScalar() as string;
            if (port != "8889") { Console.WriteLine($"[Verify] Port setting is '{port ?? "(missing)"}', expected 8889."); ok = false; }
        }
        catch (SqliteException ex)
        {
            Console.WriteLine($"[Verify] Schema missing or unreadable: {ex.Message}");
            return false;
        }
        if (ok) Console.WriteLine($"[Verify] Pristine: {dbPath}");
        return ok;
    }

    private static long Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
}
