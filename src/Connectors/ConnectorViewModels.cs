namespace DbTools.Connectors;

/// <summary>
/// Row returned by GET /api/connectors. Carries the projected
/// <see cref="ScheduleEnabled"/> / <see cref="ScheduleCron"/>
/// / <see cref="ScheduleMode"/> / <see cref="ScheduleCompression"/> 4-tuple
/// so the SPA's connector grid + scheduler summary both read from one
/// payload.
/// </summary>
public record ConnectorListItem(
    Guid Id,
    string Label,
    string DbKind,
    string? Host,
    int? Port,
    string? Database,
    string? Username,
    bool AllowWrites,
    Guid? SshTunnelId,
    bool ScheduleEnabled,
    string? ScheduleCron,
    string ScheduleMode,
    string ScheduleCompression,
    bool Active = true);

/// <summary>
/// Row returned by GET /api/connectors/{id}. Same
/// projected 4-tuple shape as the list page; the SPA connector detail
/// view reads it to populate the scheduler summary line. Keeping the
/// detail wire-shape uniform with the list lets the scheduler modal
/// pre-populate from a single load without a second fetch.
/// </summary>
public record ConnectorDetail(
    Guid Id,
    string Label,
    string DbKind,
    string? Host,
    int? Port,
    string? Database,
    string? Username,
    bool AllowWrites,
    Guid? SshTunnelId,
    bool ScheduleEnabled,
    string? ScheduleCron,
    string ScheduleMode,
    string ScheduleCompression,
    bool Active = true);

/// <summary>
/// Row returned by GET /api/ssh-tunnels: identity and endpoint, no secret.
/// </summary>
public record SshTunnelListItem(Guid Id, string Label, string Host, int Port, string Username);

/// <summary>
/// Row returned by GET /api/ssh-tunnels/{id} for the Edit screen: the list fields and the key
/// path, never the password or passphrase.
/// </summary>
public record SshTunnelDetail(Guid Id, string Label, string Host, int Port, string Username, string? PrivateKeyPath);
