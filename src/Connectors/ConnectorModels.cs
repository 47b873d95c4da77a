namespace DbTools.Connectors;
/// <summary>
/// Port is nullable, so a connection may be created without one.
/// </summary>
public record CreateConnectorRequest(string Label, string DbKind, string Host, int? Port, string Database, string Username, string Password, bool AllowWrites, Guid? SshTunnelId, bool? ScheduleEnabled, string? ScheduleCron, string? ScheduleMode, string? ScheduleCompression);
/// <summary>
/// Every field is nullable, so a change can carry only the fields it sets.
/// </summary>
public record UpdateConnectorRequest(string? Label, string? DbKind, string? Host, int? Port, string? Database, string? Username, string? Password, bool? AllowWrites, Guid? SshTunnelId, bool? ScheduleEnabled, string? ScheduleCron, string? ScheduleMode, string? ScheduleCompression);
/// <summary>
/// LatencyMs is nullable.
/// </summary>
public record TestConnectorResponse(bool Ok, string Message, int? LatencyMs);
/// <summary>
/// Port defaults to 22; a tunnel signs in with the password, or with the key file and its passphrase.
/// </summary>
public record CreateSshTunnelRequest(string Label, string Host, int Port = 22, string Username = "", string? Password = null, string? PrivateKeyPath = null, string? Passphrase = null);
/// <summary>
/// Every field is nullable: null leaves it as it is.
/// </summary>
public record UpdateSshTunnelRequest(string? Label, string? Host, int? Port, string? Username, string? Password, string? PrivateKeyPath, string? Passphrase);
