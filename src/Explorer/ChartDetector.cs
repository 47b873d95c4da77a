/*
 * Picks a chart type for a query result from its row count, its column count and whether the
 * second column is numeric. Suggest checks rows first, then branches on column count; a
 * ValueColumn of -1 means no single value column is chosen.
 */
using DbTools.Providers;

namespace DbTools.Explorer;

public class ChartSuggestion
{
    public bool CanChart { get; set; }
    public string? Type { get; set; }
    public int LabelColumn { get; set; }
    public int ValueColumn { get; set; }
    public string? Reason { get; set; }
}

public static class ChartDetector
{
    public static ChartSuggestion Suggest(QueryResult result)
    {
        if (result.Rows.Count < 1) return new ChartSuggestion { CanChart = false, Reason = "Need at least 1 row." };
        // One or no columns gives "stat"; with two columns, a numeric right column gives "pie" up
        // to 12 rows and "bar" above that, so 13 rows become a bar chart.
        if (result.Columns.Count < 2)
            return new ChartSuggestion { CanChart = true, Type = "stat", LabelColumn = 0, ValueColumn = -1 };

        if (result.Columns.Count == 2)
        {
            var c1 = result.Columns[1];
            if (!c1.IsNumeric)
                return new ChartSuggestion { CanChart = false, Reason = "Right column is not numeric." };

            return new ChartSuggestion
            {
                CanChart = true,
                Type = result.Rows.Count > 12 ? "bar" : "pie",
                LabelColumn = 0, ValueColumn = 1
            };
        }
        return new ChartSuggestion { CanChart = true, Type = "bar", LabelColumn = 0, ValueColumn = -1 };
    }
}
