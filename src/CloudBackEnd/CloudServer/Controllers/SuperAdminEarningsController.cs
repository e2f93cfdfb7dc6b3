/*
 * Summarises gym earnings from debit wallet transactions of type NetworkAccess or DayPass, and
 * manages the monthly payout records built from them. Each gym's credits are split into a host
 * share, using its HostPayoutPercent or 80 when it has no pricing row, and a platform commission
 * that is the remainder. The overview and current-month endpoints compute these figures live.
 * ComputePayouts stores last month's figures as Pending GymPayout rows, which the list endpoints
 * read and MarkPaid moves to Paid. Period boundaries are UTC calendar months.
 */
using CloudServer.Data;
using CloudServer.Models;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// SuperAdmin-only endpoints for managing gym earnings and monthly payouts.
/// </summary>
[ApiController]
[Route("cloud-api/super-admin/earnings")]
[Authorize(Roles = "SuperAdmin")]
[Filters.SwaggerGroup("super-admin")]
public class SuperAdminEarningsController : ControllerBase
{
    /// <summary>
    /// Request-scoped context shared by every endpoint; reads use AsNoTracking, and only MarkPaid
    /// and ComputePayouts save changes.
    /// </summary>
    private readonly CloudDb _db;

    public SuperAdminEarningsController(CloudDb db)
    {
        _db = db;
    }

    /// <summary>
    /// Current month earnings for all gyms.
    /// </summary>
    [HttpGet("overview")]
    public async Task<IActionResult> GetOverview(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Midnight UTC on the first of the current month; the queries use >= with no upper bound,
        // so each window runs up to the present.
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Current quarter
        var quarterMonth = (now.Month - 1) / 3 * 3 + 1;
        // Integer division maps the month to the first month of its quarter, e.g. August (8):
        // (8-1)/3 = 2, 2*3+1 = 7, so the quarter starts 1 July.
        var quarterStart = new DateTime(now.Year, quarterMonth, 1, 0, 0, 0, DateTimeKind.Utc);

        // Current year
        var yearStart = new DateTime(now.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Helper to get earnings for a date range
        async Task<(long totalCredits, long commissionCredits, int entries)> GetEarnings(DateTime since)
        {
            // Counts only gym-linked debits of the two access types since the given start. Month,
            // quarter and year share the same open end, so the month totals are contained in the
            // quarter and year totals.
            var query = _db.WalletTransactions
                .AsNoTracking()
                .Where(t =>
                    t.GymId != null &&
                    (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass) &&
                    t.Direction == WalletTxnDirection.Debit &&
                    t.CreatedAt >= since);
                
            // Grouping per gym happens in the database; commission has to be worked out gym by gym
            // because each gym can have a different payout percent.
            var agg = await query
                .GroupBy(t => t.GymId!.Value)
                .Select(g => new
                {
                    GymId = g.Key,
                    Credits = g.Sum(t => t.Credits),
                    Entries = g.Count()
                })
                .ToListAsync(ct);

            // With no activity there is nothing to price, so the pricing query is skipped and
            // zeros are returned.
            if (agg.Count == 0)
                return (0, 0, 0);

        var gymIds = agg.Select(x => x.GymId).ToList();

        var pricingMap = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => gymIds.Contains(p.GymId))
            .Select(p => new { p.GymId, p.HostPayoutPercent })
            .ToListAsync(ct);
        // Assumes at most one pricing row per gym, because ToDictionary throws on a duplicate key.
        var pricingDict = pricingMap.ToDictionary(p => p.GymId, p => p.HostPayoutPercent);

        long totalSum = 0L;
        long commissionSum = 0L;
        int entrySum = 0;

        foreach (var x in agg)
        {
            // A gym with no pricing row falls back to an 80% host share.
            var percent = pricingDict.GetValueOrDefault(x.GymId, 80);
            // Math.Round uses banker's rounding by default, e.g. 5 credits at 50% gives 2.5, which
            // rounds to 2.
            var netCredits = (long)Math.Round(x.Credits * percent / 100d);
            totalSum += x.Credits;
            // Commission is the remainder after the rounded host share, so net plus commission
            // equals the gym's credits exactly: 333 credits at 80% gives net 266 and commission
            // 67.
            commissionSum += (x.Credits - netCredits);
            entrySum += x.Entries;
        }

        return (totalSum, commissionSum, entrySum);
        }

        // Awaited one after another because a single DbContext cannot run overlapping queries.
        var currentMonthData = await GetEarnings(monthStart);
        var currentQuarterData = await GetEarnings(quarterStart);
        var currentYearData = await GetEarnings(yearStart);

        // Top 20 gyms (by total credits this month)
        var topGymsQuery = _db.WalletTransactions
            .AsNoTracking()
            .Where(t =>
                t.GymId != null &&
                (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass) &&
                t.Direction == WalletTxnDirection.Debit &&
                t.CreatedAt >= monthStart);

        // Sorting and Take(20) run in the database. The order of gyms with equal credits is not
        // defined.
        var topGymsAgg = await topGymsQuery
            .GroupBy(t => t.GymId!.Value)
            .Select(g => new
            {
                GymId = g.Key,
                Credits = g.Sum(t => t.Credits),
                Entries = g.Count()
            })
            .OrderByDescending(x => x.Credits)
            .Take(20)
            .ToListAsync(ct);

        var topGymIds = topGymsAgg.Select(x => x.GymId).ToList();
        // Names are fetched separately for the ranked ids; a gym with no matching row is shown as
        // "—".
        var topGyms = await _db.Gyms.AsNoTracking()
            .Where(g => topGymIds.Contains(g.Id))
            .Select(g => new { g.Id, g.Name })
            .ToListAsync(ct);

        var topPricing = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => topGymIds.Contains(p.GymId))
            .Select(p => new { p.GymId, p.HostPayoutPercent })
            .ToListAsync(ct);

