using System.Security.Claims;
using System.Text.Json;
using CloudServer.Data;
using Role = CloudServer.Models.Entities.CloudRoles;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using CloudServer.Models.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Super-admin credits / wallet surveillance.
///
/// Operators need a single place to see what every member is doing with
/// credits: who's spending, by how much, on what, and at which facility.
/// This controller does not move money.
///
/// Everything here is read-only and stays cheap by selecting the columns
/// we need rather than dragging entire navigation graphs.
/// </summary>
[ApiController]
[Route("cloud-api/super-admin/credits")]
[Authorize(Roles = nameof(Role.SuperAdmin))]
[CloudServer.Filters.SwaggerGroup("super-admin")]
public class SuperAdminCreditsController : ControllerBase
{
    private const int DefaultHostPayoutPercent = 80;

    private readonly CloudDb _db;

    public SuperAdminCreditsController(CloudDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Platform revenue on facility bookings.
    ///
    /// Reads `WalletTransaction` rows of `Type = AccessBooking` and computes
    /// two complementary numbers:
    ///
    ///   - GROSS_CREDITS: full member-paid amount (what the member saw).
    ///     Useful for "total volume", "how many bookings did we run".
    ///   - PLATFORM_CUT_CREDITS: gross minus the host payout
    ///     (gross × host_payout_percent / 100).
    ///
    /// Returns a daily series plus the recent N transactions for a quick
    /// "who's paying for what" drilldown. Optional `?gymId=` filter scopes
    /// to a single facility.
    /// </summary>
    [HttpGet("revenue")]
    public async Task<IActionResult> GetRevenue(
        [FromQuery] Guid? gymId,
        [FromQuery] int days = 30,
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        // Out-of-range query values are clamped rather than rejected, so days=0 becomes 1 and
        // take=500 becomes 200.
        days = Math.Clamp(days, 1, 365);
        take = Math.Clamp(take, 1, 200);
        skip = Math.Max(0, skip);

        // The window runs back from the current UTC moment, so the oldest day in the series is
        // usually partial.
        var since = DateTime.UtcNow.AddDays(-days);

        // Resolve the host payout percent. Without a gym filter, or when the
        // gym has no pricing rule, the default payout percent applies.
        int hostPayoutPercentNow = DefaultHostPayoutPercent;
        if (gymId is not null)
        {
            // Projecting to int? makes a gym with no pricing row yield null, which falls back to
            // the default. Without the cast, a missing row would read as 0% payout.
            hostPayoutPercentNow = await _db.GymAccessPricings
                .AsNoTracking()
                .Where(p => p.GymId == gymId.Value)
                .Select(p => (int?)p.HostPayoutPercent)
                .FirstOrDefaultAsync(ct)
                ?? DefaultHostPayoutPercent;
        }
        // The current percent is applied to the whole window, even to bookings made under an
        // earlier rule.
        int platformCutPercentNow = 100 - hostPayoutPercentNow;

        // Daily aggregation, server-side. Two pivots:
        //   - GROSS = sum(Credits) on outgoing AccessBooking rows (member paid)
        //   - REFUND = sum(Credits) on incoming AccessRefund rows
        // Refunds are reported separately alongside gross.
        var grossBase = _db.WalletTransactions.AsNoTracking()
            .Where(t => t.Type == WalletTxnType.NetworkAccess
                     && t.Direction == WalletTxnDirection.Debit
                     && t.CreatedAt >= since);
        if (gymId is not null)
            grossBase = grossBase.Where(t => t.GymId == gymId.Value);

        var dailyGross = await grossBase
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Credits = g.Sum(t => t.Credits), Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);

        var refundBase = _db.WalletTransactions.AsNoTracking()
            .Where(t => t.Direction == WalletTxnDirection.Credit
                     && t.Type == WalletTxnType.AccessRefund
                     && t.CreatedAt >= since);
        if (gymId is not null)
        {
            // Refunds are scoped by which members hold a wallet at this gym, not by a gym id on
            // the refund row. This stays a subquery executed in the database.
            var gymMemberIds = _db.Wallets
                .Where(w => w.GymId == gymId.Value)
                .Select(w => w.MemberId);
            refundBase = refundBase.Where(t => gymMemberIds.Contains(t.MemberId));
        }
        var dailyRefund = await refundBase
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Credits = g.Sum(t => t.Credits), Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);

