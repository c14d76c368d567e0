using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Reflex.Authentication;

/// <summary>What a verified token says: whose it is, when the license ends (null: never), and when the token ends.</summary>
public sealed record TokenPayload(string Username, DateTime? AccountExpiresUtc, DateTime ExpiresUtc);

/// <summary>
/// The license check. A token is a compact JWS signed ES256 by the server; only a token whose
/// signature verifies against the server's public key, issued for this device and not yet
/// expired, gives a payload.
/// </summary>
public sealed class LicenseTokenVerifier
{
    private readonly ECDsa _key = ECDsa.Create();

    /// <param name="publicKeyB64">The base64 SubjectPublicKeyInfo of the server's P-256 key.</param>
    public LicenseTokenVerifier(string publicKeyB64) =>
        _key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);

    /// <summary>The token's claims, or null when it is malformed, not ES256, not signed by the server, for another device or expired.</summary>
    public TokenPayload? Verify(string? token, string deviceId, DateTime nowUtc)
    {
        try
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3)
                return null;

            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "ES256")
                return null;

            // The signature covers the header and payload exactly as they were sent.
            byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            lock (_key)
            {
                if (!_key.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return null;
            }

            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            JsonElement claims = payload.RootElement;
            string? username = claims.GetProperty("sub").GetString();
            DateTime expires = DateTime.UnixEpoch.AddSeconds(claims.GetProperty("exp").GetInt64());
            if (string.IsNullOrEmpty(username) || claims.GetProperty("dev").GetString() != deviceId || expires <= nowUtc)
                return null;

            DateTime? license = claims.TryGetProperty("lic", out JsonElement lic) && lic.ValueKind == JsonValueKind.Number
                ? DateTime.UnixEpoch.AddSeconds(lic.GetInt64())
                : null;
            return new TokenPayload(username, license, expires);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException
                                       or InvalidOperationException or ArgumentException or CryptographicException)
        {
            return null;
        }
    }
}
