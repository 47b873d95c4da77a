namespace PolyStudio;

/// <summary>
/// The per-user data folder: LocalApplicationData/PolyStudio, or the folder named by the
/// POLYSTUDIO_DATA_DIR environment variable when it is set. The program's database, secrets,
/// licence and trial records live under it.
/// </summary>
public static class AppData
{
    public const string DataDirVariable = "POLYSTUDIO_DATA_DIR";

    /// <summary>The data folder; every reader in the process gets the same path.</summary>
    public static string Root { get; } = ResolveRoot();

    /// <summary>The default application database, Root/App_Data/app.db.</summary>
    public static string DbPath => Path.Combine(Root, "App_Data", "app.db");

    /// <summary>Creates the data folder and its App_Data folder.</summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
    }

    private static string ResolveRoot()
    {
        var fromEnv = Environment.GetEnvironmentVariable(DataDirVariable);
        if (!string.IsNullOrWhiteSpace(fromEnv)) return Path.GetFullPath(fromEnv);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PolyStudio");
    }
}
