using DbTools.Providers;

namespace DbTools.Connectors;

/// <summary>
/// A saved database connection. The password is stored encrypted (see <see cref="Dpapi"/>); the
/// schedule fields drive the backup scheduler.
/// </summary>
public class Connector
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public DbKind DbKind { get; set; }
    public string? Host { get; set; }
    public int? Port { get; set; }
    public string? Database { get; set; }
    public string? Username { get; set; }
    public byte[]? PasswordProtected { get; set; }
    public bool AllowWrites { get; set; }
    public Guid? SshTunnelId { get; set; }
    public SshTunnel? SshTunnel { get; set; }
    public string? CreatedById { get; set; }
    public bool ScheduleEnabled { get; set; }
    public string? ScheduleCron { get; set; }
    public BackupMode ScheduleMode { get; set; }
    public BackupCompression ScheduleCompression { get; set; } = BackupCompression.Gzip;
    public DateTime? LastScheduledAt { get; set; }
}

/// <summary>
/// A saved SSH server that connectors can tunnel through; password and passphrase are stored
/// encrypted.
/// </summary>
public class SshTunnel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public byte[]? PasswordProtected { get; set; }
    public string? PrivateKeyPath { get; set; }
    public byte[]? PassphraseProtected { get; set; }
    public string? CreatedById { get; set; }
}
