/*
 * Status values for backup and restore runs, and the kinds of trigger that can start a backup.
 */
namespace DbTools.Backups;

public enum BackupRunStatus
{
    Pending   = 0,
    Running   = 1,
    Succeeded = 2,
    Failed    = 3,
    Cancelled = 4,
}

public enum RestoreRunStatus
{
    Pending   = 0,
    Running   = 1,
    Succeeded = 2,
    Failed    = 3,
    Cancelled = 4,
}

public enum BackupTriggerKind
{
    Manual    = 0,
    Scheduled = 1,
    System    = 2,
}
