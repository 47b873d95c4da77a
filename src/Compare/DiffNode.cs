namespace DbTools.Compare;

/// <summary>
/// Diffs form a tree; a node's Children hold the finer-grained changes beneath it.
/// </summary>
public class DiffNode
{
    public DiffKind Kind { get; set; }
    public DiffAction Action { get; set; }
    public string ObjectName { get; set; } = "";
    public string? SubName { get; set; }
    public string? Detail { get; set; }
    public List<DiffNode> Children { get; set; } = [];
}
