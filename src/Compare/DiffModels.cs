/*
 * Classifies schema differences by object kind and by the change made.
 */
namespace DbTools.Compare;

public enum DiffKind
{
    Table,
    Column,
    Index,
    ForeignKey,
    View,
}

public enum DiffAction
{
    Add,
    Remove,
    Modify,
}
