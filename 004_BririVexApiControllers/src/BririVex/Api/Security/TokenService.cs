/*
 * Issues the signed bearer tokens that sign-in returns, and holds the sign-in rules: the lockout
 * after repeated failures and the token's key and lifetime. A token carries the user ("sub"), the
 * role's id ("role", read by PermissionAttribute), the company ("cid") and the chosen branch
 * ("bid").
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using BririVex.Domain.Security;

namespace BririVex.Api.Security;

/// <summary>Sign-in settings, bound from the "Auth" configuration section.</summary>
public sealed class AuthOptions
{
    public int MaxFailedLogins { get; set; } = 5;
    public int LockoutMinutes { get; set; } = 15;
    public int TokenHours { get; set; } = 12;

    /// <summary>The HMAC key for tokens (at least 32 characters); when blank a random key is made at start.</summary>
    public string? SigningKey { get; set; }

    private SymmetricSecurityKey? _key;

    public SymmetricSecurityKey Key => _key ??= new SymmetricSecurityKey(string.IsNullOrWhiteSpace(SigningKey)
        ? RandomNumberGenerator.GetBytes(32) : System.Text.Encoding.UTF8.GetBytes(SigningKey));
}

public sealed class TokenService
{
    private readonly AuthOptions _opt;

    public TokenService(AuthOptions opt) => _opt = opt;

    public string Issue(AppUser user, Guid branchId) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Subject = new ClaimsIdentity(new[]
        {
            new Claim("sub", user.Id.ToString()),
            new Claim("name", user.UserName),
            new Claim("role", user.RoleId.ToString()),
            new Claim("cid", user.CompanyId.ToString()),
            new Claim("bid", branchId.ToString()),
        }),
        Expires = DateTime.UtcNow.AddHours(_opt.TokenHours),
        SigningCredentials = new SigningCredentials(_opt.Key, SecurityAlgorithms.HmacSha256),
    });
}
