/*
 * Carries a backup request's mode and compression settings as strings.
 */
namespace DbTools.Backups;

/// <summary>
/// Positional record, so equality compares both values.
/// </summary>
public record CreateBackupRequest(string Mode,
                                   string Compression);
