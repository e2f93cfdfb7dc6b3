/*
 * Runs one gym's expiry pass: active memberships past their end date are set to Expired and saved
 * in a single call. A line is logged only when at least one changed.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

public sealed partial class MembershipExpiryService
{
    /// <summary>One gym's pass: its active memberships that ended before <paramref name="now"/> become Expired.</summary>
    private async Task RunGymAsync(CloudDb db, Guid gym, DateTime now, CancellationToken ct)
    {
        // Query filters are bypassed, so the gym and deletion checks are written out here. The
        // comparison is strict: a membership whose EndDate equals now stays Active.
        var ended = await db.TenantMemberships.IgnoreQueryFilters()
            .Where(m => m.GymId == gym && !m.IsDeleted && m.Status == "Active" && m.EndDate < now)
            .ToListAsync(ct);
        foreach (var membership in ended)
        {
            membership.Status = "Expired";
            membership.UpdatedAt = now;
        }
        // When nothing matched, the save has no tracked changes to write.
        await db.SaveChangesAsync(ct);
        if (ended.Count > 0) _logger.LogInformation("Marked {Count} memberships expired in gym {Gym}", ended.Count, gym);
    }
}
