/*
 * Immutable positional record holding a suggested card's title, SQL and chart type.
 */
namespace DbTools.QueryLab
{
    public record AiQueryLabCardSuggestion(
        string Title,
        string Sql,
        string ChartType
    );
}
