/*
 * Asset kinds, with a None value alongside the concrete kinds.
 */
namespace DbTools.Hub;

public enum AssetKind
{
    Generic,
    Calendar,
    Widget,
    Backup,
    SqlScript,
    None,
    JsProject,
}
