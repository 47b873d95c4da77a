/*
 * The three categories a dashboard widget can belong to.
 */
namespace DbTools.Dashboard;

public enum WidgetType
{
    Builtin,
    Custom,
    User,
}
