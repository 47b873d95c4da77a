using DbTools.Providers;

namespace DbTools.Backups;

/// <summary>
/// Creazione di una schedule di sync tra due connessioni.
/// </summary>
public record CreateSyncScheduleRequest(
    string            Label,
    Guid              SourceConnectorId,
    Guid              TargetConnectorId,
    string            Cron,
    bool              Enabled           = true,
    bool              TakeSafetyBackup  = true,
    bool              CleanTarget       = true,
    BackupMode        Mode              = BackupMode.Logical,
    BackupCompression Compression       = BackupCompression.Gzip);

/// <summary>DTO di lettura di una schedule sync, arricchito con label/kind delle connessioni.</summary>
public record SyncScheduleDto(
    Guid      Id,
    string    Label,
    Guid      SourceConnectorId,
    string?   SourceConnectorLabel,
    string?   SourceDbKind,
    Guid      TargetConnectorId,
    string?   TargetConnectorLabel,
    string?   TargetDbKind,
    string    Cron,
    bool      Enabled,
    bool      TakeSafetyBackup,
    bool      CleanTarget,
    string    Mode,
    string    Compression,
    DateTime? LastSyncAt,
    DateTime? NextFireUtc,
    string?   LastSyncStatus,
    string?   LastSyncError);
