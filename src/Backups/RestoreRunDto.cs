using System;
using System.Collections.Generic;

namespace DbTools.Backups;

/// <summary>
/// List/detail projection over restore run rows.
/// </summary>
public record RestoreRunDto(
    Guid Id,
    Guid ConnectorId,
    string? ConnectorLabel,
    string DbKind,
    Guid? SourceBackupRunId,
    Guid? RetryOfRestoreRunId,
    string SourceFileName,
    string Mode,
    string Compression,
    string Status,
    DateTime StartedAt,
    DateTime? FinishedAt,
    long BytesRead,
    string? Error,
    string? Notes);
