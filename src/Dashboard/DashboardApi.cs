/*
 * Records for dashboard boards: a list row with a widget count, and a detail carrying its widgets.
 */
namespace DbTools.Dashboard;

public record DashboardBoardListItem(Guid Id, string Name, int Order, bool IsDefault, int WidgetCount, DateTime CreatedAt, DateTime UpdatedAt);
public record DashboardBoardDetail(Guid Id, string Name, int Order, bool IsDefault, DateTime CreatedAt, DateTime UpdatedAt, List<DashboardWidgetDto> Widgets);
