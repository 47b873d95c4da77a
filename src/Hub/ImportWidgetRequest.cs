/*
 * Pairs an optional board Guid and nullable title with a package that the nullable annotations
 * mark as required.
 */
using System;

namespace DbTools.Hub;

public record ImportWidgetRequest(
    Guid? BoardId,
    string? Title,
    PolyWidgetPackage Package);
