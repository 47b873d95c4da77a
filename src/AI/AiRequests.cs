/*
 * Declares immutable positional records for AI request payloads; most carry a connector Guid with
 * prompt, SQL or schema text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DbTools.AI;
using DbTools.Providers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;

namespace DbTools.AI;

public record AiTextToSqlRequest(Guid ConnectorId, string Prompt);
/// <summary>
/// The target dialect is a free-form string that the record does not validate.
/// </summary>
public record AiCompareReviewRequest(Guid SourceId, Guid TargetId, string TargetDialect);
public record AiExplainRequest(Guid ConnectorId, string Sql);
public record AiFixSqlRequest(Guid ConnectorId, string Sql, string Error, string Guidance);
/// <summary>
/// The nested event type belongs to IcsCalendarAiService, so changing that type changes this
/// record's shape.
/// </summary>
public record RawIcsEventRequest(string RawIcs, IcsCalendarAiService.EventUpsertRequest Event);
public record AiDocumentSchemaRequest(Guid ConnectorId, IReadOnlyList<string> Schemas);
public record AiGenerateQueryLabPageRequest(Guid ConnectorId, string Prompt);
public record AiGenerateQueryLabCardRequest(Guid ConnectorId, string Prompt);
/// <summary>
/// This is the only request here without a connector id.
/// </summary>
public record AiGenerateWidgetRequest(string Prompt);
