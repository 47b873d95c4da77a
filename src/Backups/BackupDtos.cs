namespace DbTools.Backups;

/// <summary>One backup run, optionally with the connector label for the UI.</summary>
public record BackupRunDto(
    Guid Id,
    Guid ConnectorId,
    string? ConnectorLabel,
    string DbKind,
    string Mode,
    string Compression,
    string Status,
    DateTime StartedAt,
    DateTime? FinishedAt,
    long BytesWritten,
    string? FileName,
    string? ContentType,
    string? Sha256,
    string? Error,
    string? Notes,
    string? TriggeredBy = null,
    string? TriggeredById = null);

/// <summary>Catalog of backup modes allowed for a given connector.</summary>
public record BackupOptionsDto(string[] Modes);

/// <summary>One row in the scheduler dashboard: per-connector schedule + last/next-fire timing.</summary>
public record SchedulerConnectorStatus(
    Guid ConnectorId,
    string? Label,
    string DbKind,
    bool ScheduleEnabled,
    string? ScheduleCron,
    string? ScheduleMode,
    string? ScheduleCompression,
    DateTime? LastScheduledAt,
    DateTime? NextFireUtc);

/// <summary>Whole-server scheduler status.</summary>
public record SchedulerStatusResponse(
    bool GlobalEnabled,
    DateTime? LastTickUtc,
    int TickIntervalSeconds,
    IReadOnlyList<SchedulerConnectorStatus> Connectors);
