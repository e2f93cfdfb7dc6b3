using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CloudServer.Controllers;

public sealed partial class TenantMemberPortalController : ControllerBase
{
    // ── GET /cloud-api/member-portal/attendance ───────────────────────────────
    //
    // Returns a paginated history of the member's own check-ins.
    // Ownership is enforced by comparing MemberId to the JWT-bound member —
    // the client supplies no identifier, so there is no way to query
    // another member's data through this endpoint.
    [HttpGet("attendance")]
    public async Task<IActionResult> GetAttendanceHistory(
        [FromQuery] int skip = 0)
    {
        // Clamp skip to a non-negative value.
        skip = Math.Max(0, skip);

        // Shared by count and page, so both exclude soft-deleted rows.
        var query = _db.TenantAttendanceLogs
            .AsNoTracking()
            .Where(v => v.GymId    == Gym
                     && v.MemberId == Member
                     && !v.IsDeleted);

        // Counted before Skip/Take, so total is the full filtered count on every page; a skip past
        // it returns empty items.
        var total = await query.CountAsync();

        // Newest first, 50 per page; skip=50 returns the 51st to 100th most recent check-ins.
        var items = await query
            .OrderByDescending(v => v.CheckedInAt)
            .Skip(skip)
            .Take(50)
            .Select(v => new
            {
                v.Id,
                v.CheckedInAt,
                v.Source,
            })
            .ToListAsync();

        return Ok(new { total, items });
    }
}
