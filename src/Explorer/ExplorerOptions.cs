/*
 * Row limits and query timeout settings for the explorer, with defaults.
 */
namespace DbTools.Explorer;

public class ExplorerOptions
{
    public int DefaultMaxRows { get; set; } = 1000;
    public int HardMaxRows { get; set; } = 10000;
    public int QueryTimeoutSeconds { get; set; } = 30;
}
