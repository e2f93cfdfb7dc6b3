/*
 * Returns a member's own payment history and single receipts, scoped by the controller's Gym and
 * Member values. Both lookups ignore global query filters, so soft-deleted payments still appear,
 * flagged as voided.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CloudServer.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

public sealed partial class TenantMemberPortalController : ControllerBase
{
    [HttpGet("payments")]
    public async Task<IActionResult> Payments(
        [FromQuery] int skip = 0)
    {
        // Shared by the count and the page so both see the same rows.
        var baseQuery = _db.TenantPayments.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.GymId == Gym && p.MemberId == Member);

        // Counts all matching payments, not just this page, so callers can keep paging with skip.
        var total = await baseQuery.CountAsync();
        // Sorts newest first, clamps a negative skip to 0 and returns at most 50 rows. For
        // example, skip=100 with total=120 returns the last 20.
        var items = await baseQuery
            .OrderByDescending(p => p.PaidAt)
            .Skip(Math.Max(0, skip))
            .Take(50)
            .Select(p => new
            {
                p.Id,
                p.ReceiptNumber,
                p.PaidAt,
                p.Amount,
                p.Currency,
                p.Method,
                IsVoided = p.IsDeleted
            })
            .ToListAsync();

        return Ok(new { total, payments = items });
    }

    [HttpGet("payments/{id:guid}")]
    public async Task<IActionResult> PaymentReceipt(Guid id)
    {
        // Another member's payment id gives NotFound, the same as an unknown id.
        var payment = await _db.TenantPayments
            .IgnoreQueryFilters()
            .AsNoTracking()
            .SingleOrDefaultAsync(p => p.Id == id && p.GymId == Gym && p.MemberId == Member);

        if (payment == null)
            return NotFound();

        // SingleAsync throws if the member row is missing or deleted.
        var memberName = await _db.TenantMembers
            .Where(m => m.Id == Member && m.GymId == Gym && !m.IsDeleted)
            .Select(m => m.FullName)
            .SingleAsync();

        var gymName = await _db.Gyms
            .Where(g => g.Id == Gym)
            .Select(g => g.Name)
            .SingleAsync();

        return Ok(new
        {
            payment.ReceiptNumber,
            payment.PaidAt,
            payment.Amount,
            payment.Currency,
            payment.Method,
            payment.Reference,
            memberName,
            gymName,
            IsVoided = payment.IsDeleted,
            VoidedAt = payment.DeletedAt
        });
    }
}
