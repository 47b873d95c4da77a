/*
 * Entity row for the security audit log: records who acted, from which client address, against
 * which target and host, what action ran, when, and its outcome.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbTools.Auth;

public class SecurityAuditLog
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();
    [Required] [MaxLength(64)]
    public string Category { get; set; } = "SshCommand";
    [Required] [MaxLength(100)]
    public string UserId { get; set; } = "";
    [MaxLength(100)]
    public string UserName { get; set; } = "";
    public Guid? TargetId { get; set; }
    [MaxLength(256)]
    public string TargetLabel { get; set; } = "";
    [MaxLength(256)]
    public string Host { get; set; } = "";
    /// <summary>
    /// Length 45 fits the longest textual IPv6 address, including IPv4-mapped forms.
    /// </summary>
    [MaxLength(45)]
    public string? ClientIp { get; set; }
    [MaxLength(512)]
    public string ActionText { get; set; } = "";
    /// <summary>
    /// Set in UTC when the object is constructed, unless overwritten.
    /// </summary>
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;
    [MaxLength(32)]
    public string Status { get; set; } = "Allowed";
}
