/*
 * Positional records carrying request data for creating, updating, seeding and reordering
 * query-lab items, each with value equality.
 */
namespace DbTools.QueryLab
{
    /// <summary>
    /// Only Title and Sql are non-nullable; every other member may be null.
    /// </summary>
    public record CreateQueryLabCardRequest(
        string Title,
        Guid? ConnectorId,
        string Sql,
        string? ChartType,
        bool? ShowLabels,
        bool? ShowTitle,
        string? ChartColor,
        string? AggMode,
        string? LabelColumn,
        int? CacheSeconds
    );

    /// <summary>
    /// Same members and nullability as the create request, but declared as a separate type.
    /// </summary>
    public record UpdateQueryLabCardRequest(
        string Title,
        Guid? ConnectorId,
        string Sql,
        string? ChartType,
        bool? ShowLabels,
        bool? ShowTitle,
        string? ChartColor,
        string? AggMode,
        string? LabelColumn,
        int? CacheSeconds
    );

    public record SeedQueryLabRequest(
        List<Guid> ConnectorIds,
        string? PageNamePrefix
    );

    /// <summary>
    /// Carries only a list of Guid ids.
    /// </summary>
    public record ReorderQueryLabPagesRequest(List<Guid> Ids);
}
