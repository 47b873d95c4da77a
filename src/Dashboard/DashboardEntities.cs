/*
 * Entity types for per-user dashboards. A board holds a list of widgets, a widget may reference a
 * published widget through PublishedWidgetId, and each WidgetOverride row ties one user to a
 * published widget and carries that user's own field values.
 */
namespace DbTools.Dashboard;

/// <summary>One tab of a user's dashboard.</summary>
public class DashboardBoard
{
    /// <summary>
    /// Ids are generated at construction, so a new entity has its key before it is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public bool IsDefault { get; set; }
    public string OwnerUserId { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both timestamps start at construction time in UTC. Nothing in these types updates UpdatedAt
    /// later.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public List<DashboardWidget> Widgets { get; set; } = new();
}

/// <summary>A widget placed on a board; an admin may publish it to every user's catalog.</summary>
public class DashboardWidget
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BoardId { get; set; }
    public DashboardBoard? Board { get; set; }
    public WidgetType Type { get; set; }
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public string Tone { get; set; } = "";
    public string Icon { get; set; } = "";
    public int Col { get; set; }
    public int Row { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string? ConfigJson { get; set; }
    public int RefreshSeconds { get; set; }
    /// <summary>
    /// New widgets default to borderless unless the creator sets otherwise.
    /// </summary>
    public bool Borderless { get; set; } = true;
    public int Order { get; set; }
    public string? OwnerUserId { get; set; }
    public bool IsPublished { get; set; }
    public string? PublishedByAdminId { get; set; }
    /// <summary>
    /// This reference is nullable, so widgets that come from no published widget leave it empty.
    /// </summary>
    public Guid? PublishedWidgetId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// These overrides point back at this widget through their PublishedWidgetId.
    /// </summary>
    public List<WidgetOverride> Overrides { get; set; } = new();
}

/// <summary>One user's changes to a published widget.</summary>
public class WidgetOverride
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid PublishedWidgetId { get; set; }
    public DashboardWidget? PublishedWidget { get; set; }
    public string UserId { get; set; } = "";
    /// <summary>
    /// Every field from here on is nullable, so one override row can hold any subset of title,
    /// subtitle, tone, icon and config.
    /// </summary>
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Tone { get; set; }
    public string? Icon { get; set; }
    public string? ConfigJson { get; set; }
}
