using Microsoft.AspNetCore.Identity;
namespace DbTools.Auth;

/// <summary>
/// Identity user with the role kept as a plain string column.
/// </summary>
public class AppUser : IdentityUser
{
    // "admin" | "user" — stored alongside Identity so we don't need a RoleManager round trip on every request
    public string Role { get; set; } = "user";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
