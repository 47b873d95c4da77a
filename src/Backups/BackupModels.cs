using System.Collections.Concurrent;
using DbTools.Providers;

namespace DbTools.Backups;

/// <summary>Work item for the background backup queue.</summary>
public sealed record BackupJob(
    Guid RunId,
    Guid ConnectorId,
    string TriggeredById,
    BackupTriggerKind TriggeredBy,
    BackupMode Mode,
    BackupCompression Compression,
    BackupToolOptions Tools);

/// <summary>In-memory progress tracking for API status polling.</summary>
public sealed record BackupProgress(
    Guid RunId,
    BackupRunStatus Status,
    long BytesWritten,
    string? FileName,
    string? Error);
