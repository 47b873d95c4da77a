/*
 * Immutable positional records with value equality, each bundling the string inputs of one widget
 * request.
 */
namespace DbTools.AI;

public record AiFixWidgetRequest(string Source, string Error, string ConsoleLog, string Guidance);
/// <summary>
/// TargetBoardId is a nullable Guid, so a request may name no board.
/// </summary>
public record GenerateCustomWidgetRequest(string Prompt, string TemplateKind, Guid? TargetBoardId);
public record ModifyCustomWidgetRequest(string Prompt, string CurrentSource, string CurrentConfig, Guid? WidgetId);
