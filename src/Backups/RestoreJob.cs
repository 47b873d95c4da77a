/*
 * Immutable queued restore request naming the run, connector, source file and restore settings;
 * CleanFirst defaults to true.
 */
using System;
using DbTools.Providers;

namespace DbTools.Backups;

public sealed record RestoreJob(
    Guid RunId,
    Guid ConnectorId,
    string TriggeredById,
    string SourceFilePath,
    BackupMode Mode,
    BackupCompression Compression,
    BackupToolOptions Tools,
    bool CleanFirst = true);
