/*
 * Serves read-only analytics and one settings write for the gym tied to the signed-in user, with
 * every query filtered by that gym id. Each action first resolves the gym id from `CurrentUser`
 * and answers 401 before touching the database when it is missing. The heatmap buckets check-in
 * times into an hour-by-weekday grid. The credits summary and the payouts projection both sum this
 * month's `NetworkAccess` and `DayPass` debits and split them by the gym's host payout percent.
 * The remaining actions upsert the auto peak pricing config and page through pricing audit rows.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Class-level roles apply to every action, and ASP.NET Core requires every `Authorize` attribute
/// to pass. An action that adds its own role list therefore narrows access to the roles found in
/// both lists.
/// </summary>
[ApiController]
[Route("cloud-api/gym-admin/analytics")]
[Authorize(Roles = "GymOwner,BranchManager,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("gym-owner")]
public class GymOwnerAnalyticsController : ControllerBase
{
    private readonly CloudDb _db;
    /// <summary>
    /// The injected `CloudDb` context serves the whole request. Every action except the upsert
    /// reads with `AsNoTracking` because nothing is written back.
    /// </summary>
    public GymOwnerAnalyticsController(CloudDb db) { _db = db; }

    [HttpGet("heatmap")]
    public async Task<IActionResult> GetHeatmap(
        [FromQuery] int weeks = 8, CancellationToken ct = default)
    {
        // Out-of-range input is pulled into 1..52 instead of being rejected, so `weeks=0` becomes
        // 1 and `weeks=100` becomes 52.
        weeks = Math.Clamp(weeks, 1, 52);
        var gymId = CurrentUser.GetGymId();
        // Without a gym id no tenant filter can be built, so the request stops here.
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // The window is counted back from now in whole weeks: the default of 8 weeks reaches 56
        // days back, to the same time of day.
        var since = DateTime.UtcNow.AddDays(-weeks * 7);

        // Build 24x7 matrix in C# from the attendance log check-ins.
        var logs = await _db.CloudAttendanceLogs.AsNoTracking()
            .Where(l => l.GymId == gymId.Value && l.At >= since && (l.Direction == null || l.Direction == "in"))
            .Select(l => l.At)
            .ToListAsync(ct);

        // The grid is jagged with 24 rows of 7 counters, indexed `[hour][dayOfWeek]`.
        var matrix = new int[24][];
        for (int h = 0; h < 24; h++) matrix[h] = new int[7]; // 0=Sunday ... 6=Saturday

        // Local-time bucketing — heatmaps are local-clock-aware.
        // ToLocalTime uses the server's host timezone.
        // dayOfWeek 0..6 with Sunday=0.
        foreach (var at in logs)
        {
            // `ToLocalTime` shifts values whose Kind is `Utc` or `Unspecified` as if they were
            // UTC. A value already marked `Local` comes back unchanged.
            var local = at.ToLocalTime();
            // A check-in at local 18:30 on a Tuesday increments `matrix[18][2]`, because
            // `DayOfWeek` casts to 0 for Sunday through 6 for Saturday.
            matrix[local.Hour][(int)local.DayOfWeek]++;
        }
        // `HomeAccess` debits in the same window are fetched on every call, even though they are
        // counted only when no attendance rows exist.
        var hits = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId.Value
                     && t.Type == CloudServer.Models.Entities.WalletTxnType.HomeAccess
                     && t.Direction == CloudServer.Models.Entities.WalletTxnDirection.Debit
                     && t.CreatedAt >= since)
            .Select(t => t.CreatedAt)
            .ToListAsync(ct);
        // Wallet debits are only used as a fallback when the attendance
        // log has no rows for the window, so nothing is counted twice.
        if (logs.Count == 0 && hits.Count > 0)
        {
            foreach (var at in hits)
            {
                // Bucketing here matches the attendance loop, so a grid built from the fallback
                // has the same shape and meaning.
                var local = at.ToLocalTime();
                matrix[local.Hour][(int)local.DayOfWeek]++;
            }
        }

        // The seven names follow the same Sunday-first order as the grid's day index, so
        // `dayNames[d]` labels column `d`.
        var dayNames = new[] { "الأحد", "الاثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
        // Each of the 24 entries pairs an hour with its 7-element count row.
        var cells = Enumerable.Range(0, 24).Select(h => new { hour = h, counts = matrix[h] }).ToList();
        return Ok(ApiResponse<object>.Success(new
        {
            gymId = gymId.Value, weeks,
            dayNames,
            // Grid laid out [hour][day] for direct rendering as a CSS grid.
            cells,
        }));
    }

    /// <summary>
    /// Credits-summary KPI for the gym admin portal: credits and entries
    /// served this month, unique members, the projected payout and
    /// commission, a 30-day daily breakdown, and the gym's auto peak
    /// pricing state.
    /// </summary>
    [HttpGet("credits-summary")]
    public async Task<IActionResult> GetCreditsSummary(CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // The month boundary is midnight UTC on the first day of the current UTC month. Monthly
        // totals therefore follow UTC, not the gym's local calendar.
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // A rolling 30 days back from now feeds the daily breakdown. It is independent of the
        // month start, so it can reach into the previous month.
        var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);

        // Grouping by a constant key gets the sum, count and distinct member count in one query.
        // With no matching debits there is no group, so `totals` is null and the response falls
        // back to zeros.
        var totals = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId.Value
                     && (t.Type == CloudServer.Models.Entities.WalletTxnType.NetworkAccess || t.Type == CloudServer.Models.Entities.WalletTxnType.DayPass)
                     && t.Direction == CloudServer.Models.Entities.WalletTxnDirection.Debit
                     && t.CreatedAt >= monthStart)
            .GroupBy(_ => 1)
            .Select(g => new { Credits = g.Sum(t => t.Credits), Entries = g.Count(), UniqueMembers = g.Select(t => t.MemberId).Distinct().Count() })
            .FirstOrDefaultAsync(ct);

        // Only the first pricing row for the gym is read, with no ordering.
        var earningsPctRow = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => p.GymId == gymId.Value)
            .Select(p => new { p.HostPayoutPercent })
            .FirstOrDefaultAsync(ct);
        // When the gym has no pricing row, 80 is used as the percent.
        var pct = earningsPctRow?.HostPayoutPercent ?? 80;

        // Estimated payout so the gym sees "this is what you're owed".
        var grossMonth = totals?.Credits ?? 0L;
        // The gross amount is scaled in floating point and rounded to the nearest whole credit,
        // with ties going to the even number. For example, 1234 credits at 80 gives 987.2, which
        // rounds to 987.
        var projectedPayout = (long)Math.Round(grossMonth * pct / 100.0);
        // Commission is the remainder rather than a second rounding, so payout plus commission
        // always equals the gross. In the example, 1234 minus 987 leaves 247.
        var projectedCommission = grossMonth - projectedPayout;

        // 30-day daily breakdown for a tiny chart.
        var daily = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId.Value
                     && (t.Type == CloudServer.Models.Entities.WalletTxnType.NetworkAccess || t.Type == CloudServer.Models.Entities.WalletTxnType.DayPass)
                     && t.Direction == CloudServer.Models.Entities.WalletTxnDirection.Debit
                     && t.CreatedAt >= thirtyDaysAgo)
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Credits = g.Sum(t => t.Credits), Entries = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);

        // Pricing config snapshot — gyms display own opt-in state in the
        // "Auto peak pricing" panel.
        var pricingConfig = await _db.AutoPeakPricingConfigs.AsNoTracking()
            .Where(c => c.GymId == gymId.Value)
            .Select(c => new { c.IsEnabled, c.OccupancyThreshold, c.PriceMultiplier })
            .FirstOrDefaultAsync(ct);

        // Latest active peak-pricing override (if any) for the gym
        // admin Auto peak pricing UI. Null when no override is active.
        var lastOverride = await _db.PeakPricingOverrides.AsNoTracking()
            .Where(o => o.GymId == gymId.Value && o.IsActive)
            .OrderByDescending(o => o.ActivatedAt)
            .Select(o => new { o.Multiplier, o.ActivatedAt, o.OccupancyAtActivation })
            .FirstOrDefaultAsync(ct);

        // `hostPayoutCredits` repeats `projectedPayout`. `daily` lists only dates that had debits,
        // grouped by the calendar date of `CreatedAt`. Both pricing blocks are null when their
        // rows are missing.
        return Ok(ApiResponse<object>.Success(new
        {
            summary = new
            {
                totalCredits = grossMonth,
                uniqueMembers = totals?.UniqueMembers ?? 0,
                entryCount = totals?.Entries ?? 0,
                platformPctForGym = pct,
                projectedPayoutCredits = projectedPayout,
                projectedCommissionCredits = projectedCommission,
                hostPayoutCredits = projectedPayout,
            },
            daily = daily.Select(d => new { date = d.Date.ToString("yyyy-MM-dd"), credits = d.Credits, entries = d.Entries }),
            autoPeakPricing = pricingConfig is null ? null : new
            {
                enabled = pricingConfig.IsEnabled,
                occupancyThreshold = pricingConfig.OccupancyThreshold,
                priceMultiplier = pricingConfig.PriceMultiplier,
            },
            // Forced-peak override badge for the gym's own admin UI.
            peakOverride = lastOverride is null ? null : new
            {
                multiplier = lastOverride.Multiplier,
                activatedAt = lastOverride.ActivatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                occupancyAtActivation = lastOverride.OccupancyAtActivation,
            },
        }));
    }

    /// <summary>
    /// Owner-only: gates the Auto peak pricing feature per gym.
    /// Occupancy threshold is the absolute member count the gym
    /// decides represents "full".
    /// </summary>
    [HttpPut("auto-peak-pricing")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> UpsertAutoPeakConfig(
        [FromBody] AutoPeakConfigDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // The threshold is an absolute member count and must be at least 1.
        if (dto.OccupancyThreshold < 1)
            return BadRequest(ApiResponse<object>.Fail("OccupancyThreshold must be >= 1", 400));
        // Both bounds are inclusive, so 1.0 and 5.0 are accepted and 5.01 is rejected.
        if (dto.PriceMultiplier < 1.0m || dto.PriceMultiplier > 5.0m)
            return BadRequest(ApiResponse<object>.Fail("PriceMultiplier must be between 1.0 and 5.0", 400));

        // This lookup is tracked, so the property assignments below are detected and saved.
        var existing = await _db.AutoPeakPricingConfigs.FirstOrDefaultAsync(c => c.GymId == gymId.Value, ct);
        if (existing == null)
        {
            // When the gym has no config yet, a new row is created for it and queued for insert.
            existing = new AutoPeakPricingConfig { GymId = gymId.Value };
            _db.AutoPeakPricingConfigs.Add(existing);
        }
        // All three fields are overwritten on every call, so disabling still stores the submitted
        // threshold and multiplier.
        existing.IsEnabled = dto.IsEnabled;
        existing.OccupancyThreshold = dto.OccupancyThreshold;
        existing.PriceMultiplier = dto.PriceMultiplier;
        // A single save either inserts the new row or updates the existing one.
        await _db.SaveChangesAsync(ct);
        // The response echoes the stored values back to the client.
        return Ok(ApiResponse<object>.Success(new
        {
            enabled = existing.IsEnabled,
            occupancyThreshold = existing.OccupancyThreshold,
            priceMultiplier = existing.PriceMultiplier,
        }));
    }

    /// <summary>
    /// Owner-only: paginated view of every applied access with the
    /// pricing breakdown so the gym's accountant can settle without
    /// asking the platform for reconciliation. `take` is capped at
    /// 200 to avoid accidental full-table scans from a misbehaving client.
    /// </summary>
    [HttpGet("pricing-audit")]
    [Authorize(Roles = "GymOwner,Accountant")]
    public async Task<IActionResult> GetPricingAudit(
        [FromQuery] int take = 50, [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        // Paging input is clamped rather than rejected: `take=500` becomes 200 and `take=0`
        // becomes 1.
        take = Math.Clamp(take, 1, 200);
        // A negative skip is treated as 0.
        skip = Math.Max(0, skip);
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // The gym-filtered query is reused for both the count and the page so they cover the same
        // rows.
        var baseQuery = _db.PricingAuditLogs.AsNoTracking().Where(l => l.GymId == gymId.Value);
        // The total counts every audit row for the gym, regardless of `skip` and `take`, so
        // clients can work out the page count.
        var total = await baseQuery.CountAsync(ct);
        // Rows come newest access first, and skip/take are applied after ordering so pages are
        // stable while no new rows arrive.
        var rows = await baseQuery
            .OrderByDescending(l => l.AccessAt)
            .Skip(skip).Take(take)
            .Select(l => new
            {
                l.Id,
                l.MemberId,
                l.BaseCost,
                l.RuleName,
                l.Multiplier,
                l.FinalCost,
                l.WalletTransactionId,
                AccessAt = l.AccessAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            })
            .ToListAsync(ct);
        // The clamped `skip` and `take` are returned so the client sees the paging that was
        // actually applied.
        return Ok(ApiResponse<object>.Success(new { total, skip, take, rows }));
    }

    /// <summary>
    /// Payout history from the GymPayout table, newest period first,
    /// alongside a running-month projection computed the same way as
    /// <c>credits-summary</c>.
    /// </summary>
    [HttpGet("payouts")]
    [Authorize(Roles = "GymOwner,Accountant")]
    public async Task<IActionResult> GetPayouts(CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // Stored payout periods are listed newest first. `PaidAt` stays null for unpaid periods
        // instead of being formatted.
        var history = await _db.GymPayouts.AsNoTracking()
            .Where(p => p.GymId == gymId.Value)
            .OrderByDescending(p => p.PeriodStart)
            .Select(p => new
            {
                p.Id,
                PeriodStart = p.PeriodStart.ToString("yyyy-MM-dd"),
                PeriodEnd = p.PeriodEnd.ToString("yyyy-MM-dd"),
                p.CreditsConsumed,
                p.EntryCount,
                p.HostPayoutPercent,
                p.GrossCredits,
                p.CommissionCredits,
                p.NetCredits,
                Status = p.Status.ToString(),
                PaidAt = p.PaidAt != null ? p.PaidAt.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
            })
            .ToListAsync(ct);

        // Running-month projection (matches credits-summary attribution)
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // This uses the same filter and month start as `credits-summary`, so `creditsConsumed`
        // equals that endpoint's `totalCredits` for the same moment.
        var monthTotals = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId.Value
                     && (t.Type == CloudServer.Models.Entities.WalletTxnType.NetworkAccess || t.Type == CloudServer.Models.Entities.WalletTxnType.DayPass)
                     && t.Direction == CloudServer.Models.Entities.WalletTxnDirection.Debit
                     && t.CreatedAt >= monthStart)
            .GroupBy(_ => 1)
            .Select(g => new { Credits = g.Sum(t => t.Credits), Entries = g.Count() })
            .FirstOrDefaultAsync(ct);
        var pctRow = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => p.GymId == gymId.Value)
            .Select(p => new { p.HostPayoutPercent })
            .FirstOrDefaultAsync(ct);
        // The same fallback of 80 applies here when no pricing row exists.
        var pct = pctRow?.HostPayoutPercent ?? 80;
        var grossMonth = monthTotals?.Credits ?? 0L;
        // The current month's net and commission use the same rounding as `credits-summary`, with
        // net rounded and commission as the remainder. `status` is a fixed string rather than a
        // stored payout status.
        return Ok(ApiResponse<object>.Success(new
        {
            history,
            currentMonth = new
            {
                periodStart = monthStart.ToString("yyyy-MM-dd"),
                creditsConsumed = grossMonth,
                entryCount = monthTotals?.Entries ?? 0,
                hostPayoutPercent = pct,
                commissionCredits = grossMonth - (long)Math.Round(grossMonth * pct / 100.0),
                netCredits = (long)Math.Round(grossMonth * pct / 100.0),
                status = "Running",
            },
        }));
    }
}
