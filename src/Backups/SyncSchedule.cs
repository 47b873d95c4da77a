using DbTools.Connectors;
using DbTools.Providers;

namespace DbTools.Backups;

/// <summary>
/// A scheduled one-to-one connector synchronization (master → slave migration).
/// </summary>
public class SyncSchedule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";

    /// <summary>The live connector the dump will read from (master).</summary>
    public Guid SourceConnectorId { get; set; }
    public Connector? SourceConnector { get; set; }

    /// <summary>The live connector where tables will be wiped and data streamed.</summary>
    public Guid TargetConnectorId { get; set; }
    public Connector? TargetConnector { get; set; }

    /// <summary>Cron expression (5-field), evaluated in UTC.</summary>
    public string Cron { get; set; } = "0 2 * * *";
    public bool Enabled { get; set; } = true;

    public bool TakeSafetyBackup { get; set; } = true;
    public bool CleanTarget { get; set; } = true;

    public BackupMode Mode { get; set; }
    public BackupCompression Compression { get; set; } = BackupCompression.Gzip;

    public string CreatedById { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastSyncAt { get; set; }
    public string? LastSyncStatus { get; set; }
    public string? LastSyncError { get; set; }
}
