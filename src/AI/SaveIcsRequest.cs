/*
 * Holds a named raw ICS payload to save, with optional overwrite settings.
 */
using System;

namespace DbTools.AI;

/// <summary>
/// Omitted trailing arguments default to false and a null asset id.
/// </summary>
public record SaveIcsRequest(
    string DisplayName,
    string RawIcs,
    bool OverwriteExisting = false,
    Guid? ExistingAssetId = null
);
