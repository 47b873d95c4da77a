using System;

namespace DbTools.Backups;

/// <summary>
/// Request body for restoring a stored backup onto a connector.
/// </summary>
/// <param name="TargetConnectorId">The connector to which the data should be applied.</param>
/// <param name="CleanFirst">When true (default), the target is cleaned before import.</param>
public record RestoreFromBackupRequest(
    Guid TargetConnectorId,
    bool CleanFirst = true);
