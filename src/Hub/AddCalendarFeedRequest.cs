/*
 * Immutable request record whose four string fields are all nullable, so consumers must handle
 * absent values.
 */
namespace DbTools.Hub;

public record AddCalendarFeedRequest(
    string? DisplayName,
    string? FeedUrl,
    string? Tone,
    string? Description);
