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
    /// Unknown actions map to "?" rather than throwing.
    /// </summary>
    protected static string MapAction(DiffAction a) => a switch { DiffAction.Add => "+", DiffAction.Remove => "-", DiffAction.Modify => "~", _ => "?" };
}
