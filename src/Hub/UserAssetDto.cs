/*
 * Immutable record of one stored asset: identity, names, folder, kind, content type, size, remote
 * URL, metadata JSON and timestamps.
 */
using System;

namespace DbTools.Hub;

public record UserAssetDto(
    Guid Id,
    string FileName,
    string DisplayName,
    string SubFolder,
    AssetKind Kind,
    string ContentType,
    long SizeBytes,
    string RemoteUrl,
    string MetadataJson,
    DateTime CreatedAt,
    DateTime UpdatedAt);