        var topGymsMap = topGyms.ToDictionary(g => g.Id, g => g.Name);
        var pricingDict = topPricing.ToDictionary(p => p.GymId, p => p.HostPayoutPercent);

        // Rank is the 1-based position in the sorted list. Commission here is rounded directly
        // from the commission percent, e.g. 1000 credits at 80% gives round(1000*20/100) = 200.
        var topGymsData = topGymsAgg.Select((x, idx) => new
        {
            rank = idx + 1,
            gymId = x.GymId,
            gymName = topGymsMap.GetValueOrDefault(x.GymId, "—"),
            totalCredits = x.Credits,
            entries = x.Entries,
            payoutPercent = pricingDict.GetValueOrDefault(x.GymId, 80),
            commissionCredits = (long)Math.Round(x.Credits * (100 - pricingDict.GetValueOrDefault(x.GymId, 80)) / 100d)
        }).ToList();

        // The tuple's commissionCredits is exposed as commissionEarned for each period.
        return Ok(ApiResponse<object>.Success(new
        {
            currentMonth = new
            {
                totalCredits = currentMonthData.totalCredits,
                commissionEarned = currentMonthData.commissionCredits,
                entries = currentMonthData.entries
            },
            currentQuarter = new
            {
                totalCredits = currentQuarterData.totalCredits,
                commissionEarned = currentQuarterData.commissionCredits,
                entries = currentQuarterData.entries
            },
            currentYear = new
            {
                totalCredits = currentYearData.totalCredits,
                commissionEarned = currentYearData.commissionCredits,
                entries = currentYearData.entries
            },
            topGyms = topGymsData
        }));
    }

    /// <summary>
    /// List payouts, optionally filtered by gym or status.
    /// </summary>
    [HttpGet("payouts")]
    public async Task<IActionResult> ListPayouts(
        [FromQuery] Guid? gymId,
        [FromQuery] string? status,
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        // Bounds paging input, e.g. take=0 becomes 1, take=500 becomes 200, and a negative skip
        // becomes 0.
        take = Math.Clamp(take, 1, 200);
        skip = Math.Max(0, skip);

        var query = _db.GymPayouts.AsNoTracking().AsQueryable();

        if (gymId.HasValue)
            query = query.Where(p => p.GymId == gymId.Value);

        // Parsing ignores case. A status that fails to parse is ignored, so the list comes back
        // unfiltered rather than as an error.
        if (status != null && Enum.TryParse<PayoutStatus>(status, true, out var ps))
            query = query.Where(p => p.Status == ps);

        // Counted before paging, so total covers every matching payout, not only the returned
        // page.
        var total = await query.CountAsync(ct);

        // Ordering and paging happen before an inner join with Gyms. A payout whose gym row is
        // missing is dropped from the page, so a page can hold fewer than take items while total
        // still counts it.
        var rows = await query
            .OrderByDescending(p => p.PeriodStart)
            .Skip(skip)
            .Take(take)
            .Join(_db.Gyms.AsNoTracking(), p => p.GymId, g => g.Id, (p, g) => new
            {
                p.Id,
                p.GymId,
                GymName = g.Name,
                PeriodStart = p.PeriodStart.ToString("yyyy-MM-dd"),
                PeriodEnd = p.PeriodEnd.ToString("yyyy-MM-dd"),
                p.CreditsConsumed,
                p.EntryCount,
                p.HostPayoutPercent,
                p.GrossCredits,
                p.CommissionCredits,
                p.NetCredits,
                Status = p.Status.ToString(),
                PaidAt = p.PaidAt.HasValue ? p.PaidAt.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
                p.Notes
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<object>.Success(new { total, skip, take, items = rows }));
    }

    /// <summary>
    /// Mark a payout record as paid.
    /// </summary>
    [HttpPost("payouts/{id:guid}/mark-paid")]
    public async Task<IActionResult> MarkPaid(Guid id, [FromBody] MarkPaidDto dto, CancellationToken ct)
    {
        // FindAsync returns a tracked entity, so the edits below are saved by SaveChangesAsync.
        var payout = await _db.GymPayouts.FindAsync([id], ct);
        if (payout == null)
            return NotFound(ApiResponse<object>.Fail("Payout record not found", 404));

        // No check on the current status: calling this again overwrites PaidAt, PaidByUserId and
        // Notes.
        payout.Status = PayoutStatus.Paid;
        payout.PaidAt = DateTime.UtcNow;
        // Records the caller's NameIdentifier claim, or null when the token has no such claim.
        payout.PaidByUserId = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        // Replaces any existing notes, including with null when the body omits them.
        payout.Notes = dto.Notes;

        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new
        {
            payout.Id,
            Status = payout.Status.ToString(),
            PaidAt = payout.PaidAt?.ToString("yyyy-MM-ddTHH:mm:ssZ")
        }));
    }

    /// <summary>
    /// Manually trigger computation of last month's payout records.
    /// Idempotent: skips gyms that already have a record for that period.
    /// </summary>
    [HttpPost("payouts/compute")]
    public async Task<IActionResult> ComputePayouts(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var prevMonthEnd = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // The window is [first of last month, first of this month). For example, a call on 10
        // March covers 1 February to 1 March, and in January AddMonths rolls back to 1 December of
        // the previous year.
        var prevMonthStart = prevMonthEnd.AddMonths(-1);

        var rows = await _db.WalletTransactions.AsNoTracking()
            .Where(t =>
                t.GymId != null &&
                (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass) &&
                t.Direction == WalletTxnDirection.Debit &&
                t.CreatedAt >= prevMonthStart && t.CreatedAt < prevMonthEnd)
            .GroupBy(t => t.GymId!.Value)
            .Select(g => new { GymId = g.Key, Credits = g.Sum(t => t.Credits), Entries = g.Count() })
            .ToListAsync(ct);

        // Loads every pricing row instead of filtering by gym id; gyms without a row use the 80%
        // default below.
        var pricingMap = await _db.GymAccessPricings.AsNoTracking()
            .Select(p => new { p.GymId, p.HostPayoutPercent })
            .ToListAsync(ct);
        var pricingDict = pricingMap.ToDictionary(p => p.GymId, p => p.HostPayoutPercent);

        // Gyms that already have a payout starting on prevMonthStart are skipped, so running this
        // again in the same month inserts nothing new.
        var existingIds = await _db.GymPayouts.AsNoTracking()
            .Where(p => p.PeriodStart == prevMonthStart)
            .Select(p => p.GymId)
            .ToListAsync(ct);

        int inserted = 0;
        foreach (var r in rows)
        {
            if (existingIds.Contains(r.GymId)) continue;

            var percent = pricingDict.GetValueOrDefault(r.GymId, 80);
            // Uses the same rounding split as the overview, so stored NetCredits plus
            // CommissionCredits equals the gym's credits.
            var net = (long)Math.Round(r.Credits * percent / 100d);
            var commission = r.Credits - net;

            // CreditsConsumed and GrossCredits both hold the month's raw credit total. New records
            // start as Pending until MarkPaid.
            _db.GymPayouts.Add(new GymPayout
            {
                GymId = r.GymId,
                PeriodStart = prevMonthStart,
                PeriodEnd = prevMonthEnd,
                CreditsConsumed = r.Credits,
                EntryCount = r.Entries,
                HostPayoutPercent = percent,
                GrossCredits = r.Credits,
                CommissionCredits = commission,
                NetCredits = net,
                Status = PayoutStatus.Pending
            });
            inserted++;
        }

        // All new payouts are committed in one SaveChangesAsync call.
        await _db.SaveChangesAsync(ct);

        // computed counts gyms with activity last month, and payouts counts the rows actually
        // inserted; the difference is gyms skipped as already recorded.
        return Ok(ApiResponse<object>.Success(new
        {
            period = new { from = prevMonthStart.ToString("yyyy-MM-dd"), to = prevMonthEnd.ToString("yyyy-MM-dd") },
            computed = rows.Count,
            payouts = inserted
        }));
    }

    /// <summary>
    /// Get earnings for a specific gym for the current month.
    /// </summary>
    [HttpGet("gyms/{gymId:guid}/earnings/current-month")]
    public async Task<IActionResult> GetCurrentMonthEarnings(Guid gymId, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Grouping on a constant yields sum and count in one query. FirstOrDefaultAsync returns
        // null when the gym has no matching transactions this month.
        var sessionAgg = await _db.WalletTransactions
            .AsNoTracking()
            .Where(t =>
                t.GymId == gymId &&
                (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass) &&
                t.Direction == WalletTxnDirection.Debit &&
                t.CreatedAt >= monthStart)
            .GroupBy(_ => 1)
            .Select(g => new { Credits = g.Sum(t => t.Credits), Entries = g.Count() })
            .FirstOrDefaultAsync(ct);

        // The cast to int? makes a missing pricing row come back as null, which is different from
        // a stored 0%. Only null falls back to 80.
        var pricing = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => p.GymId == gymId)
            .Select(p => (int?)p.HostPayoutPercent)
            .FirstOrDefaultAsync(ct);
        var percent = pricing ?? 80;

        var totalCredits = sessionAgg?.Credits ?? 0L;
        var entries = sessionAgg?.Entries ?? 0;
        // Same split as elsewhere, e.g. 1000 credits at 75% gives net 750 and commission 250.
        // estimatedPayout repeats netCredits.
        var netCredits = (long)Math.Round(totalCredits * percent / 100d);
        var commissionCredits = totalCredits - netCredits;

        return Ok(ApiResponse<object>.Success(new
        {
            period = monthStart.ToString("yyyy-MM-dd"),
            totalCredits,
            entries,
            payoutPercent = percent,
            netCredits,
            commissionCredits,
            estimatedPayout = netCredits
        }));
    }

    /// <summary>
    /// Get all payout records for a specific gym.
    /// </summary>
    [HttpGet("gyms/{gymId:guid}/payouts")]
    public async Task<IActionResult> GetGymPayouts(Guid gymId, CancellationToken ct)
    {
        // Returns every payout for the gym, newest period first, with no paging. An unknown gym id
        // gives an empty list, not 404.
        var rows = await _db.GymPayouts
            .AsNoTracking()
            .Where(p => p.GymId == gymId)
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
                PaidAt = p.PaidAt.HasValue ? p.PaidAt.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") : (string?)null,
                p.Notes
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<object>.Success(rows));
    }
}
