/*
 * Lists the calling member's class sessions starting within the next 30 days, restricted to
 * branches reachable through their active memberships, and flags each session they hold a
 * confirmed booking for. Results come back in pages of up to 50 together with the unpaged total.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using CloudServer.Models.Entities;

namespace CloudServer.Controllers;

public sealed partial class TenantMemberPortalController : ControllerBase
{
    /// <summary>Static class overview schedule for the next ~30 days.</summary>
    [HttpGet("classes")]
    public async Task<IActionResult> Classes([FromQuery] int skip = 0)
    {
        var now = DateTime.UtcNow;
        var until = now.AddDays(30);
        var memberships = await _db.TenantMemberships.AsNoTracking()
            .Where(m => m.GymId == Gym && m.MemberId == Member && !m.IsDeleted
                     && m.Status == "Active" && m.EndDate > now).ToListAsync();
        var ids = memberships.Select(m => m.Id).ToArray();
        var grants = await _db.TenantMembershipAccessBranches
            .Where(g => g.GymId == Gym && ids.Contains(g.MembershipId)).ToListAsync();
        var allBranches = await _db.GymBranches
            .Where(b => b.GymId == Gym && b.IsActive && !b.IsDeleted)
            .Select(b => b.Id).ToArrayAsync();
        // A membership with no branch grants reaches every active branch, e.g. grants {1,2} on one
        // membership and none on another, with active branches {1,2,3}, give {1,2,3}.
        var allowed = memberships.Select(m => grants.Any(g => g.MembershipId == m.Id)
            ? grants.Where(g => g.MembershipId == m.Id).Select(g => g.BranchId).ToArray()
            : allBranches)
            .SelectMany(x => x).Distinct().ToArray();

        // Sessions without a branch pass for every member, even one with no active membership,
        // whose allowed list is empty.
        var q = _db.TenantClassSessions.AsNoTracking()
            .Where(c => c.GymId == Gym && !c.IsDeleted && !c.IsCancelled
                     && c.StartsAt > now && c.StartsAt <= until
                     && (c.BranchId == null || allowed.Contains(c.BranchId.Value)));
        // Counted before paging, so total covers all matching sessions; a negative skip is clamped
        // to zero below.
        var total = await q.CountAsync();
        var sessions = await q.OrderBy(c => c.StartsAt).Skip(Math.Max(0, skip)).Take(50)
            .Select(c => new
            {
                c.Id, c.Title, c.TrainerName, c.StartsAt, c.DurationMinutes,
                c.Location, c.Capacity, c.CurrentBookings,
                Booked = _db.TenantClassBookings.Any(b => b.GymId == Gym
                    && b.SessionId == c.Id && b.MemberId == Member
                    && !b.IsDeleted && b.Status == "Confirmed"),
            }).ToListAsync();
        return Ok(new { total, sessions });
    }
}
