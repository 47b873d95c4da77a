namespace DbTools.AI
{
    // ============================================================
    //  ICS 日历数据模型
    // ============================================================

    /// <summary>单个 ICS 事件（VEVENT）。</summary>
    /// <param name="Id">UID</param>
    /// <param name="Summary">SUMMARY</param>
    /// <param name="StartIso">开始时间 ISO8601</param>
    /// <param name="EndIso">结束时间 ISO8601</param>
    /// <param name="FormattedDate">显示用日期</param>
    /// <param name="FormattedTime">显示用时间</param>
    /// <param name="Location">LOCATION</param>
    /// <param name="Description">DESCRIPTION</param>
    /// <param name="Rrule">原始 RRULE（非重复则空）</param>
    /// <param name="IsAllDay">全天事件</param>
    /// <param name="AlarmMinutes">VALARM 触发提前分钟数</param>
    public record IcsEventDto(
        string? Id,
        string Summary,
        string StartIso,
        string EndIso,
        string? FormattedDate,
        string? FormattedTime,
        string? Location,
        string? Description,
        string? Rrule,
        bool IsAllDay,
        string? AlarmMinutes);

    /// <summary>AI 结构化输出的日历</summary>
    /// <param name="OriginalAssetId">如果基于文件修改，保留原文件信息</param>
    /// <param name="ValidationIssues">校验发现的问题（空或 null = 无问题）</param>
    public record IcsCalendarDto(
        string CalendarName,
        string? Description,
        string? Timezone,
        int EventCount,
        List<IcsEventDto> Events,
        string RawIcs,
        List<string>? Sources,
        string? OriginalAssetId,
        string? OriginalFileName,
        List<IcsValidationIssue>? ValidationIssues = null);

    /// <summary>生成 ICS 请求</summary>
    /// <param name="CalendarName">日历名称</param>
    /// <param name="ExistingAssetId">基于文件编辑</param>
    public record GenerateIcsRequest(
        string Prompt,
        bool EnableWebSearch,
        string? CalendarName,
        string? Timezone,
        string? ExistingAssetId);

    /// <summary>修改 ICS 请求</summary>
    /// <param name="AssetId">目标文件 asset_id</param>
    /// <param name="RawIcs">最新 ICS 文本</param>
    public record ModifyIcsRequest(
        string AssetId,
        string RawIcs,
        string ModificationPrompt,
        string? TargetAction);
}
