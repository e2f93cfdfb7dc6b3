using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using CloudServer.Data;
using CloudServer.Models.DTOs;
using CloudServer.Models.Enums;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Stripe;
using Stripe.Checkout;

namespace CloudServer.Controllers;

/// <summary>
/// Self-service portal for tenant gym members.
/// Requires TenantMember JWT authentication.
/// </summary>
public sealed partial class TenantMemberPortalController : ControllerBase
{
    /// <summary>
    /// Creates a Stripe Checkout Session for membership renewal with dynamic pricing.
    /// Returns the Stripe checkout URL to redirect the member to.
    /// Price comes from MembershipPlans (frontend might not send it).
    /// Supports both MemberPortal and POS&amp;QrWeb sources.
    /// </summary>
    [HttpPost("renew-checkout")]
    public async Task<IActionResult> CreateRenewalCheckout([FromBody] MemberRenewCheckoutDto dto, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(dto.PlanName))
            return BadRequest(new { message = "PlanName is required" });

        // ── Lookup payment config & member & tenant from token ──
        (string? stripeKey, Guid tenantId, Guid memberId) ctx;
        // A token without a usable tenant-member context gets 401 before any lookup.
        if (!TryGetTenantMemberContext(out ctx))
            return Unauthorized();

        var (stripeKey, tenantId, memberId) = ctx;
        // Without a Stripe key for the gym, 503 is returned before any database query.
        if (string.IsNullOrWhiteSpace(stripeKey))
            return StatusCode(503, new { message = "Payment not configured for this gym. Please contact the front desk to renew." });

        var db = _db;

        // Check no pending payment already exists (MemberPortal or POS&QR)
        var hasPending = await db.TenantMemberships
            .AnyAsync(r => r.MemberId == memberId && r.GymId == tenantId && !r.IsDeleted
                        && (r.Notes == "POS&QrWeb" || r.Notes == "MemberPortal")
                        && r.Status == MemberRenewalService.PendingPayment, ct);

        // Only one pending renewal from the portal or POS&QrWeb sources may exist per member and
        // gym. A second attempt gets 409.
        if (hasPending)
            return Conflict(new { message = "You already have a pending renewal request. Please complete payment or wait for approval." });

        // Look up membership plan for this gym
        var plan = await db.TenantPlans
            .FirstOrDefaultAsync(p => p.Name == dto.PlanName && p.GymId == tenantId && p.IsActive && !p.IsDeleted, ct);

        if (plan is null)
        {
            _logger.LogWarning("Membership plan '{PlanName}' not found for tenant {TenantId}", dto.PlanName, tenantId);
            return NotFound(new { message = $"Membership plan '{dto.PlanName}' not found for this gym" });
        }

        // ── Build Stripe Checkout Session ──
        StripeConfiguration.ApiKey = stripeKey;

        // A cancel URL is built only for the QR observe flow. Otherwise null is passed.
        string? cancelUrl = dto.QrObserveCancelled
            ? $"{_gymService.FrontendUrl}/self-service/review?source=qr_observe"
            : null;  // If not QR, let RenewWithPayment decide based on Origin header

        // Compute renewal start date: if subscription is still active, start after it expires
        DateTime? renewalStartDate = null;
        var member = await db.TenantMembers
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == memberId, ct);

        if (member is not null)
        {
            // The active subscription with the latest EndDate wins. If there is no member row or
            // no active subscription, the start date stays null.
            var activeSub = await db.TenantMemberships
                .AsNoTracking()
                .Where(s => s.GymId == member.GymId
                         && !s.IsDeleted
                         && s.Status == "Active"
                         && s.MemberId == member.Id
                         && s.EndDate >= DateTime.UtcNow.Date)
                .OrderByDescending(s => s.EndDate)
                .FirstOrDefaultAsync(ct);

            if (activeSub != null)
            {
                // A subscription ending on day N makes the renewal start on day N+1, so paid days
                // never overlap.
                renewalStartDate = activeSub.EndDate.AddDays(1);
                _logger.LogInformation(
                    "Member {MemberId} has active subscription ending {EndDate}; renewal starts {StartDate}",
                    memberId, activeSub.EndDate, renewalStartDate.Value);
            }
        }

        (string? checkoutUrl, Guid? transactionId) result;
        try
        {
            // The price always comes from the gym's plan row, never from the request body.
            result = await _gymService.RenewWithPayment(
                stripeKey, memberId, dto.PlanName, plan.Price, ct,
                cancelUrl, "MemberPortal", renewalStartDate);
        }
        catch (Exception ex)
        {
            // Any failure while creating the session is reported as 502.
            _logger.LogError(ex, "Failed to create renewal checkout for member {MemberId}", memberId);
            return StatusCode(502, new { message = "Failed to create payment session. Please try again." });
        }

        return Ok(new
        {
            checkoutUrl = result.checkoutUrl,
            transactionId = result.transactionId?.ToString()
        });
    }

    /// <summary>
    /// GET /cloud-api/member-portal/me
    /// Returns the current member's basic profile & membership status.
    /// </summary>
    [HttpGet("me")]
    public async Task<ActionResult<object>> GetMe(CancellationToken ct)
    {
        if (!TryGetTenantMemberContext(out var ctx))
            return Unauthorized();

        var (_, tenantId, memberId) = ctx;
        var db = _db;

        var member = await db.TenantMembers
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == memberId, ct);

        if (member is null)
            return NotFound(new { message = "Member not found" });

        // Look up member's active subscription via gym_id + member_name + end_date
        var subscription = await db.TenantMemberships
            .AsNoTracking()
            .Where(s => s.GymId == member.GymId 
                     && !s.IsDeleted 
                     && s.Status == "Active"
                     && s.MemberId == member.Id
                     && s.EndDate >= DateTime.UtcNow.Date)
            .OrderByDescending(s => s.EndDate)
            .Join(db.TenantPlans, s => s.PlanId, p => p.Id, (s, p) => new { s.Id, s.StartDate, s.EndDate, s.Status, PlanName = p.Name, Amount = s.TotalAmount })
            .FirstOrDefaultAsync(ct);

        // Check if there's a pending membership request
        var hasPendingRequest = await db.TenantMemberships
            .AnyAsync(r => r.MemberId == memberId && r.GymId == tenantId && !r.IsDeleted &&
                           r.Status == MemberRenewalService.PendingPayment, ct);

        // Display name is "Tenant_" + first chars of the tenant ID
        var displayName = $"Tenant_{tenantId.ToString().Replace("-", "")[..10]}";

        // With no active subscription, sub is "", currentStatus is "LapsedOrPending" and
        // daysRemaining is 0.
        return Ok(new
        {
            id = member.Id,
            name = member.FullName,
            email = member.Email,
            phone = member.PhoneNumber,
            validFrom = subscription?.StartDate,
            validTill = subscription?.EndDate,
            sub = subscription?.Id.ToString() ?? "",
            currentStatus = subscription?.Status.ToString() ?? "LapsedOrPending",
            hasPendingRequest,
            planName = subscription?.PlanName,
            amount = subscription?.Amount,
            daysRemaining = subscription is not null
                ? (subscription.EndDate - DateTime.UtcNow).Days
                : 0,
            displayName
        });
    }
}
