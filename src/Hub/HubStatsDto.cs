/*
 * Immutable record of five counts plus a total byte size, held as long so sizes beyond int range
 * fit.
 */
namespace DbTools.Hub;

public record HubStatsDto(
    int TotalAssets,
    long TotalSizeBytes,
    int CalendarCount,
    int WidgetCount,
    int BackupCount,
    int ScriptCount);
