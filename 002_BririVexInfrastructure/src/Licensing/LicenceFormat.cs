/*
 * Reads licence keys and names this machine. A key is "payload.signature": the payload is the
 * licence as JSON, the signature an ECDSA P-256 / SHA-256 signature over it, both Base64Url. Keys
 * are checked offline against the public key below; only the vendor holds the private key, so no
 * key can be made here.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BririVex.Infrastructure.Licensing;

/// <summary>The fields a licence key carries.</summary>
public sealed record LicencePayload(string Mid, DateTime? Exp, string Lid, string Name, string Plan, int Pcs, string[]? Addons);

/// <summary>Key parsing, the Machine ID and plan names.</summary>
public static class LicenceFormat
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEI1u9SeW2Oery/lKtRDeF+g7JR35EBFBoO4/3NsrAZwVOy4E6C3AFLhwdV+Wa58gVr+NIh3YKhYL+gvRrUFaLDQ==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A stable id for this machine, "XXXX-XXXX-XXXX-XXXX", hashed from <paramref name="seed"/> or,
    /// when null, from the operating system's machine id (the machine name where there is none).
    /// </summary>
    public static string MachineId(string? seed)
    {
        seed ??= ReadMachineSeed();
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed.Trim().ToUpperInvariant())));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string ReadMachineSeed()
    {
        foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            if (File.Exists(f)) return File.ReadAllText(f);
        return Environment.MachineName;
    }

    /// <summary>The payload of a genuine key, or null and the reason it was refused.</summary>
    public static (LicencePayload? payload, string? error) Parse(string key)
    {
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 2) return (null, "This is not a licence key. Paste the whole key you were sent.");
        try
        {
            var body = FromB64Url(parts[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(body, FromB64Url(parts[1]), HashAlgorithmName.SHA256))
                return (null, "This licence key is not genuine.");
            var p = JsonSerializer.Deserialize<LicencePayload>(body, Json);
            return p is null || string.IsNullOrEmpty(p.Mid) ? (null, "This licence key is incomplete.") : (p, null);
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return (null, "This is not a licence key. Paste the whole key you were sent.");
        }
    }

    /// <summary>"single" is Single User and "multi" is Multi User; other plans show as given.</summary>
    public static string PlanName(string? plan) => plan switch
    {
        "single" => "Single User",
        "multi" => "Multi User",
        _ => plan ?? "",
    };

    public static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
