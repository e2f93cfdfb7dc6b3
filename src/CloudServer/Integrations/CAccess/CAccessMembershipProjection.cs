using CloudServer.Models.Entities;

namespace CloudServer.Integrations.CAccess;

public static class CAccessMembershipProjection
{
    public static CAccessEntitlement? Project(
        IEnumerable<TenantMembership> memberships, TenantGymMember? member, string siteCode, DateTime now,
        bool gymEnabled = true, IReadOnlySet<Guid>? permittedMemberships = null)
    {
        var all = memberships.ToList();
        if (all.Count == 0) return null;
        // Gym settings decide the projected status, not whether the member is projected:
        // disabling sync must still de-authorize an already-enrolled access member.
        var current = all
            .Where(m => (permittedMemberships is null || permittedMemberships.Contains(m.Id)) && !m.IsDeleted
                && m.Status == "Active" && m.StartDate <= now && m.EndDate >= now)
            .OrderByDescending(m => m.EndDate).FirstOrDefault();
        // Falls back to the most recently updated membership. At least one exists, so First cannot
        // throw.
        var representative = current ?? all.OrderByDescending(m => m.UpdatedAt ?? m.CreatedAt).First();
        var memberRevoked = member is null || member.IsDeleted || member.Status is "Inactive" or "Cancelled";
        // Precedence is cancelled, then suspended, then active. A membership that is current but
        // not permitted makes the member suspended, not expired.
        var status = memberRevoked || representative.IsDeleted || representative.Status == "Cancelled"
            ? "cancelled"
            : !gymEnabled || member!.Status != "Active" || representative.Status == "Frozen" || representative.StartDate > now
                ? "suspended"
                : current is not null ? "active"
                : permittedMemberships is not null && all.Any(m => !m.IsDeleted && m.Status == "Active" &&
                    m.StartDate <= now && m.EndDate >= now) ? "suspended" : "expired";
        // Both external ids are the member id. The revision is 0, the event time is now and grace
        // ends with the membership.
        return new(
            representative.MemberId.ToString(), representative.MemberId.ToString(), status, now, 0,
            representative.StartDate, representative.EndDate, representative.EndDate,
            // Site access is itself a branch permission: never project a revoked
            // branch as a currently authorized cAccess site, even with VALVOVIO all-branch access.
            permittedMemberships is { } && !permittedMemberships.Contains(representative.Id)
                ? []
                : [siteCode]);
    }
}
