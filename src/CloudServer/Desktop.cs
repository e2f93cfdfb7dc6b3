/*
 * Defines offline desktop lease data, the request payloads for activating, renewing and
 * transferring it, and the policy that checks a signed lease token. Verify loads a PEM public key,
 * has LicenseSigner validate the token, then checks issuer, audience, fingerprint, timestamps and
 * receipt range before building an OfflineLease. Any failed check, or any of the listed parse or
 * crypto exceptions, yields null instead of throwing.
 */
using System.Text.Json;
using CloudServer.Helpers;
namespace CloudServer.Desktop;
public sealed record ReplicaRowReference(string Table, JsonElement Key);
public sealed record OfflineLease(Guid InstallationId, Guid GymId, string Fingerprint, DateTime IssuedAt, DateTime ExpiresAt, DateTime VerifyBy, long ReceiptStart, long ReceiptEnd, Guid OwnerId, string GymName, int MaxMembers, int MaxBranches, int MaxUsers, int MaxDevices = 0);
public static class OfflineLeasePolicy
{
    public const string Audience = "cgym-desktop-v1";
    /// <summary>
    /// Picks the earlier of six months after issue and expiry; issued Jan 1 and expiring Dec 31
    /// gives Jul 1.
    /// </summary>
    public static DateTime VerificationDeadline(DateTime issuedAt, DateTime expiresAt) =>
        issuedAt.AddMonths(6) < expiresAt ? issuedAt.AddMonths(6) : expiresAt;
    public static DateTime TrialDeadline(DateTime startedAt) =>
        startedAt.AddMonths(1);
    public static OfflineLease? Verify(string token, string publicKey, string fingerprint, DateTime now)
    {
        // Rejects oversized tokens before any crypto work, and the fingerprint must be exactly 64
        // characters.
        if (token.Length > 32_768 || fingerprint.Length != 64) return null;
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(publicKey);
            var claims = new LicenseSigner(rsa).VerifyToken(token);
            // Reads a claim as Unix seconds and converts it to UTC.
            DateTime At(string key) => DateTimeOffset.FromUnixTimeSeconds(claims.Value<long>(key)).UtcDateTime;
            if (claims == null || (string)claims["iss"] != "cgym-cloud" || (string)claims["aud"] != Audience ||
                (string)claims["fingerprint"] != fingerprint) return null;
            var issuedAt = At("iat"); var expiresAt = At("exp"); var verifyBy = At("verify_by");
            // Tolerates up to five minutes of clock skew on the issue time.
            if (issuedAt > now.AddMinutes(5) || expiresAt <= issuedAt || verifyBy <= issuedAt ||
                verifyBy > VerificationDeadline(issuedAt, expiresAt)) return null;
            var start = claims.Value<long>("receipt_start"); var end = claims.Value<long>("receipt_end");
            // The span may be exactly 1,000,000, so start 1 and end 1,000,001 pass.
            if (start <= 0 || end < start || end - start > 1_000_000) return null;
            // A missing gym name falls back to "cGym".
            return new OfflineLease(Guid.Parse(claims.Value<string>("sub")!), Guid.Parse(claims.Value<string>("gym_id")!),
                fingerprint, issuedAt, expiresAt, verifyBy, start, end, Guid.Parse(claims.Value<string>("owner_id")!),
                claims.Value<string>("gym_name") ?? "cGym", claims.Value<int>("max_members"), claims.Value<int>("max_branches"), claims.Value<int>("max_users"), claims.Value<int>("max_devices"));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or System.Security.Cryptography.CryptographicException or OverflowException or InvalidCastException) { return null; }
    }
}
public sealed record OfflineActivationRequest(string ActivationCode, string Fingerprint, string Version, string? ProofKeyEnvelope = null);
public sealed record OfflineRenewRequest(string LicenseToken, string Fingerprint, long? LastReceiptNumber = null);
public sealed record OfflineTransferRequest(string LicenseToken, string Fingerprint, Guid RequestId, long? LastReceiptNumber = null);
