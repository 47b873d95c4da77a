/*
 * Immutable records that carry a page with its list of cards, each card holding SQL, chart display
 * settings and a cache time, plus the request bodies for creating and updating a page.
 */
namespace DbTools.QueryLab;

public record QueryLabPageDetail(Guid Id, string Name, string? Description, int Order, DateTime CreatedAt, DateTime UpdatedAt, List<QueryLabCardDto> Cards);

/// <summary>
/// ConnectorId is nullable but ConnectorLabel and DbKind are not, so a card with no connector still
/// needs string values for both.
/// </summary>
public record QueryLabCardDto(Guid Id, Guid PageId, string Title, Guid? ConnectorId, string ConnectorLabel, string DbKind,
    string Sql, string ChartType, bool ShowLabels, bool ShowTitle, string? ChartColor, string AggMode,
    string? LabelColumn, int CacheSeconds, int Order, DateTime CreatedAt, DateTime UpdatedAt);

public record CreateQueryLabPageRequest(string Name, string? Description);
public record UpdateQueryLabPageRequest(string Name, string? Description);
