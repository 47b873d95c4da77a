using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace DbTools.Auth;

/// <summary>Settings of the "Jwt" section, seeded by DbSeeder.</summary>
public class JwtOptions
{
    public string Issuer { get; set; } = "";
    public string Audience { get; set; } = "";
    public string Key { get; set; } = "";
    public int AccessTokenMinutes { get; set; } = 720;
}

/// <summary>
/// Issues the HS256 bearer tokens that Program.cs's JWT validation accepts, carrying the user's id,
/// name and role.
/// </summary>
public class JwtTokenService(IOptions<JwtOptions> options)
{
    public (string Token, DateTime ExpiresAt) CreateToken(AppUser user)
    {
        var o = options.Value;
        var expires = DateTime.UtcNow.AddMinutes(o.AccessTokenMinutes > 0 ? o.AccessTokenMinutes : 720);
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = o.Issuer,
            Audience = o.Audience,
            Expires = expires,
            Subject = new ClaimsIdentity(UserClaims(user)),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(o.Key)), SecurityAlgorithms.HmacSha256),
        });
        return (token, expires);
    }

    /// <summary>The claims every endpoint reads: NameIdentifier, Name and Role.</summary>
    public static List<Claim> UserClaims(AppUser user) => new()
    {
        new Claim(ClaimTypes.NameIdentifier, user.Id),
        new Claim(ClaimTypes.Name, user.UserName ?? ""),
        new Claim(ClaimTypes.Role, user.Role),
    };
}
