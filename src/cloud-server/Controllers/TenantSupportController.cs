/*
 * Serves one gym's support tickets to its staff: listing tickets, reading one ticket with a page
 * of its messages, opening a ticket with a first message, and replying. Ticket lookups go through
 * the Tickets query, which keeps rows to the caller's gym, drops deleted tickets, and shows
 * non-managers only the tickets they created. Creating a ticket can be retried safely with the
 * same client request id. A Postgres advisory lock makes requests that share an id run one at a
 * time, and a content hash decides whether a repeat is replayed or refused. Replies are handed to
 * SupportWorkflow, and its status code is returned as the HTTP status.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.DTOs;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController, Route("cloud-api/tenant/support"),
 Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer"),
 TenantScope("gym_owner"), SwaggerGroup("tenant")]
public sealed class TenantSupportController(CloudDb db,
    SupportWorkflow workflow, IAuditService audit)
    : TenantBaseController(db)
{
    /// <summary>
    /// Of the roles the controller admits, SuperAdmin, GymOwner and BranchManager count as
    /// managers. Accountant, Reception, Viewer and Trainer are limited to their own tickets.
    /// </summary>
    private bool Manager => User.IsInRole("SuperAdmin")
        || User.IsInRole("GymOwner") || User.IsInRole("BranchManager");

    /// <summary>
    /// For non-managers an extra condition is added, so CreatedBy must equal the current user id.
    /// </summary>
    private IQueryable<Models.Entities.TenantSupportTicket> Tickets =>
        Db.TenantSupportTickets.Where(t => t.GymId == GymId && !t.IsDeleted
            && (Manager || t.CreatedBy == CurrentUser.GetUserId()));

    // ----------------------------------------------------------------
    // GET /cloud-api/tenant/support — this gym's own tickets only.
    // ----------------------------------------------------------------
    [HttpGet]
    public async Task<IActionResult> List(string? status = null,
        int skip = 0, int take = 50)
    {
        var q = Tickets.AsNoTracking();
        if (status != null) q = q.Where(t => t.Status == status);
        // The count is taken before paging, so it is the total of matching tickets, not the size
        // of this page.
        var count = await q.CountAsync();
        // The Id tie-break keeps page order stable when timestamps are equal. A negative skip
        // becomes 0, and take is clamped to 1..100, so take=500 gives 100 rows and take=0 gives 1.
        var rows = await q.OrderByDescending(t => t.UpdatedAt ?? t.CreatedAt)
            .ThenByDescending(t => t.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(t => new {
                t.Id, t.Subject, t.Category, t.Priority, t.Status,
                t.Version, t.CreatedAt, t.UpdatedAt })
            .ToListAsync();
        return Ok(new { count, rows });
    }

    // ----------------------------------------------------------------
    // GET /cloud-api/tenant/support/{id} — ticket plus its messages.
    // ----------------------------------------------------------------
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, int skip = 0, int take = 100)
    {
        // Tickets from another gym, and other users' tickets for non-managers, give 404 here, the
        // same as tickets that do not exist.
        var ticket = await Tickets.SingleOrDefaultAsync(t => t.Id == id);
        if (ticket == null) return NotFound();
        // Messages are read only after the ticket has passed the visibility check above.
        var msgs = Db.TenantSupportMessages
            .Where(m => m.GymId == GymId && m.TicketId == id);
        var count = await msgs.CountAsync();
        var rows = await msgs.OrderByDescending(m => m.CreatedAt)
            .ThenByDescending(m => m.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(m => new { m.Id, m.Body, m.FromPlatform, m.CreatedAt })
            .ToListAsync();
        return Ok(new { ticket, count, rows });
    }

    // ----------------------------------------------------------------
    // POST /cloud-api/tenant/support — open a ticket with a first
    // message. A repeated request id is replayed or refused.
    // ----------------------------------------------------------------
    [HttpPost]
    public async Task<IActionResult> Create(SupportTicketDto dto)
    {
        // Category and Priority must match the listed values exactly, including case. RequestId
        // cannot be empty because it becomes the ticket's primary key.
        if (dto.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(dto.Subject)
            || string.IsNullOrWhiteSpace(dto.Body)
            || dto.Category is not ("Operations" or
                "Finance" or "Access" or
                "Training" or "Other")
            || dto.Priority is not ("Normal" or "High"))
            return BadRequest(new { error = "راجع عنوان الطلب والتفاصيل والتصنيف" });
        var actor = CurrentUser.GetUserId()!.Value;
        var branch = Db.OperatorBranch;
        // The hash covers gym, actor, branch, trimmed text, category and priority. A repeat with
        // changed content or from a different user therefore gets a conflict, while "Hi " and "Hi"
        // hash the same.
        var hash = SupportWorkflow.Hash(new {
            GymId, actor, branch, Subject = dto.Subject.Trim(), Body = dto.Body.Trim(),
            dto.Category, dto.Priority });
        // Lock on the request id → reuse/conflict → create.
        await using var tx = await Db.Database.BeginTransactionAsync();
        // The lock is held until the transaction ends. A second request with the same id waits
        // here, then finds the first request's row.
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"support:" + dto.RequestId}))");
        // Query filters are ignored so that ids already used by deleted tickets or other gyms'
        // tickets are still found and refused instead of colliding.
        var existing = await Db.TenantSupportTickets.IgnoreQueryFilters()
            .SingleOrDefaultAsync(t => t.Id == dto.RequestId);
        if (existing != null)
            return existing.GymId == GymId && existing.CreationHash == hash
                ? Ok(new { existing.Id, replayed = true })
                : Conflict(new { error = "معرّف الطلب مستخدم" });
        var ticket = new Models.Entities.TenantSupportTicket
        {
            Id = dto.RequestId, GymId = GymId, BranchId = branch,
            CreatedBy = actor, Subject = dto.Subject.Trim(),
            Category = dto.Category, Priority = dto.Priority,
            CreationHash = hash };
        Db.TenantSupportTickets.Add(ticket);
        Db.TenantSupportMessages.Add(new Models.Entities.TenantSupportMessage
        {
            GymId = GymId, TicketId = ticket.Id, ActorId = actor,
            Body = dto.Body.Trim(), FromPlatform = User.IsInRole("SuperAdmin"),
            RequestHash = hash });
        // If the audit call throws, the transaction is disposed without commit and the ticket is
        // rolled back.
        await Db.SaveChangesAsync();
        await audit.Log("support.create", "support-ticket",
            ticket.Id, null,
            new { ticket.Category, ticket.Priority },
            GymId, null);
        await tx.CommitAsync();
        return Ok(new { ticket.Id, replayed = false });
    }

    // ----------------------------------------------------------------
    // POST /cloud-api/tenant/support/{id}/messages — reply on a ticket.
    // ----------------------------------------------------------------
    [HttpPost("{id:guid}/messages")]
    public async Task<IActionResult> Reply(Guid id, SupportReplyDto dto)
    {
        // The actor, the SuperAdmin flag and the manager flag are resolved here, and the access
        // rules are applied inside the workflow.
        var r = await workflow.Reply(GymId, id, CurrentUser.GetUserId()!.Value,
            User.IsInRole("SuperAdmin"), Manager, dto);
        return StatusCode(r.Status, new { r.MessageId, r.Version, r.Error });
    }
}
