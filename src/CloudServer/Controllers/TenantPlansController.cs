/*
 * Serves a tenant's membership plan catalog over REST: listing, creating, editing and switching
 * plans on or off. Every action resolves the tenant id from ITenantContext and matches it against
 * TenantId, so one tenant's plans never appear in or change through another tenant's requests.
 * Reads need only authentication, while writes need the Owner or SuperAdmin role. Each write loads
 * or adds an entity on the injected AuthDbContext and saves it within the same request.
 */
using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Models;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// A tenant's catalog of membership plans (week pass, month, etc.) — what
/// the gym offers and at what price. Distinct from <see cref="Plan.Tier"/>
/// which is the SaaS subscription tier the tenant pays for.
///
/// Owner+ can mutate; anyone authenticated in this tenant can read (so
/// staff can see what plans exist when recording a membership).
/// </summary>
[ApiController]
[Route("api/tenant/membership-plans")]
[Authorize]
public class TenantPlansController : ControllerBase
{
    private readonly AuthDbContext _db;
    private readonly ITenantContext _tenantCtx;

    public TenantPlansController(AuthDbContext db, ITenantContext tenantCtx)
    {
        _db = db;
        _tenantCtx = tenantCtx;
    }

    [HttpGet]
    public async Task<IActionResult> List()
    {
        var tenantId = _tenantCtx.GetTenantId();
        // Guid.Empty means no tenant was resolved, so the caller gets a 400 instead of an empty
        // list.
        if (tenantId == Guid.Empty) return Problem(statusCode: 400, title: "Tenant context required.");
        // Inactive plans are included with their isActive flag, and the list is sorted by
        // duration, so a 7-day pass comes before a 30-day plan.
        var plans = await _db.TenantPlans
            .Where(p => p.TenantId == tenantId)
            .OrderBy(p => p.DurationDays)
            .Select(p => new
            {
                id = p.Id,
                name = p.Name,
                durationDays = p.DurationDays,
                price = p.Price,
                currency = p.Currency,
                classCredits = p.ClassCredits,
                notes = p.Notes,
                isActive = p.IsActive,
            })
            .ToListAsync();
        return Ok(plans);
    }

    [HttpPost]
    [Authorize(Roles = "Owner,SuperAdmin")]
    public async Task<IActionResult> Create([FromBody] TenantPlanUpsertDto req)
    {
        var tenantId = _tenantCtx.GetTenantId();
        if (tenantId == Guid.Empty) return Problem(statusCode: 400, title: "Tenant context required.");

        // New plans always start active. A blank or whitespace currency becomes "AUD", and any
        // other value is trimmed and uppercased, so " aud " is stored as "AUD".
        var plan = new TenantPlan
        {
            TenantId = tenantId,
            Name = req.Name.Trim(),
            DurationDays = req.DurationDays,
            Price = req.Price,
            Currency = string.IsNullOrWhiteSpace(req.Currency) ? "AUD" : req.Currency.Trim().ToUpperInvariant(),
            ClassCredits = req.ClassCredits,
            Notes = req.Notes,
            IsActive = true,
        };
        _db.TenantPlans.Add(plan);
        await _db.SaveChangesAsync();
        // Only the new plan's id is returned, read from the entity after the save.
        return StatusCode(StatusCodes.Status201Created, new { id = plan.Id });
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "Owner,SuperAdmin")]
    public async Task<IActionResult> Update(Guid id, [FromBody] TenantPlanUpsertDto req)
    {
        var tenantId = _tenantCtx.GetTenantId();
        // Filtering on both id and tenant means a plan owned by another tenant returns the same
        // 404 as a missing one.
        var plan = await _db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
        if (plan == null) return NotFound(new { message = "Plan not found." });

        plan.Name = req.Name.Trim();
        plan.DurationDays = req.DurationDays;
        plan.Price = req.Price;
        // Unlike Create, a blank currency keeps the stored value instead of resetting it to AUD.
        // The other fields are replaced outright, so a null Notes or ClassCredits clears the old
        // value.
        plan.Currency = string.IsNullOrWhiteSpace(req.Currency) ? plan.Currency : req.Currency.Trim().ToUpperInvariant();
        plan.ClassCredits = req.ClassCredits;
        plan.Notes = req.Notes;
        await _db.SaveChangesAsync();
        // IsActive is left unchanged here and is set only through SetActive.
        return NoContent();
    }

    [HttpPost("{id:guid}/active")]
    [Authorize(Roles = "Owner,SuperAdmin")]
    public async Task<IActionResult> SetActive(Guid id, [FromBody] SetActiveDto req)
    {
        var tenantId = _tenantCtx.GetTenantId();
        var plan = await _db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
        if (plan == null) return NotFound(new { message = "Plan not found." });
        plan.IsActive = req.IsActive;
        await _db.SaveChangesAsync();
        return NoContent();
    }
}

/// <summary>
/// Create and Update share this body. ApiController model validation rejects a missing Name or an
/// over-length field with a 400 before the action runs. DurationDays and Price have no range
/// checks.
/// </summary>
public record TenantPlanUpsertDto(
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.MaxLength(256)] string Name,
    int DurationDays,
    decimal Price,
    [System.ComponentModel.DataAnnotations.MaxLength(8)] string Currency,
    int? ClassCredits,
    [System.ComponentModel.DataAnnotations.MaxLength(4000)] string? Notes);

public record SetActiveDto(bool IsActive);
