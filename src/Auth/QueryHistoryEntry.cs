/*
 * Plain entity classes for the app database: per-user query history, chat messages tied to a
 * connector, cached connector schemas, cached feed fetches and key/value settings rows. They hold
 * no logic. Initialisers fill text fields with empty strings and set timestamps to UTC at
 * construction, so rows never get null where the type is non-nullable.
 */
namespace DbTools.Auth;

public class QueryHistoryEntry
{
    public long Id { get; set; }
    public string UserId { get; set; } = "";
    /// <summary>
    /// Nullable here, while ChatMessage.ConnectorId is required, so a history entry can exist
    /// without a connector.
    /// </summary>
    public Guid? ConnectorId { get; set; }
    public string Sql { get; set; } = "";
    public DateTime RanAt { get; set; } = DateTime.UtcNow;
    public int DurationMs { get; set; }
    public int RowCount { get; set; }
    public string? Error { get; set; }
}

public class ChatMessage
{
    public long Id { get; set; }
    public string UserId { get; set; } = "";
    public Guid ConnectorId { get; set; }
    public string Role { get; set; } = "";       // "user" | "assistant" | "system"
    public string Content { get; set; } = "";
    public string? Sql { get; set; }
    public int? RowCount { get; set; }
    public int? DurationMs { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ConnectorSchema
{
    public Guid ConnectorId { get; set; }
    public string ConnectorLabel { get; set; } = "";
    public string SchemaJson { get; set; } = "";
    public int TableCount { get; set; }
    public DateTime SchemaUpdatedAt { get; set; } = DateTime.UtcNow;
}

public class RedditFeedCache
{
    public long Id { get; set; }
    public string FeedUrl { get; set; } = "";
    public string FeedName { get; set; } = "";
    /// <summary>
    /// Starts as "[]" so that an entry with no fetched items still parses to an empty array.
    /// </summary>
    public string ItemsJson { get; set; } = "[]";  // serialized RedditItem[]
    public int ItemCount { get; set; }
    public DateTime FetchedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Fixed at 90 minutes after construction. This is the same figure as the seeded
    /// Reddit:CacheMinutes, but the value is not read from that setting.
    /// </summary>
    public DateTime ExpiresAt { get; set; } = DateTime.UtcNow.AddMinutes(90);
    public string? LastError { get; set; }
    public int LastHttpStatus { get; set; }
}

/// <summary>Server-side settings backed by the AppSettings table.
/// Seeded from defaults on first run.</summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    /// <summary>
    /// A null Value is read back by the SQLite configuration provider as a null configuration
    /// value.
    /// </summary>
    public string? Value { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
