namespace DbTools.QueryLab;

/// <summary>A Query Lab page: a named set of query cards owned by its creator.</summary>
public class QueryLabPage
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int Order { get; set; }
    public string CreatedById { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public List<QueryLabCard> Cards { get; set; } = new();
}

/// <summary>One query on a page and how its result is charted.</summary>
public class QueryLabCard
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PageId { get; set; }
    public QueryLabPage? Page { get; set; }
    public string Title { get; set; } = "";
    public Guid? ConnectorId { get; set; }
    public string Sql { get; set; } = "";
    public string ChartType { get; set; } = "bar";
    public bool ShowLabels { get; set; } = true;
    public bool ShowTitle { get; set; } = true;
    public string? ChartColor { get; set; }
    public string AggMode { get; set; } = "raw";
    public string? LabelColumn { get; set; }
    public int CacheSeconds { get; set; } = 180;
    public int Order { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
