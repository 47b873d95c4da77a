/*
 * Contract for turning a list of schema diffs into script text.
 */
using DbTools.Providers;

namespace DbTools.Compare.ScriptGenerators;

public interface IScriptGenerator
{
    string Generate(IReadOnlyList<DiffNode> diffs, DatabaseSchema source, DatabaseSchema target);
}
