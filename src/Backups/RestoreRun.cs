/*
 * Entity Framework row in the RestoreRuns table that records one restore attempt: its connector,
 * source file, mode and compression, status, timing, bytes read, error and provider notes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DbTools.Providers;

namespace DbTools.Backups;

[Table("RestoreRuns")]
public class RestoreRun
{
    public Guid ConnectorId { get; set; }

    public Guid? SourceBackupRunId { get; set; }

    /// <summary>
    /// When non-null, this run is a retry of another restore.
    /// </summary>
    public Guid? RetryOfRestoreRunId { get; set; }

    public BackupMode Mode { get; set; }

    public BackupCompression Compression { get; set; }

    [MaxLength(255)]
    public string ConnectorLabel { get; set; } = "";

    [MaxLength(24)]
    public string DbKind { get; set; } = "";

    [MaxLength(512)]
    public string SourceFileName { get; set; } = "";

    [MaxLength(1024)]
    public string FilePath { get; set; } = "";

    /// <summary>
    /// New rows start Pending; the startup sweep in RestoreService marks any Pending or Running row
    /// Failed.
    /// </summary>
    public RestoreRunStatus Status { get; set; } = RestoreRunStatus.Pending;

    /// <summary>
    /// Defaults to creation time; RestoreService overwrites it with the moment the job actually
    /// begins running.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;

    public DateTime? FinishedAt { get; set; }

    public long BytesRead { get; set; }

    [MaxLength(64)]
    public string TriggeredById { get; set; } = "";

    public string? Error { get; set; }

    /// <summary>Free-form log from the provider (notices, row counts, etc.).</summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Generated client-side, so the id exists before saving; RestoreService looks rows up by
    /// matching RestoreJob.RunId against it.
    /// </summary>
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
}
