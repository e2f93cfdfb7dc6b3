using System.Security.Cryptography;
using System.Text;

namespace CloudServer.Helpers;

public static class HashHelper
{
    /// <summary>SHA-256 of the UTF-8 text, as lowercase hex.</summary>
    public static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>A random activation code, four groups of four from an alphabet without look-alikes (XXXX-XXXX-XXXX-XXXX).</summary>
    public static string NewActivationCode()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = RandomNumberGenerator.GetString(chars, 16);
        return string.Join("-", code.Chunk(4).Select(c => new string(c)));
    }
}
