using CloudServer.Data;

namespace CloudServer.Services;

/// <summary>Ends a member's portal sessions.</summary>
public static class MemberPortalSessionHardening
{
    /// <summary>
    /// Marks every open portal session of the member's account in the gym revoked; the caller saves.
    /// <paramref name="reason"/> names why (the caller's audit entry keeps it).
    /// </summary>
    public static void Revoke(CloudDb db, Guid memberId, string reason, Guid gymId)
    {
        var accounts = db.TenantMemberAccounts.Where(a => a.GymId == gymId && a.MemberId == memberId).Select(a => a.Id);
        var now = DateTime.UtcNow;
        foreach (var session in db.TenantMemberSessions.Where(s => accounts.Contains(s.AccountId) && s.RevokedAt == null).ToList())
            session.RevokedAt = now;
    }
}
