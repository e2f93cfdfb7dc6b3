/*
 * Lets a gym owner or branch manager set what their gym charges visitors from the wider network
 * and see what that access earned. Pricing lives in one row per gym, which is read, created on
 * first write, and used by the revenue report for the payout split. Revenue is computed in memory
 * from debit wallet transactions for network entries and day passes in a recent window. When no
 * pricing row exists, both the read endpoint and the report fall back to an 80 percent host
 * payout.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Gym-owner / BranchManager wallet endpoints — configure what their gym
/// charges for network access and see revenue.
/// </summary>
[ApiController]
[Route("cloud-api/owner/network")]
[Authorize(Roles = "GymOwner,BranchManager")]
[TenantScope("gym_owner")]
[SubscriptionGuard]
[SwaggerGroup("gym-owner")]
public class GymOwnerWalletController : ControllerBase
{
    /// <summary>
    /// Used by no action shown here; pricing and revenue both query the database directly.
    /// </summary>
    private readonly IWalletService _wallet;
    private readonly CloudDb _db;

    public GymOwnerWalletController(IWalletService wallet, CloudDb db)
    {
        _wallet = wallet;
        _db = db;
    }

    /// <summary>Get the gym's current network pricing.</summary>
    [HttpGet("pricing")]
    public async Task<IActionResult> GetPricing(CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym scope", 401));

        var p = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        // Id is Guid.Empty so the client can tell this shell from a saved row; nothing is written
        // to the database.
        if (p == null)
        {
            // Synthesize a default-off shell so the UI has something to render.
            return Ok(ApiResponse<GymAccessPricingDto>.Success(new GymAccessPricingDto
            {
                Id = Guid.Empty,
                GymId = gymId.Value,
                CreditsPerEntry = 0,
                AllowsNetworkAccess = false,
                HostPayoutPercent = 80,
            }, "No pricing configured yet"));
        }
        return Ok(ApiResponse<GymAccessPricingDto>.Success(MapPricing(p)));
    }

    /// <summary>Create or update the gym's network pricing.</summary>
    [HttpPut("pricing")]
    public async Task<IActionResult> UpsertPricing([FromBody] GymAccessPricingWriteDto dto, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym scope", 401));

        // Only these two fields are validated before writing; zero credits and the bounds 0 and
        // 100 are accepted.
        if (dto.CreditsPerEntry < 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerEntry cannot be negative", 400));
        if (dto.HostPayoutPercent < 0 || dto.HostPayoutPercent > 100)
            return BadRequest(ApiResponse<object>.Fail("HostPayoutPercent must be 0..100", 400));

        var p = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        // First save for this gym creates the row; later saves overwrite the same row, so each gym
        // keeps at most one pricing record through this path.
        if (p == null)
        {
            p = new CloudGymAccessPricing { GymId = gymId.Value };
            _db.GymAccessPricings.Add(p);
        }
        // Every field is copied from the body, so an omitted nullable field clears the stored
        // value rather than keeping it.
        p.CreditsPerEntry          = dto.CreditsPerEntry;
        p.PeakCreditsPerEntry      = dto.PeakCreditsPerEntry;
        p.PeakStartLocal           = dto.PeakStartLocal;
        p.PeakEndLocal             = dto.PeakEndLocal;
        p.DayPassCredits           = dto.DayPassCredits;
        p.AllowsNetworkAccess      = dto.AllowsNetworkAccess;
        p.MaxNetworkVisitorsPerDay = dto.MaxNetworkVisitorsPerDay;
        p.HostPayoutPercent        = dto.HostPayoutPercent;
        p.UpdatedAt                = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<GymAccessPricingDto>.Success(MapPricing(p), "Pricing updated"));
    }

    /// <summary>Network revenue for this gym over the last N days (default 30).</summary>
    [HttpGet("revenue")]
    public async Task<IActionResult> Revenue([FromQuery] int days = 30, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId == null) return Unauthorized(ApiResponse<object>.Fail("Missing gym scope", 401));

        // A request for 0 days becomes 1 and one for 1000 becomes 365, which keeps the window
        // non-empty and bounded.
        days = Math.Clamp(days, 1, 365);
        var since = DateTime.UtcNow.AddDays(-days);

        var pricing = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        // Uses the stored percentage when a row exists; otherwise 80, the same default the pricing
        // read returns.
        var hostPct = pricing?.HostPayoutPercent ?? 80;

        // Only debits count, and only the two access types, so credits refunded or granted to this
        // gym do not inflate revenue.
        var txns = await _db.WalletTransactions
            .Where(t => t.GymId == gymId
                     && t.CreatedAt >= since
                     && t.Direction == WalletTxnDirection.Debit
                     && (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass))
            .ToListAsync(ct);

        var totalCredits   = txns.Sum(d => d.Credits);
        var entryCount     = txns.Count(d => d.Type == WalletTxnType.NetworkAccess);
        var dayPassCount   = txns.Count(d => d.Type == WalletTxnType.DayPass);
        // Example: 1000 credits at 80 percent gives a host cut of 800 and a platform cut of 200.
        // Math.Round rounds midpoints to even by default, so 5 credits at 50 percent gives 2 to
        // the host and 3 to the platform.
        var hostCut        = (long)Math.Round(totalCredits * (hostPct / 100.0));

        return Ok(ApiResponse<object>.Success(new
        {
            gymId          = gymId.Value,
            windowStart    = since,
            windowDays     = days,
            hostPayoutPct  = hostPct,
            entryCount,
            dayPassCount,
            grossCredits   = totalCredits,
            hostCutCredits = hostCut,
            platformCutCredits = totalCredits - hostCut,
        }));
    }

    // ---- helpers ----

    private static GymAccessPricingDto MapPricing(CloudGymAccessPricing p) => new()
    {
        Id                       = p.Id,
        GymId                    = p.GymId,
        CreditsPerEntry          = p.CreditsPerEntry,
        PeakCreditsPerEntry      = p.PeakCreditsPerEntry,
        PeakStartLocal           = p.PeakStartLocal,
        PeakEndLocal             = p.PeakEndLocal,
        DayPassCredits           = p.DayPassCredits,
        AllowsNetworkAccess      = p.AllowsNetworkAccess,
        MaxNetworkVisitorsPerDay = p.MaxNetworkVisitorsPerDay,
        HostPayoutPercent        = p.HostPayoutPercent,
    };
}