        // Totals are summed from the already-aggregated daily rows, so no second database round
        // trip is needed.
        var grossCredits = dailyGross.Sum(d => d.Credits);
        var refundCredits = dailyRefund.Sum(r => r.Credits);
        var bookingCount = dailyGross.Sum(d => d.Count);

        // Payout is rounded and the platform cut takes the remainder, so the two always add up to
        // gross. For example, 1003 × 80 / 100 = 802.4 rounds to 802, leaving 201 for the platform.
        var ownerPayoutCredits = (long)Math.Round(grossCredits * hostPayoutPercentNow / 100.0);
        var platformCutCredits = grossCredits - ownerPayoutCredits;

        // Recent bookings within the window, paginated. We force a stable
        // order by createdAt (desc) so operator audits get a deterministic
        // page boundary.
        var recentBase = _db.WalletTransactions.AsNoTracking()
            .Where(t => t.Type == WalletTxnType.NetworkAccess
                     && t.Direction == WalletTxnDirection.Debit
                     && t.CreatedAt >= since);
        if (gymId is not null)
            recentBase = recentBase.Where(t => t.GymId == gymId.Value);

        // The count is taken before paging, so total covers every matching row in the window.
        var totalRecent = await recentBase.CountAsync(ct);
        // The join is inner, so a page can hold fewer than take items when a member row has no
        // match.
        var recent = await recentBase
            .OrderByDescending(t => t.CreatedAt)
            .Skip(skip)
            .Take(take)
            .Join(_db.CloudMembers.AsNoTracking(),
                  t => t.MemberId, m => m.Id,
                  (t, m) => new
                  {
                      t.Id, t.MemberId, MemberName = m.FullName,
                      t.Credits, t.BalanceAfter, t.NoteEn,
                      t.GymId, t.CreatedAt,
                  })
            .ToListAsync(ct);

        var gymNames = new Dictionary<Guid, string>();
        // With a gym filter, names are not looked up and gymName comes back null.
        if (gymId is null)
        {
            // Only the ids on this page are looked up, in a single query.
            var gymIds = recent
                .Where(t => t.GymId is not null)
                .Select(t => t.GymId!.Value)
                .Distinct()
                .ToList();
            gymNames = await _db.Gyms.AsNoTracking()
                .Where(g => gymIds.Contains(g.Id))
                .ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        }

        return Ok(ApiResponse<object>.Success(new
        {
            gymId,
            days,
            ownerPayoutPercent = hostPayoutPercentNow,
            platformCutPercent = platformCutPercentNow,
            grossCredits,
            refundCredits,
            bookingCount,
            ownerPayoutCredits,
            platformCutCredits,
            daily = dailyGross.Select(d => new
            {
                date = d.Date.ToString("yyyy-MM-dd"),
                credits = d.Credits,
                count = d.Count,
            }),
            refundDaily = dailyRefund.Select(r => new
            {
                date = r.Date.ToString("yyyy-MM-dd"),
                credits = r.Credits,
                count = r.Count,
            }),
            recent = new
            {
                total = totalRecent,
                items = recent.Select(t => new
                {
                    t.Id,
                    t.MemberId,
                    memberName = t.MemberName,
                    t.Credits,
                    t.BalanceAfter,
                    t.NoteEn,
                    t.GymId,
                    gymName = t.GymId is { } g && gymNames.TryGetValue(g, out var n) ? n : null,
                    t.CreatedAt,
                }),
            },
        }));
    }
}
