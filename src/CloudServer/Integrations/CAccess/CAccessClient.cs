namespace CloudServer.Integrations.CAccess;

/// <summary>
/// Status, validity dates and AllowedSiteCodes make up the bridge fingerprint, so changing them
/// resets backoff.
/// </summary>
public sealed record CAccessEntitlement(
    string ExternalMemberId, string ExternalPersonId, string Status, DateTime ProviderEventAt,
    int ProviderRevision, DateTime ValidFrom, DateTime? ValidUntil, DateTime? GraceUntil,
    string[] AllowedSiteCodes);

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// </summary>
public sealed class CAccessEnrollmentRequiredException : InvalidOperationException
{
    public CAccessEnrollmentRequiredException()
        : base("cAccess has no enrolled person; register the member's VALVOVIO identity before synchronization") { }
}

/// <summary>What a synchronisation did: sent the entitlement, or verified the gate holds no access for it.</summary>
public enum CAccessSyncDisposition { Sent, VerifiedWithoutRemoteAccess }
