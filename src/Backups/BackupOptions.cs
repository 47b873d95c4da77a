namespace DbTools.Backups;

/// <summary>Settings of the "Backups" section.</summary>
public class BackupOptions
{
    public string StorageRoot { get; set; } = "./backups";
    public long MaxFileBytes { get; set; } = 5368709120;
    public BackupToolOptions Tools { get; set; } = new();
    public RetentionOptions Retention { get; set; } = new();
    public SchedulerOptions Scheduler { get; set; } = new();
    public RestoreOptions Restore { get; set; } = new();
}

/// <summary>Explicit paths of the command-line dump and restore tools; empty means search.</summary>
public class BackupToolOptions
{
    public string? PgDumpPath { get; set; }
    public string? PsqlPath { get; set; }
    public string? PgRestorePath { get; set; }
    public string? MySqlDumpPath { get; set; }
    public string? MySqlClientPath { get; set; }
    public string? SqlCmdPath { get; set; }
}

public class RetentionOptions
{
    public int MaxCopies { get; set; } = 10;
}

public class SchedulerOptions
{
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; } = 60;
    public int AtMinuteOfHour { get; set; }
}

public class RestoreOptions
{
    public long MaxUploadBytes { get; set; } = 5368709120;
    public bool AllowNonAdmin { get; set; }
}

/// <summary>Where backup files of a connector live under the storage root.</summary>
public static class BackupPathHelper
{
    /// <summary>{root}/{user}/{label made file-safe}--{first 8 hex of the id}.</summary>
    public static string GetConnectorDirectory(string storageRoot, string? userName, string connectorLabel, Guid connectorId)
        => Path.Combine(storageRoot, Safe(string.IsNullOrWhiteSpace(userName) ? "admin" : userName),
            $"{Safe(connectorLabel)}--{connectorId.ToString("N")[..8]}");

    /// <summary>The absolute path of an existing file, else null.</summary>
    public static string? ResolveFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var full = Path.GetFullPath(path);
        return File.Exists(full) ? full : null;
    }

    private static string Safe(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Trim().Select(ch => invalid.Contains(ch) || ch == ' ' ? '_' : ch).ToArray();
        var s = new string(chars).Trim('.');
        return s.Length == 0 ? "_" : s;
    }
}
