/*
 * Computes a structured list of differences that would turn a target database schema into a source
 * schema. Tables and views are matched by full name, and columns, indexes and foreign keys by
 * name, all case-insensitively. An object only in the source is reported as Add, one only in the
 * target as Remove, and one in both but unequal as Modify. Column, index and foreign-key diffs are
 * gathered per table and nested as Children under a single table-level Modify node. No state is
 * kept between calls, so one instance can be reused.
 */
using DbTools.Providers;

namespace DbTools.Compare;

public class SchemaComparer
{
    /// <summary>
    /// Table nodes are added before view nodes. The result is empty when the schemas match.
    /// </summary>
    public List<DiffNode> Compare(DatabaseSchema source, DatabaseSchema target)
    {
        var result = new List<DiffNode>();
        CompareTables(source, target, result);
        CompareViews(source, target, result);
        return result;
    }

    private static void CompareTables(DatabaseSchema src, DatabaseSchema tgt, List<DiffNode> result)
    {
        // ToDictionary throws ArgumentException if two tables in one schema have names differing
        // only by case, because the key comparer ignores case.
        var s = src.Tables.ToDictionary(t => t.FullName, StringComparer.OrdinalIgnoreCase);
        var t = tgt.Tables.ToDictionary(v => v.FullName, StringComparer.OrdinalIgnoreCase);
        // Each name appears once. Source names come first in source order, followed by names found
        // only in the target.
        foreach (var name in s.Keys.Union(t.Keys, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inSource = s.TryGetValue(name, out var sv);
            var inTarget = t.TryGetValue(name, out var tv);
            if (inSource && !inTarget) result.Add(new DiffNode { Kind = DiffKind.Table, Action = DiffAction.Add, ObjectName = name, Detail = "Table exists in source but not in target." });
            else if (!inSource && inTarget) result.Add(new DiffNode { Kind = DiffKind.Table, Action = DiffAction.Remove, ObjectName = name, Detail = "Table missing in source, present in target." });
            else if (inSource && inTarget && sv is not null && tv is not null)
            {
                // Child diffs are collected separately, and a table Modify node is emitted only
                // when at least one exists. For example, two column changes plus one index change
                // produce "3 change(s) to table."
                var children = new List<DiffNode>();
                CompareColumns(sv, tv, children);
                CompareIndexes(sv, tv, children);
                CompareForeignKeys(sv, tv, children);
                if (children.Count > 0)
                    result.Add(new DiffNode { Kind = DiffKind.Table, Action = DiffAction.Modify, ObjectName = name,
                        Detail = $"{children.Count} change(s) to table.", Children = children });
            }
        }
    }

    private static void CompareColumns(TableInfo s, TableInfo t, List<DiffNode> result)
    {
        var sc = s.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var tc = t.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var col in sc.Keys.Union(tc.Keys, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inSource = sc.TryGetValue(col, out var sv);
            var inTarget = tc.TryGetValue(col, out var tv);
            // For a source column Qty of type int, not nullable, with default 0, the detail reads
            // "Add column 'Qty' (int NOT NULL DEFAULT 0)."
            if (inSource && !inTarget) result.Add(new DiffNode { Kind = DiffKind.Column, Action = DiffAction.Add, ObjectName = s.FullName, SubName = col,
                Detail = $"Add column '{col}' ({sv!.DataType}{(sv.IsNullable ? " NULL" : " NOT NULL")}{(sv.DefaultValue is null ? "" : " DEFAULT " + sv.DefaultValue)})." });
            else if (!inSource && inTarget) result.Add(new DiffNode { Kind = DiffKind.Column, Action = DiffAction.Remove, ObjectName = s.FullName, SubName = col,
                Detail = $"Column '{col}' will be dropped." });
            else if (inSource && inTarget && sv is not null && tv is not null && !ColumnsEqual(sv, tv))
                result.Add(new DiffNode { Kind = DiffKind.Column, Action = DiffAction.Modify, ObjectName = s.FullName, SubName = col,
                    Detail = $"Column '{col}': {sv.DataType} {(sv.IsNullable ? "NULL" : "NOT NULL")} -> {tv.DataType} {(tv.IsNullable ? "NULL" : "NOT NULL")}." });
        }
    }

    /// <summary>
    /// Data types and normalised defaults compare case-insensitively, while nullability and
    /// identity must match exactly. Two null defaults count as equal.
    /// </summary>
    private static bool ColumnsEqual(ColumnInfo a, ColumnInfo b) =>
        string.Equals(a.DataType, b.DataType, StringComparison.OrdinalIgnoreCase) &&
        a.IsNullable == b.IsNullable &&
        string.Equals(NormalizeDefault(a.DefaultValue), NormalizeDefault(b.DefaultValue), StringComparison.OrdinalIgnoreCase) &&
        a.IsIdentity == b.IsIdentity;

    /// <summary>
    /// Outer whitespace is trimmed, then every leading and trailing parenthesis, then the text is
    /// lowercased. So "((0))" becomes "0", and both "(GETDATE())" and "getdate()" become "getdate",
    /// which then compare equal.
    /// </summary>
    private static string? NormalizeDefault(string? d) => d?.Trim().Trim('(', ')').ToLowerInvariant();

    private static void CompareIndexes(TableInfo s, TableInfo t, List<DiffNode> result)
    {
        var si = s.Indexes.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        var ti = t.Indexes.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var name in si.Keys.Union(ti.Keys, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inSource = si.TryGetValue(name, out var sv);
            var inTarget = ti.TryGetValue(name, out var tv);
            if (inSource && !inTarget) result.Add(new DiffNode { Kind = DiffKind.Index, Action = DiffAction.Add, ObjectName = s.FullName, SubName = name,
                Detail = $"Create index '{name}' on ({string.Join(",", sv!.Columns)})." });
            else if (!inSource && inTarget) result.Add(new DiffNode { Kind = DiffKind.Index, Action = DiffAction.Remove, ObjectName = s.FullName, SubName = name,
                Detail = $"Drop index '{name}'." });
            else if (inSource && inTarget && sv is not null && tv is not null && (sv.IsUnique != tv.IsUnique || !sv.Columns.SequenceEqual(tv.Columns, StringComparer.OrdinalIgnoreCase)))
                result.Add(new DiffNode { Kind = DiffKind.Index, Action = DiffAction.Modify, ObjectName = s.FullName, SubName = name,
                    Detail = $"Recreate index '{name}' ({(sv.IsUnique ? "UNIQUE" : "non-unique")} -> {(tv.IsUnique ? "UNIQUE" : "non-unique")}, columns: {string.Join(",", sv.Columns)} -> {string.Join(",", tv.Columns)})." });
        }
    }

    private static void CompareForeignKeys(TableInfo s, TableInfo t, List<DiffNode> result)
    {
        var sf = s.ForeignKeys.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var tf = t.ForeignKeys.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var name in sf.Keys.Union(tf.Keys, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inSource = sf.TryGetValue(name, out var sv);
            var inTarget = tf.TryGetValue(name, out var tv);
            if (inSource && !inTarget) result.Add(new DiffNode { Kind = DiffKind.ForeignKey, Action = DiffAction.Add, ObjectName = s.FullName, SubName = name,
                Detail = $"Add FK '{name}' -> {sv!.ReferencedTable}." });
            else if (!inSource && inTarget) result.Add(new DiffNode { Kind = DiffKind.ForeignKey, Action = DiffAction.Remove, ObjectName = s.FullName, SubName = name,
                Detail = $"Drop FK '{name}'." });
            else if (inSource && inTarget && sv is not null && tv is not null && (sv.ReferencedTable != tv.ReferencedTable || !sv.Columns.SequenceEqual(tv.Columns, StringComparer.OrdinalIgnoreCase)))
                result.Add(new DiffNode { Kind = DiffKind.ForeignKey, Action = DiffAction.Modify, ObjectName = s.FullName, SubName = name,
                    Detail = $"Recreate FK '{name}'." });
        }
    }

    private static void CompareViews(DatabaseSchema src, DatabaseSchema tgt, List<DiffNode> result)
    {
        var s = src.Views.ToDictionary(v => v.FullName, StringComparer.OrdinalIgnoreCase);
        var t = tgt.Views.ToDictionary(v => v.FullName, StringComparer.OrdinalIgnoreCase);
        foreach (var name in s.Keys.Union(t.Keys, StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inSource = s.TryGetValue(name, out var sv);
            var inTarget = t.TryGetValue(name, out var tv);
            if (inSource && !inTarget) result.Add(new DiffNode { Kind = DiffKind.View, Action = DiffAction.Add, ObjectName = name, Detail = "Create view." });
            else if (!inSource && inTarget) result.Add(new DiffNode { Kind = DiffKind.View, Action = DiffAction.Remove, ObjectName = name, Detail = "Drop view." });
            else if (inSource && inTarget && sv is not null && tv is not null && (sv.Definition ?? "") != (tv.Definition ?? ""))
                result.Add(new DiffNode { Kind = DiffKind.View, Action = DiffAction.Modify, ObjectName = name, Detail = "Replace view definition." });
        }
    }
}
