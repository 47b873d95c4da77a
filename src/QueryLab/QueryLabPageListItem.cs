namespace DbTools.QueryLab;

/// <summary>
/// Lightweight page summary for the pages list (no card payloads).
/// </summary>
public record QueryLabPageListItem(
    Guid Id,
    string Name,
    string Description,
    int Order,
    int CardCount,
    DateTime UpdatedAt,
    DateTime CreatedAt);
