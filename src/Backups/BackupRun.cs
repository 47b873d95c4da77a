/*
 * A persisted row for one backup attempt. BackupScheduler creates it as Pending with its trigger
 * details, saves it, and then queues a job that carries its Id.
 */
using DbTools.Providers;

namespace DbTools.Backups;

/// <summary>
/// Row for one backup attempt. Status starts Pending; BackupService sets Running, then Succeeded,
/// Failed or Cancelled with FinishedAt.
/// </summary>
public class BackupRun
{
    /// <summary>
    /// Generated on construction, so the row's Id is known before it is saved and can be put into
    /// the job.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConnectorId { get; set; }
    public string ConnectorLabel { get; set; } = "";
    public string DbKind { get; set; } = "";
    public BackupMode Mode { get; set; }
    public BackupCompression Compression { get; set; }
    public BackupRunStatus Status { get; set; } = BackupRunStatus.Pending;
    public BackupTriggerKind TriggeredBy { get; set; }
    public string? TriggeredById { get; set; }
    /// <summary>
    /// The scheduler overwrites this default with the tick time.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public long BytesWritten { get; set; }
    public string? FileName { get; set; }
    public string FilePath { get; set; } = "";
    public string? ContentType { get; set; }
    public string? Sha256 { get; set; }
    public string? Error { get; set; }
    public string? Notes { get; set; }
}
