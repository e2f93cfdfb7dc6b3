/*
 * Wraps one RSA key that signs and verifies RS256 tokens, exports its public half, and decrypts
 * device keys sent under it. Load imports the stored PKCS#8 PEM when the settings row exists.
 * Otherwise it generates a 2048-bit key, adds the row and saves before returning, so a failed save
 * throws instead of handing out a key that was never stored. SignToken and VerifyToken build and
 * split the dot-separated form themselves with the base64url helpers. The public key is offered
 * both as PEM and as a JWK.
 */
using System.Security.Cryptography;
using System.Text;
using CloudServer.Data;
using CloudServer.Models.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer.Helpers;

/// <summary>
/// The cloud's licence signing key (RSA, RS256 tokens). One key for the whole platform: it is created once,
/// under the start-up advisory lock, and kept in the system settings so every instance signs with it.
/// </summary>
public sealed class LicenseSigner
{
    public const string SettingKey = "License:SigningKey";
    private readonly RSA _rsa;

    public LicenseSigner(RSA rsa) => _rsa = rsa;

    public static LicenseSigner Load(CloudDb db)
    {
        var rsa = RSA.Create();
        var stored = db.SystemSettings.SingleOrDefault(s => s.Key == SettingKey);
        if (stored != null)
        {
            rsa.ImportFromPem(stored.Value);
            return new LicenseSigner(rsa);
        }
        // The key is created lazily, so setting KeySize before the first export makes the export
        // below generate a 2048-bit pair.
        rsa.KeySize = 2048;
        db.SystemSettings.Add(new CloudSystemSetting
        {
            Key = SettingKey,
            Value = rsa.ExportPkcs8PrivateKeyPem(),
            Description = "Licence signing key (private)",
            LastModifiedAt = DateTime.UtcNow
        });
        db.SaveChanges();
        return new LicenseSigner(rsa);
    }

    public string PublicKeyPem => _rsa.ExportSubjectPublicKeyInfoPem();

    public object PublicKeyJwk
    {
        get
        {
            var p = _rsa.ExportParameters(false);
            // Modulus and exponent go out as unpadded base64url, the encoding a JWK uses for these
            // numbers.
            return new { kty = "RSA", alg = "RS256", use = "sig", n = Base64Url(p.Modulus!), e = Base64Url(p.Exponent!) };
        }
    }

    public string SignToken(IDictionary<string, object?> claims)
    {
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims)));
        var signature = _rsa.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + payload + "." + Base64Url(signature);
    }

    /// <summary>The token's claims when its RS256 signature is this key's; otherwise null.</summary>
    public JObject? VerifyToken(string? token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            // Any header alg other than RS256 is rejected before the signature is checked, so the
            // token cannot choose how it is verified.
            if (header.Value<string>("alg") != "RS256") return null;
            // The signature covers the ASCII bytes of the first two segments exactly as received,
            // so they are never decoded and re-encoded before checking.
            if (!_rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            return JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException) { return null; }
    }

    /// <summary>Opens a device's request-proof key, sent as Base64 RSA-OAEP-SHA256 under the public key.</summary>
    public byte[] OpenDeviceProofKey(string envelope) =>
        _rsa.Decrypt(Convert.FromBase64String(envelope), RSAEncryptionPadding.OaepSHA256);

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Puts back the padding Base64Url trimmed. A 6-character segment gets (4 - 6 % 4) % 4 = 2
        // equals signs; a length that is a multiple of four gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
