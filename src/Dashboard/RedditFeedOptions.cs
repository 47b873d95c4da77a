namespace DbTools.Dashboard;

/// <summary>The "Reddit" settings: the feed warm-up and the presets the reddit widget offers.</summary>
public class RedditFeedOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>Pause between two feed fetches.</summary>
    public int DelayMs { get; set; } = 900;
    /// <summary>How long a fetched feed stays fresh.</summary>
    public int CacheMinutes { get; set; } = 90;
    public int RefreshIntervalMinutes { get; set; } = 60;
    public int RetryDelaySeconds { get; set; } = 30;
    public int MaxRetries { get; set; } = 3;
    /// <summary>Preset key → feed name and RSS/Atom URL.</summary>
    public Dictionary<string, RedditFeedPreset> Presets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class RedditFeedPreset
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
