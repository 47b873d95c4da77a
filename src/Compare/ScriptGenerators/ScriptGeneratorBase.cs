using DbTools.Providers;

namespace DbTools.Compare.ScriptGenerators;

public abstract class ScriptGeneratorBase : IScriptGenerator
{
    public abstract string Generate(IReadOnlyList<DiffNode> diffs, DatabaseSchema source, DatabaseSchema target);

    /// <summary>
    /// Doubles embedded quotes so any name stays one identifier; null or empty yields an empty
    /// string, not a quoted blank.
    /// </summary>
    protected static string Q(string ident) => string.IsNullOrEmpty(ident) ? "" : "\"" + ident.Replace("\"", "\"\"") + "\"";
    protected static string QDot(string? schema, string name) => string.IsNullOrEmpty(schema) ? Q(name) : Q(schema) + "." + Q(name);
    /// <summary>
    /// The SELECT of a view definition: SQL Server and SQLite keep the whole "CREATE VIEW … AS",
    /// which the generators write themselves, and PostgreSQL's ends with the ";" they add.
    /// </summary>
    protected static string ViewBody(string definition) =>
        System.Text.RegularExpressions.Regex.Replace(definition, @"^\s*CREATE\s+(OR\s+(REPLACE|ALTER)\s+)?VIEW\s.+?\sAS\s",
            "", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline).TrimEnd().TrimEnd(';');
    /// <summary>
    /// Unknown actions map to "?" rather than throwing.
    /// </summary>
    protected static string MapAction(DiffAction a) => a switch { DiffAction.Add => "+", DiffAction.Remove => "-", DiffAction.Modify => "~", _ => "?" };
    /// <summary>
    /// The order the SQL Server, PostgreSQL and MySQL scripts write their diffs in: foreign keys that
    /// are dropped or re-created first, then removes, new tables, modifies and the other adds, then
    /// by name so the script comes out the same on every run. A constraint is thereby dropped
    /// before the table or column it uses goes away, old objects are gone before same-named ones
    /// are created, and a new key is added after the tables it ties together.
    /// </summary>
    protected static IEnumerable<DiffNode> InScriptOrder(IEnumerable<DiffNode> diffs) =>
        diffs.OrderBy(d => d.Kind == DiffKind.ForeignKey && d.Action != DiffAction.Add ? 0 : 1)
             .ThenBy(d => d.Action == DiffAction.Remove ? 0 : d.Action == DiffAction.Modify ? 2 : d.Kind == DiffKind.Table ? 1 : 3)
             .ThenBy(d => d.ObjectName);
}
