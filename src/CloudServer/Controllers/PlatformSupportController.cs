/*
 * Lets a platform operator list, read and reply to support tickets across every gym. Reads query
 * the database directly and drop deleted tickets. A reply first finds the ticket's gym, then
 * passes it to the shared support workflow. Paging input is clamped: skip to at least 0, take to 1
 * through 100.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

// The platform owner's cross-tenant support console. The global query filter is bypassed via
// IgnoreQueryFilters (there's no caller gym id here). Requires the SuperAdmin role.
[ApiController]
[Route("cloud-api/super-admin/support")]
[Authorize(Roles = "SuperAdmin")]
[SwaggerGroup("super-admin")]
public sealed class PlatformSupportController(CloudDb db, SupportWorkflow workflow) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string? status, [FromQuery] Guid? gymId,
        [FromQuery] int skip = 0, [FromQuery] int take = 50)
    {
        // Deleted tickets are excluded here by hand on each path, since no query filter applies
        // after IgnoreQueryFilters.
        var query = db.TenantSupportTickets.IgnoreQueryFilters().AsNoTracking().Where(t => !t.IsDeleted);
        if (status != null) query = query.Where(t => t.Status == status);
        if (gymId != null) query = query.Where(t => t.GymId == gymId);

        // Counted before paging, so total is every match; for example, take=500 is cut to 100 rows
        // while total stays the full count.
        var total = await query.CountAsync();
        // Tickets that were never updated sort by their creation time, and Id breaks ties so that
        // pages stay stable.
        var rows = await query
            .OrderByDescending(t => t.UpdatedAt ?? t.CreatedAt).ThenByDescending(t => t.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(t => new
            {
                t.Id, t.GymId,
                GymName = db.Gyms.Where(g => g.Id == t.GymId).Select(g => g.Name).FirstOrDefault(),
                t.Subject, t.Category, t.Priority, t.Status, t.Version, t.CreatedAt, t.UpdatedAt,
            })
            .ToListAsync();
        return Ok(new { total, rows });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, [FromQuery] int skip = 0, [FromQuery] int take = 100)
    {
        var ticket = await db.TenantSupportTickets.IgnoreQueryFilters().SingleOrDefaultAsync(t => t.Id == id && !t.IsDeleted);
        if (ticket == null) return NotFound();
        // Messages must also carry the ticket's gym id, so only that tenant's messages are counted
        // and returned, newest first.
        var total = await db.TenantSupportMessages.IgnoreQueryFilters().Where(m => m.TicketId == id && m.GymId == ticket.GymId).CountAsync();
        var messages = await db.TenantSupportMessages.IgnoreQueryFilters()
            .Where(m => m.TicketId == id && m.GymId == ticket.GymId)
            .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(m => new { m.Id, m.Body, m.FromPlatform, m.CreatedAt })
            .ToListAsync();
        return Ok(new { ticket, total, messages });
    }

    [HttpPost("{id:guid}/messages")]
    public async Task<IActionResult> Reply(Guid id, [FromBody] SupportReplyDto dto)
    {
        // The cast to Guid? makes a missing ticket come back as null rather than an empty Guid.
        var gymId = await db.TenantSupportTickets.IgnoreQueryFilters()
            .Where(t => t.Id == id && !t.IsDeleted).Select(t => (Guid?)t.GymId).SingleOrDefaultAsync();
        if (gymId == null) return NotFound();

        var result = await workflow.Reply(gymId.Value, id, CurrentUser.GetUserId()!.Value, platform: true,
            manager: true, dto);
        // The HTTP status comes from the workflow result, and the body carries the new message id
        // and version or the error.
        return StatusCode(result.Status, new { messageId = result.MessageId, version = result.Version, error = result.Error });
    }
}
