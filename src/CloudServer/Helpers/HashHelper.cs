using System.Security.Cryptography;
using System.Text;

namespace CloudServer.Helpers;

public static class HashHelper
{
    /// <summary>SHA-256 of the UTF-8 text, as lowercase hex.</summary>
    public static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
