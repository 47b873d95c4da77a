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
}
