using System;
using System.Collections.Generic;

namespace DbTools.QueryLab;

/// <summary>AI proposal for a single page of cards.</summary>
public record AiQueryLabPageSuggestion(
    string Name,
    string Description,
    Guid ConnectorId,
    string ConnectorLabel,
    string DbKind,
    List<AiQueryLabCardSuggestion> Cards);
