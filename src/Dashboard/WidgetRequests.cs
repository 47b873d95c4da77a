/*
 * Records carrying dashboard widget creation, update, layout, publish and override-reset data for
 * the endpoints.
 */
namespace DbTools.Dashboard;

// ---- request/response records for the dashboard endpoints ----
public record CreateWidgetRequest(string Kind, string? Title, string? Subtitle, string? Tone, string? Icon,
    int? Col, int? Row, int? W, int? H, string? ConfigJson, int? RefreshSeconds, bool? Borderless = null, Guid? PublishedWidgetId = null);
/// <summary>
/// Unlike the create request, every field here is nullable, with no Kind or PublishedWidgetId.
/// </summary>
public record UpdateWidgetRequest(string? Title, string? Subtitle, string? Tone, string? Icon,
    int? Col, int? Row, int? W, int? H, string? ConfigJson, int? RefreshSeconds, bool? Borderless = null);
/// <summary>
/// All four grid values are required here, unlike the nullable position fields above.
/// </summary>
public record UpdateWidgetLayoutRequest(int Col, int Row, int W, int H);
public record PublishWidgetRequest(bool IsPublished);
public record ResetOverrideResponse(bool Ok);
