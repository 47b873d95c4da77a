/*
 * Immutable result of a direct sync, reporting success, related run IDs, bytes moved and messages.
 */
using System;

namespace DbTools.Backups;

/// <summary>
/// Only Success is required; omitted IDs and texts default to null, bytes to zero.
/// </summary>
public record DirectSyncResult(
    bool Success,
    Guid? SafetyBackupRunId = null,
    Guid? SourceBackupRunId = null,
    Guid? RestoreRunId = null,
    long BytesTransferred = 0,
    string? Error = null,
    string? Message = null);
