/*
 * Builds the member portal's profile response for the current Member and Gym ids. It loads the
 * member, gym name, timezone, up to 20 recent memberships and per-currency debt, plus the gym's
 * latest cloud subscription. These feed the entry and portal-access flags.
 */
using System.Security.Claims;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// بوابة تطبيق الأعضاء: دخول/بروفايل بحساب العضو نفسه. لا تعديل داخل الحضور/الاشتراك.
/// </summary>
public sealed partial class TenantMemberPortalController : ControllerBase
{
    [HttpGet("profile")]
    public async Task<IActionResult> GetProfile()
    {
        // SingleAsync throws instead of returning null when the member is deleted or belongs to
        // another gym.
        var member = await _db.TenantMembers.SingleAsync(m => m.Id == Member && m.GymId == Gym && !m.IsDeleted);
        var gymName = await _db.Gyms.Where(g => g.Id == Gym).Select(g => g.Name).SingleAsync();
        // May be null when the gym has no settings row; the response then falls back to a fixed
        // timezone.
        var timezone = await _db.TenantSettings.Where(s => s.GymId == Gym && !s.IsDeleted)
            .Select(s => new { s.Timezone })
            .FirstOrDefaultAsync();
        // The join requires the plan to be in the same gym. Only the 20 latest-ending memberships
        // are kept, and hasMembership checks only those.
        var memberships = await _db.TenantMemberships
            .AsNoTracking()
            .Join(_db.TenantPlans, m => m.PlanId, p => p.Id, (m, p) => new { m, p })
            .Where(x => x.m.GymId == Gym && x.m.MemberId == Member && !x.m.IsDeleted && x.p.GymId == Gym)
            .OrderByDescending(x => x.m.EndDate)
            .Select(x => new
            {
                x.m.Id,
                PlanName = x.p.Name,
                x.m.Status,
                x.m.StartDate,
                x.m.EndDate,
                x.m.TotalAmount,
                x.m.AmountPaid,
                x.m.Currency,
                x.m.ClassCreditLimit
            })
            .Take(20)
            .ToListAsync();
        // Each non-cancelled membership adds only its unpaid remainder, clamped at zero: total 100
        // with 120 paid adds 0, not -20.
        var debtByCurrency = await _db.TenantMemberships
            .Where(m => m.GymId == Gym && m.MemberId == Member && !m.IsDeleted && m.Status != "Cancelled")
            .GroupBy(m => m.Currency)
            .Select(g => new { Currency = g.Key, Amount = g.Sum(m => Math.Max(0, m.TotalAmount - m.AmountPaid)) })
            .ToListAsync();

        var now = DateTime.UtcNow;
        var subscription = await _db.Subscriptions
            .Where(s => s.GymId == Gym && !s.IsDeleted)
            .OrderByDescending(s => s.EndsAt)
            .ThenByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();
        // A null subscription yields false; otherwise now must fall in the half-open range
        // StartsAt to EndsAt.
        var isCloudActive = subscription?.Status == SubscriptionStatus.Active && subscription.StartsAt <= now && subscription.EndsAt > now;
        // Compares UTC dates only, so a membership whose EndDate is today still counts.
        var hasMembership = memberships.Any(x => x.Status == "Active" && x.StartDate.Date <= now.Date && x.EndDate.Date >= now.Date);
        // canEnter ignores the cloud subscription, which only memberPortalAllowed adds; denyReason
        // checks member status first.
        return Ok(new
        {
            member.FullName,
            gymName,
            memberStatus = member.Status,
            timezone = timezone?.Timezone ?? "Asia/Baghdad",
            memberships,
            debtByCurrency,
            canEnter = member.Status == "Active" && hasMembership,
            memberPortalAllowed = isCloudActive && member.Status == "Active" && hasMembership,
            denyReason = member.Status != "Active" ? "الحساب غير نشط" : !hasMembership ? "لا يوجد اشتراك سارٍ الآن" : "الاشتراك سارٍ؛ تحقق الدخول الفعلي يعتمد على ربط cAccess والأجهزة"
        });
    }
}
