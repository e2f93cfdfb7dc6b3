/*
 * Lists the caller's gym owner notifications and marks them read, skipping soft-deleted rows; both
 * actions filter by the GymId that the base controller supplies.
 */
using CloudServer.Data;
using CloudServer.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/notifications")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantNotificationsController : TenantBaseController
{
    public TenantNotificationsController(CloudDb db) : base(db) { }

    [HttpGet]
    public async Task<IActionResult> List(bool unreadOnly = false, int pageNumber = 1, int pageSize = 50)
    {
        var q = Db.OwnerNotifications.Where(x => x.GymId == GymId && !x.IsDeleted);
        // The unread total is counted before the unreadOnly filter, so it covers all live
        // notifications whichever view is asked for.
        var unread = await q.CountAsync(x => !x.IsRead);
        if (unreadOnly) q = q.Where(x => !x.IsRead);
        var count = await q.CountAsync();
        // Paging is clamped after counting: pageSize 500 becomes 200, pageNumber 0 becomes 1, and
        // page 3 of size 50 skips 100 rows.
        pageSize = Math.Clamp(pageSize, 1, 200);
        pageNumber = Math.Max(1, pageNumber);
        var rows = await q.OrderByDescending(x => x.CreatedAt).Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync();
        return Ok(new { rows, totalCount = count, unreadCount = unread, pageNumber, pageSize });
    }

    [HttpPost("{id:guid}/read")]
    public async Task<IActionResult> Read(Guid id)
    {
        var n = await Db.OwnerNotifications.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (n == null) return NotFound();
        n.IsRead = true;
        // Marking a notification read again keeps its first read time.
        n.ReadAt ??= DateTime.UtcNow;
        await Db.SaveChangesAsync();
        return NoContent();
    }
}
