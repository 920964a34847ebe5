/*
 * Hashes and checks passwords, PINs and node sync keys with salted PBKDF2-SHA256. A hash is stored
 * as "iterations.salt.key", salt and key in Base64.
 */
using System.Security.Cryptography;

namespace BririVex.Infrastructure.Services;

/// <summary>Salted PBKDF2 hashing for secrets that are only ever compared.</summary>
public sealed class PasswordHasher
{
    private const int Iterations = 100_000;

    public string Hash(string plain)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(plain, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(key)}";
    }

    /// <summary>False for a null, empty or malformed hash.</summary>
    public bool Verify(string plain, string? hash)
    {
        var p = hash?.Split('.');
        if (p is not { Length: 3 } || !int.TryParse(p[0], out var iterations)) return false;
        try
        {
            var key = Convert.FromBase64String(p[2]);
            var actual = Rfc2898DeriveBytes.Pbkdf2(plain ?? "", Convert.FromBase64String(p[1]), iterations, HashAlgorithmName.SHA256, key.Length);
            return CryptographicOperations.FixedTimeEquals(actual, key);
        }
        catch (FormatException) { return false; }
    }
}
