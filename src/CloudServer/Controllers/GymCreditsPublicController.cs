using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Public, read-only credit economy surface scoped to a single gym id in the URL:
///  • credit-packages — the active credit package catalogue (name, credits, bonus, price).
///  • pricing-state   — the gym's CURRENT effective per-access credit price right now, derived
///    from its static pricing, its peak time-of-day window and any active surge override.
/// Open to members BEFORE they have an account, so the member app can render the gym page's
/// "before you enter" preview.
/// </summary>
[ApiController]
[Route("cloud-api/gyms")]
[AllowAnonymous]
[SwaggerGroup("gym-owner", "member")]
public class GymCreditsPublicController : ControllerBase
{
    private readonly CloudDb _db;
    public GymCreditsPublicController(CloudDb db) => _db = db;

    /// <summary>GET /cloud-api/gyms/{gymId}/pricing-state — this gym's CURRENT effective entry price,
    /// honouring its time-of-day window and any active surge override, with the peak window
    /// for an upfront "peak ≈ X" note. Anonymous so the member app can use it pre-login.</summary>
    [HttpGet("{gymId:guid}/pricing-state")]
    public async Task<IActionResult> GetPricingState(Guid gymId, CancellationToken ct)
    {
        var gyms = await _db.Gyms.AsNoTracking()
            .Where(g => g.Id == gymId).Select(g => new { g.Id, g.Name }).FirstOrDefaultAsync(ct);
        if (gyms == null) return NotFound(ApiResponse<object>.Fail("Gym not found", 404));

        // With no pricing row, both standard and current credits are 0.
        var p = await _db.GymAccessPricings.AsNoTracking()
            .Where(x => x.GymId == gymId)
            .Select(x => new { x.CreditsPerEntry, x.PeakCreditsPerEntry, x.PeakStartLocal, x.PeakEndLocal, x.Timezone })
            .FirstOrDefaultAsync(ct);

        // static window → compute / surface multiplier
        var window = false;
        decimal multiplier = 1.0m;
        // The window needs both times, a peak price and a positive base price. Otherwise it stays
        // off and the multiplier stays 1.0.
        if (p?.PeakStartLocal != null && p?.PeakEndLocal != null && p?.PeakCreditsPerEntry is { } peak && p?.CreditsPerEntry > 0)
        {
            var tzId = p.Timezone ?? "Asia/Baghdad"; TimeZoneInfo? tz = null;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(tzId); } catch { }
            // If the timezone id is unknown, this falls back to a fixed UTC+3 offset with no
            // daylight saving.
            var localNow = tz != null ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz) : DateTime.UtcNow.AddHours(3);
            if (TimeSpan.TryParse(p.PeakStartLocal, out var from) && TimeSpan.TryParse(p.PeakEndLocal, out var to))
            {
                var now = localNow.TimeOfDay;
                // When start is later than end, the window wraps past midnight. For example,
                // 22:00–02:00 counts 23:30 and 01:00 as peak. The end time is always exclusive.
                window = from < to ? (now >= from && now < to) : (now >= from || now < to);
                // The peak price is expressed as a multiplier of the base price, rounded to 2
                // places. For example, 15/10 gives 1.50 and 7/3 gives 2.33.
                if (window && p.CreditsPerEntry > 0) multiplier = Math.Round(peak / (decimal)p.CreditsPerEntry, 2);
            }
        }

        // Surge override: the latest active owner override for this gym.
        // Wins over the static window; the time-of-day window stays a fallback.
        var active = await _db.PeakPricingOverrides.AsNoTracking()
            .Where(o => o.GymId == gymId && o.IsActive)
            .OrderByDescending(o => o.ActivatedAt)
            .Select(o => new { o.Multiplier, o.ActivatedAt })
            .FirstOrDefaultAsync(ct);

        var isPeak = window || active != null;
        var appliedMult = 1.0m; var source = "none";
        // An active override wins even outside the time window, and its multiplier replaces the
        // window's. isPeak is true when either applies.
        if (active != null) { appliedMult = active.Multiplier; source = "occupancy"; }
        else if (window)    { appliedMult = multiplier; source = "time-window"; }

        var standard = p?.CreditsPerEntry ?? 0;
        // Math.Round on a double uses round-half-to-even, so 12.5 credits becomes 12. For example,
        // 10 credits × 1.5 gives 15.
        var current  = p == null ? 0 : (long)Math.Round(p.CreditsPerEntry * (double)appliedMult);
        var peakRuleApplied = source == "occupancy" ? "AutoOccupancy" : source == "time-window" ? "TimeWindow" : null;

        // End-of-window ISO8601-UTC instant for the CURRENT periodic window (PeakEndLocal is a local
        // time-of-day, no date), mirroring the window detection above.
        string? peakEndsAtUtc = null;
        // This uses the same timezone and fallback as the window detection above, so the reported
        // end matches the window that was actually detected.
        if (window && p?.PeakEndLocal != null && TimeSpan.TryParse(p.PeakEndLocal, out var peakEnd))
        {
            var tzId = p.Timezone ?? "Asia/Baghdad"; TimeZoneInfo? tz = null;
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(tzId); } catch { }
            var localNow = tz != null ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz) : DateTime.UtcNow.AddHours(3);
            var windowDate = localNow.Date;
            // For an overnight window (start after end) checked after midnight, the end falls on
            // today's date. Otherwise, if now is already past the end time, the window must have
            // started this evening and ends tomorrow. For example, 22:00–02:00 checked at 23:30
            // gives tomorrow 02:00.
            if (TimeSpan.TryParse(p.PeakStartLocal, out var peakStart) && peakStart > peakEnd && localNow.TimeOfDay < peakEnd)
                windowDate = localNow.Date;
            else if (localNow.TimeOfDay >= peakEnd)
                windowDate = localNow.Date.AddDays(1);
            var localEnd = windowDate + peakEnd;
            peakEndsAtUtc = (tz != null ? TimeZoneInfo.ConvertTimeToUtc(localEnd, tz) : localEnd.AddHours(-3)).ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        // baseCredits and effectiveCredits repeat standardCredits and currentCredits with the same
        // values.
        return Ok(ApiResponse<object>.Success(new {
            gymId = gyms.Id,
            name = gyms.Name,
            isPeak,
            multiplier = appliedMult,
            source,
            peakRuleApplied,
            standardCredits = standard,
            baseCredits = standard,
            currentCredits = current,
            effectiveCredits = current,
            peakStartLocal = p?.PeakStartLocal,
            peakEndLocal = p?.PeakEndLocal,
            peakRange = isPeak ? (source == "occupancy" ? "ازدحام عالٍ" : "ساعة الذروة") : null, // why it's peak right now
            peakEndsAt = peakEndsAtUtc, // server-computed end of the current time window
            peakActivatedAt = active?.ActivatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ") // when the surge override was activated
        }));
    }

    /// <summary>GET /cloud-api/gyms/{gymId}/credit-packages — the active credit package catalogue,
    /// returned once the gym is confirmed to exist. Anonymous: powers the member app's gym detail
    /// screen ("See packages") and the "buy more" path, which arrives with only a gymId and no
    /// auth context.</summary>
    [HttpGet("{gymId:guid}/credit-packages")]
    public async Task<IActionResult> ListCreditPackages(Guid gymId, CancellationToken ct)
    {
        var gym = await _db.Gyms.AsNoTracking()
            .Where(g => g.Id == gymId).Select(g => new { g.Id, g.GymType }).FirstOrDefaultAsync(ct);
        if (gym == null) return NotFound(ApiResponse<object>.Fail("Gym not found", 404));

        // The catalogue is not filtered by gym. The gym lookup only decides between 404 and the
        // list.
        var packages = await _db.CreditPackages.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Credits)
            .Select(p => new CreditPackageDto
            {
                Id = p.Id, Code = p.Code,
                NameAr = p.NameAr, NameEn = p.NameEn,
                DescriptionAr = p.DescriptionAr, DescriptionEn = p.DescriptionEn,
                Credits = p.Credits, BonusCredits = p.BonusCredits,
                TotalCredits = p.Credits + p.BonusCredits,
                PriceIqd = p.PriceIqd,
                IsActive = p.IsActive, IsFeatured = p.IsFeatured, SortOrder = p.SortOrder
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<List<CreditPackageDto>>.Success(packages));
    }
}
