/*
 * Immutable record describing one dashboard widget: its board, display text, grid position and
 * size, refresh interval, publish and override flags, and timestamps.
 */
using System;

namespace DbTools.Dashboard;

/// <summary>
/// PublishedWidgetId and PublishedUpdatedAt default to null, so callers may leave them out.
/// </summary>
public record DashboardWidgetDto(
    Guid Id,
    Guid BoardId,
    int Type,
    string Kind,
    string? Title,
    string? Subtitle,
    string? Tone,
    string? Icon,
    int Col,
    int Row,
    int W,
    int H,
    string? ConfigJson,
    int RefreshSeconds,
    bool IsPublished,
    bool Borderless,
    int Order,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool HasOverride,
    bool IsOverrideOwner,
    Guid? PublishedWidgetId = null,
    DateTime? PublishedUpdatedAt = null);
