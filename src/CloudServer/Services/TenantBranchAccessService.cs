/*
 * Decides which tenant memberships may use a branch of a gym, and whether the gym has a
 * subscription in force right now; AllowedMemberships loads the branch's grants once and filters
 * the given rows through Allows.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// Sparse branch grants are native tenant truth. A missing grant never expands
/// to all branches.
public static class TenantBranchAccessService
{
    /// <summary>
    /// Home mode checks only the home branch id; Selected needs a grant that matches membership,
    /// branch and gym; any other mode denies.
    /// </summary>
    public static bool Allows(TenantMembership m, Guid branch, IEnumerable<TenantMembershipAccessBranch> grants) =>
        m.AccessMode == "Home"
            ? m.AccessHomeBranchId == branch
            : m.AccessMode == "Selected" && grants.Any(g => g.MembershipId == m.Id && g.BranchId == branch && g.GymId == m.GymId);

    public static async Task<bool> Licensed(CloudDb db, Guid gym, DateTime now, CancellationToken ct = default)
    {
        if (!await db.Gyms.AnyAsync(g => g.Id == gym && g.IsActive && !g.IsDeleted, ct)) return false;
        // Only the subscription with the latest EndsAt counts, with ties going to the newest
        // CreatedAt, so an earlier active row cannot outweigh an expired latest one.
        var latest = await db.Subscriptions.AsNoTracking()
            .Where(s => s.GymId == gym && !s.IsDeleted)
            .OrderByDescending(s => s.EndsAt).ThenByDescending(s => s.CreatedAt).FirstOrDefaultAsync(ct);
        return latest is { Status: SubscriptionStatus.Active } && latest.StartsAt <= now && latest.EndsAt >= now;
    }

    public static async Task<HashSet<Guid>> AllowedMemberships(
        CloudDb db, Guid gym, Guid branch, IEnumerable<TenantMembership> rows, CancellationToken ct = default)
    {
        // An inactive, deleted or other gym's branch returns an empty set, so no membership
        // passes.
        if (!await db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId == gym && b.IsActive && !b.IsDeleted, ct))
            return [];
        var grants = await db.TenantMembershipAccessBranches.AsNoTracking()
            .Where(g => g.GymId == gym && g.BranchId == branch).ToListAsync(ct);
        return rows.Where(m => Allows(m, branch, grants)).Select(m => m.Id).ToHashSet();
    }
}
