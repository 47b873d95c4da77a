using System;

namespace DbTools.Backups;

/// <summary>Snapshot of a queued / running restore (in-process only).</summary>
public sealed record RestoreProgress(Guid RunId, RestoreRunStatus Status, long BytesRead, string? Error);
