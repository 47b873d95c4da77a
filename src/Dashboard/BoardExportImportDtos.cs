/*
 * Records for exporting a dashboard board with its widgets and importing it back, where the export
 * response and the import request share the same widget record.
 */
namespace DbTools.Dashboard;

// ──────────────────────────────────── Response DTOs ─────────────────────────────────

public record DuplicateWidgetResponse(Guid Id);

public record ExportWidgetDto(
    int Type,
    string Kind,
    string Title,
    string? Subtitle,
    string? Tone,
    string? Icon,
    int Col,
    int Row,
    int W,
    int H,
    string ConfigJson,
    int RefreshSeconds,
    bool Borderless,
    int Order);

public record ExportBoardResponse(
    string SchemaVersion,
    string Name,
    bool IsDefault,
    List<ExportWidgetDto> Widgets);

/// <summary>
/// IsDefault is nullable here, unlike in the export response, so an import request may leave it
/// unset.
/// </summary>
public record ImportBoardRequest(
    string Name,
    bool? IsDefault,
    List<ExportWidgetDto> Widgets);

public record ImportBoardResponse(Guid Id, int WidgetCount);
