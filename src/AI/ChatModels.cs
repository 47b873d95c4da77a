/*
 * Defines the data shapes for a chat query against a data connector. A request carries the
 * connector id, the message, optional recent history and the calling user. A response returns the
 * generated SQL, an explanation, result columns with rows aligned to them, an optional chart
 * suggestion, timing, and an error text that is null on success. Separate types carry stored chat
 * messages and a schema snapshot.
 */
namespace DbTools.AI
{
    using System.Security.Claims;
    using DbTools.Explorer;

    /// <summary>
    /// 对话查询请求体
    /// </summary>
    public class ChatRequest
    {
        /// <summary>数据连接器 ID</summary>
        public Guid ConnectorId { get; set; }
        /// <summary>用户消息</summary>
        public string Message { get; set; } = "";
        /// <summary>最近几轮对话（用于上下文）</summary>
        public List<ChatHistoryItem>? History { get; set; }
        /// <summary>当前 HTTP 用户</summary>
        public ClaimsPrincipal? HttpUser { get; set; }
    }

    /// <summary>
    /// 对话查询响应体
    /// </summary>
    public class ChatResponse
    {
        /// <summary>历史记录 ID</summary>
        public long Id { get; set; }
        /// <summary>NL→SQL 生成的 SQL 语句</summary>
        public string? Sql { get; set; } = "";
        /// <summary>AI 对本次查询的解释 / 摘要</summary>
        public string Explanation { get; set; } = "";
        /// <summary>查询结果列名</summary>
        public List<string> Columns { get; set; } = new();
        /// <summary>行数据，每行一个 object[]</summary>
        public List<object[]> Rows { get; set; } = new();
        /// <summary>行数</summary>
        public int RowCount { get; set; }
        /// <summary>图表推荐（null 表示不推荐）</summary>
        public ChartSuggestion? Chart { get; set; }
        /// <summary>耗时(ms)</summary>
        public int ElapsedMs { get; set; }
        /// <summary>记录时间</summary>
        public DateTime CreatedAt { get; set; }
        /// <summary>出错信息（null 表示正常）</summary>
        public string? Error { get; set; }
    }

    /// <summary>
    /// 对话历史条目（用于请求的 History 字段）
    /// </summary>
    public class ChatHistoryItem
    {
        /// <summary>
        /// Role and Content start as empty strings, so an item built without them holds "" rather
        /// than null.
        /// </summary>
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>
        /// Unlike ChatResponse.Sql, which starts as "", this stays null when not set.
        /// </summary>
        public string? Sql { get; set; }
    }

    // ---------- AI 记录表返回类型 ----------

    public class ChatMessageDto
    {
        public long Id { get; set; }
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        public string? Sql { get; set; }
        /// <summary>
        /// RowCount and DurationMs are nullable, so a stored message can hold no value instead of
        /// zero.
        /// </summary>
        public int? RowCount { get; set; }
        public int? DurationMs { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    // ---------- Schema ----------

    public class ChatSchemaDto
    {
        /// <summary>
        /// TableCount is a separate field, and nothing here derives it from SchemaText.
        /// </summary>
        public string SchemaText { get; set; } = "";
        public int TableCount { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
