/*
 * Exposes the gym-owner mobile API under cloud-api/owner/credits. It reads and writes a gym's type
 * and access pricing, manages per-gym service credit prices and recharge vouchers, summarises
 * credit revenue, and reviews members' recharge requests. Every gym-scoped action first reads the
 * caller's gym id from CurrentUser.GetGymId and answers 401 when it is missing, then filters by
 * that id or checks ownership against it, so a caller cannot reach another gym's rows by id. Reads
 * query CloudDb without tracking, while writes load or add an entity, change it and call
 * SaveChangesAsync. Only ApproveRecharge calls IWalletService, and it marks the request completed
 * only after the wallet transaction succeeds.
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
using System.Security.Claims;

namespace CloudServer.Controllers;

// ════════════════════════════════════════════════════════════════════
// GymOwnerCreditsController — mobile-app endpoints for the Gym Owner role.
// Restricted access:
//   * Read gym settings (gym type, access pricing).
//   * Edit GymType + CloudGymAccessPricing (toggle on/off network access).
//   * List credit packages; create/edit/soft-delete per-service credit prices.
//   * Credit revenue summary.
//   * Recharge vouchers and recharge request review.
// All other gym data stays in the gym app.
// ════════════════════════════════════════════════════════════════════
[ApiController]
[Route("cloud-api/owner/credits")]
[Authorize(Roles = "GymOwner,BranchManager,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("gym-owner")]
public class GymOwnerCreditsController : ControllerBase
{
    /// <summary>
    /// Entity Framework context used for every read and write here; actions that edit load entities
    /// tracked, so a single SaveChangesAsync persists the change.
    /// </summary>
    private readonly CloudDb _db;
    /// <summary>
    /// Wallet service used only by ApproveRecharge to post the credit transaction; no other action
    /// in this controller touches balances.
    /// </summary>
    private readonly IWalletService _wallet;
    public GymOwnerCreditsController(CloudDb db, IWalletService wallet) { _db = db; _wallet = wallet; }

    /// <summary>
    /// GET /cloud-api/owner/credits/settings — gym settings useful on the mobile
    /// app's home screen: gym type and access pricing.
    /// </summary>
    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings(CancellationToken ct)
    {
        // A null gym id means the caller's identity carries no gym, so nothing gym-scoped can be
        // answered; the same guard opens every gym-scoped action below.
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // Projects only Id and GymType, and a missing gym gives 404 before pricing is looked up.
        var gym = await _db.Gyms.AsNoTracking()
            .Where(g => g.Id == gymId.Value)
            .Select(g => new { g.Id, g.GymType }).FirstOrDefaultAsync(ct);
        if (gym is null) return NotFound(ApiResponse<object>.Fail("Gym not found", 404));

        // FirstOrDefault takes one pricing row for the gym; when the gym has never saved pricing
        // this stays null and the response carries pricing: null rather than defaults.
        var pricing = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => p.GymId == gymId.Value)
            .Select(p => new GymAccessPricingDto
            {
                Id = p.Id, GymId = p.GymId,
                CreditsPerEntry = p.CreditsPerEntry,
                PeakCreditsPerEntry = p.PeakCreditsPerEntry,
                PeakStartLocal = p.PeakStartLocal,
                PeakEndLocal = p.PeakEndLocal,
                DayPassCredits = p.DayPassCredits,
                AllowsNetworkAccess = p.AllowsNetworkAccess,
                MaxNetworkVisitorsPerDay = p.MaxNetworkVisitorsPerDay,
                HostPayoutPercent = p.HostPayoutPercent,
                Timezone = p.Timezone,
            }).FirstOrDefaultAsync(ct);

        // GymType is sent as the enum member name, the same form UpdateGymType accepts.
        return Ok(ApiResponse<object>.Success(new
        {
            gymType = gym.GymType.ToString(),
            pricing = pricing,
        }));
    }

    /// <summary>PUT /cloud-api/owner/credits/gym-type — update the gym's type. GymOwner-only.</summary>
    [HttpPut("gym-type")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> UpdateGymType([FromBody] UpdateGymTypeDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // Case is ignored when parsing, and on failure the 400 message lists every valid name
        // taken from Enum.GetNames.
        if (!Enum.TryParse<GymType>(dto.GymType, ignoreCase: true, out var parsed))
            return BadRequest(ApiResponse<object>.Fail(
                "Invalid GymType. Valid values: " + string.Join(", ", Enum.GetNames<GymType>()), 400));

        // FindAsync returns a tracked entity, so assigning GymType and saving updates that gym's
        // row only.
        var gym = await _db.Gyms.FindAsync(new object[] { gymId.Value }, ct);
        if (gym is null) return NotFound(ApiResponse<object>.Fail("Gym not found", 404));
        gym.GymType = parsed;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new { gymType = parsed.ToString() }));
    }

    /// <summary>
    /// PUT /cloud-api/owner/credits/pricing — upsert the gym's global access pricing.
    /// GymOwner-only. Toggling AllowsNetworkAccess off hides the gym from the Network tab.
    /// </summary>
    [HttpPut("pricing")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> UpsertPricing([FromBody] GymAccessPricingWriteDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // Only the credit amounts are range-checked; the nullable peak and day-pass values pass
        // when absent and fail only when given and negative, e.g. DayPassCredits = -1 gives 400
        // while null is accepted.
        if (dto.CreditsPerEntry < 0) return BadRequest(ApiResponse<object>.Fail("CreditsPerEntry must be >= 0", 400));
        if (dto.PeakCreditsPerEntry.HasValue && dto.PeakCreditsPerEntry.Value < 0)
            return BadRequest(ApiResponse<object>.Fail("PeakCreditsPerEntry must be >= 0", 400));
        if (dto.DayPassCredits.HasValue && dto.DayPassCredits.Value < 0)
            return BadRequest(ApiResponse<object>.Fail("DayPassCredits must be >= 0", 400));

        // Loaded with tracking so the assignments below are saved; when no row exists a new one is
        // added for this gym, making this one call both create and update.
        var existing = await _db.GymAccessPricings
            .FirstOrDefaultAsync(p => p.GymId == gymId.Value, ct);
        if (existing is null)
        {
            existing = new CloudGymAccessPricing { GymId = gymId.Value };
            _db.GymAccessPricings.Add(existing);
        }

        // Every field is overwritten from the request, so the client must send the full pricing;
        // sending null for a nullable field such as PeakCreditsPerEntry clears the stored value.
        existing.CreditsPerEntry          = dto.CreditsPerEntry;
        existing.PeakCreditsPerEntry      = dto.PeakCreditsPerEntry;
        existing.PeakStartLocal           = dto.PeakStartLocal;
        existing.PeakEndLocal             = dto.PeakEndLocal;
        existing.DayPassCredits           = dto.DayPassCredits;
        existing.AllowsNetworkAccess      = dto.AllowsNetworkAccess;
        existing.MaxNetworkVisitorsPerDay = dto.MaxNetworkVisitorsPerDay;
        existing.HostPayoutPercent        = dto.HostPayoutPercent;
        // Blank or whitespace-only timezones are stored as null, and others are trimmed, e.g. "
        // UTC " becomes "UTC".
        existing.Timezone                 = string.IsNullOrWhiteSpace(dto.Timezone) ? null : dto.Timezone.Trim();
        // Set on insert and update alike.
        existing.UpdatedAt                = DateTime.UtcNow;

        // The response is built from the saved entity, so it reflects the trimmed timezone and the
        // row's Id.
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<GymAccessPricingDto>.Success(new GymAccessPricingDto
        {
            Id = existing.Id, GymId = existing.GymId,
            CreditsPerEntry = existing.CreditsPerEntry,
            PeakCreditsPerEntry = existing.PeakCreditsPerEntry,
            PeakStartLocal = existing.PeakStartLocal,
            PeakEndLocal = existing.PeakEndLocal,
            DayPassCredits = existing.DayPassCredits,
            AllowsNetworkAccess = existing.AllowsNetworkAccess,
            MaxNetworkVisitorsPerDay = existing.MaxNetworkVisitorsPerDay,
            HostPayoutPercent = existing.HostPayoutPercent,
            Timezone = existing.Timezone,
        }));
    }

    /// <summary>
    /// GET /cloud-api/owner/credits/packages — list of active packages on the cloud.
    /// </summary>
    [HttpGet("packages")]
    public async Task<IActionResult> ListPackages(CancellationToken ct)
    {
        // Not filtered by gym, so every caller sees the same active packages, ordered by SortOrder
        // and then by base Credits; TotalCredits is computed in the query as Credits plus
        // BonusCredits, e.g. 100 + 20 = 120.
        var list = await _db.CreditPackages.AsNoTracking()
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
                IsActive = p.IsActive, IsFeatured = p.IsFeatured,
                SortOrder = p.SortOrder,
            })
            .ToListAsync(ct);
        return Ok(ApiResponse<List<CreditPackageDto>>.Success(list));
    }

    /// <summary>
    /// GET /cloud-api/owner/credits/service-pricing — list of the custom per-service credit
    /// prices set by this gym.
    /// </summary>
    [HttpGet("service-pricing")]
    public async Task<IActionResult> ListServicePricing(CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // Soft-deleted prices are excluded, so after DeleteServicePricing a row drops out of this
        // list while it stays in the table.
        var list = await _db.CreditServicePricings.AsNoTracking()
            .Where(p => p.GymId == gymId.Value && !p.IsDeleted)
            .OrderBy(p => p.ServiceCode)
            .Select(p => new CreditServicePricingDto
            {
                Id = p.Id,
                GymId = p.GymId,
                ServiceCode = p.ServiceCode,
                NameAr = p.NameAr,
                NameEn = p.NameEn,
                CreditsPerSession = p.CreditsPerSession,
                EffectiveFrom = p.EffectiveFrom,
                EffectiveTo = p.EffectiveTo,
                CreatedAt = p.CreatedAt
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<List<CreditServicePricingDto>>.Success(list));
    }

    /// <summary>POST /cloud-api/owner/credits/service-pricing — create a service price. GymOwner-only.</summary>
    [HttpPost("service-pricing")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> CreateServicePricing([FromBody] CreditServicePricingWriteDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // ServiceCode is required only on create; UpdateServicePricing keeps the old code when the
        // new one is blank.
        if (string.IsNullOrWhiteSpace(dto.ServiceCode))
            return BadRequest(ApiResponse<object>.Fail("ServiceCode is required", 400));
        if (dto.CreditsPerSession < 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerSession must be >= 0", 400));

        // ServiceCode is trimmed and upper-cased, e.g. " yoga " becomes "YOGA", so codes are
        // stored in one case; the names are trimmed and may stay null.
        var entity = new CreditServicePricing
        {
            GymId = gymId.Value,
            ServiceCode = dto.ServiceCode.Trim().ToUpperInvariant(),
            NameAr = dto.NameAr?.Trim(),
            NameEn = dto.NameEn?.Trim(),
            CreditsPerSession = dto.CreditsPerSession,
            EffectiveFrom = dto.EffectiveFrom,
            EffectiveTo = dto.EffectiveTo
        };

        _db.CreditServicePricings.Add(entity);
        await _db.SaveChangesAsync(ct);

        // CreatedAt is read back from the entity after saving, since it is not assigned here.
        return Ok(ApiResponse<CreditServicePricingDto>.Success(new CreditServicePricingDto
        {
            Id = entity.Id,
            GymId = entity.GymId,
            ServiceCode = entity.ServiceCode,
            NameAr = entity.NameAr,
            NameEn = entity.NameEn,
            CreditsPerSession = entity.CreditsPerSession,
            EffectiveFrom = entity.EffectiveFrom,
            EffectiveTo = entity.EffectiveTo,
            CreatedAt = entity.CreatedAt
        }));
    }

    /// <summary>PUT /cloud-api/owner/credits/service-pricing/{id} — update a service price. GymOwner-only.</summary>
    [HttpPut("service-pricing/{id:guid}")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> UpdateServicePricing(Guid id, [FromBody] CreditServicePricingWriteDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // FindAsync looks up by key alone, so the GymId comparison is what stops one gym from
        // editing another gym's price; a foreign id and a missing id both give the same 404.
        var entity = await _db.CreditServicePricings.FindAsync(new object[] { id }, ct);
        if (entity is null || entity.GymId != gymId.Value)
            return NotFound(ApiResponse<object>.Fail("Service pricing not found", 404));

        // Validation runs after the ownership check, so a foreign id gives 404 even when the body
        // is invalid.
        if (dto.CreditsPerSession < 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerSession must be >= 0", 400));

        // A blank code keeps the stored code and a null name keeps the stored name, while an empty
        // name string clears it; CreditsPerSession and both effective dates are always replaced
        // with the request's values.
        if (!string.IsNullOrWhiteSpace(dto.ServiceCode))
            entity.ServiceCode = dto.ServiceCode.Trim().ToUpperInvariant();
        if (dto.NameAr != null) entity.NameAr = dto.NameAr.Trim();
        if (dto.NameEn != null) entity.NameEn = dto.NameEn.Trim();
        entity.CreditsPerSession = dto.CreditsPerSession;
        entity.EffectiveFrom = dto.EffectiveFrom;
        entity.EffectiveTo = dto.EffectiveTo;

        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(null));
    }

    /// <summary>DELETE /cloud-api/owner/credits/service-pricing/{id} — soft-delete a service price. GymOwner-only.</summary>
    [HttpDelete("service-pricing/{id:guid}")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> DeleteServicePricing(Guid id, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        var entity = await _db.CreditServicePricings.FindAsync(new object[] { id }, ct);
        // A row that is already deleted counts as not found, so a second delete of the same id
        // gives 404.
        if (entity is null || entity.GymId != gymId.Value || entity.IsDeleted)
            return NotFound(ApiResponse<object>.Fail("Service pricing not found", 404));

        // Soft delete: the row stays in the table, flagged with IsDeleted and a UTC DeletedAt, and
        // ListServicePricing filters it out.
        entity.IsDeleted = true;
        entity.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(null));
    }

    // ────────────────────────────────────────────────────────────────
    // GET /revenue — pulls wallet transactions from PostgreSQL and computes
    // per-day totals + the gym's cut.
    // ────────────────────────────────────────────────────────────────
    [HttpGet("revenue")]
    public async Task<IActionResult> GetRevenue([FromQuery] int days = 30, [FromQuery] int take = 50, [FromQuery] int skip = 0, CancellationToken ct = default)
    {
        // Query values are forced into range instead of being rejected: days 0 becomes 1 and 1000
        // becomes 365, take 500 becomes 200, and a negative skip becomes 0.
        days = Math.Clamp(days, 1, 365);
        take = Math.Clamp(take, 1, 200);
        skip = Math.Max(0, skip);

        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // The window is a rolling span that ends now, not whole calendar days, e.g. days = 30
        // covers the last 30 × 24 hours.
        var since = DateTime.UtcNow.AddDays(-days);

        // The gym's cut is read from CloudGymAccessPricing.HostPayoutPercent (default 80).
        // The wallet's share of each entry is (100 - hostPercent).
        var hostPercent = await _db.GymAccessPricings.AsNoTracking()
            .Where(p => p.GymId == gymId.Value)
            .Select(p => (int?)p.HostPayoutPercent)
            .FirstOrDefaultAsync(ct) ?? 80;
        // The (int?) cast above turns a missing pricing row into null, which ?? replaces with 80,
        // while a stored 0 stays 0; walletPercent is only reported, e.g. 80 gives 20, and the
        // share amounts below are derived from gymShare instead.
        var walletPercent = 100 - hostPercent;

        // ── DAILY REVENUE: gym entry access deductions (Type 9 = GymAccessPayment, Direction -1) ──────────
        var byDay = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId && t.Type == WalletTxnType.HomeAccess && t.Direction == WalletTxnDirection.Debit
                     && t.CreatedAt >= since)
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Credits = g.Sum(t => t.Credits), Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);

        // ── HOME GYM MEMBER IDs: recharges are counted only for members whose wallet belongs to this gym ──
        var homeGymMemberIds = _db.Wallets
            .Where(w => w.GymId == gymId.Value)
            .Select(w => w.MemberId);

        // ── RECHARGE REVENUE: per-day totals of home gym member recharges ──
        var rechargeByDay = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.Direction == WalletTxnDirection.Credit && t.Type == WalletTxnType.RechargeApproved
                     && t.CreatedAt >= since && homeGymMemberIds.Contains(t.MemberId))
            .GroupBy(t => t.CreatedAt.Date)
            .Select(g => new { Date = g.Key, Credits = g.Sum(t => t.Credits), Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync(ct);

        // These sums run in memory over the already grouped days; totalRevenue and accessCount
        // cover access debits only, and recharges are totalled separately.
        var totalRevenue = byDay.Sum(d => d.Credits);
        // The recharge query filters members through homeGymMemberIds, an unexecuted query that
        // Entity Framework folds into the SQL as a subquery over this gym's wallets.
        var walletCreditsCredited = rechargeByDay.Sum(r => r.Credits);
        var totalCount = byDay.Sum(d => d.Count);
        // The gym share uses Math.Round's default round-half-to-even rule, and the wallet share
        // takes the remainder, so the two always add up to totalRevenue: 1005 at 80% gives 804 and
        // 201, and 5 at 50% gives 2.5, rounded to 2, leaving 3.
        var gymShare = (long)Math.Round(totalRevenue * hostPercent / 100.0);
        var walletShare = totalRevenue - gymShare;

        // ── ACCESS ENTRIES: paginated gym access deductions with member names ──
        var accessTotal = await _db.WalletTransactions.AsNoTracking()
            .CountAsync(t => t.GymId == gymId && t.Type == WalletTxnType.HomeAccess
                          && t.Direction == WalletTxnDirection.Debit && t.CreatedAt >= since, ct);

        // Uses the same filter as accessTotal, newest first, paged by skip and take before the
        // join; the inner join with CloudMembers adds FullName and keeps only transactions whose
        // member row exists, and CreatedAt is formatted to the second with a trailing Z.
        var accessTxns = await _db.WalletTransactions.AsNoTracking()
            .Where(t => t.GymId == gymId && t.Type == WalletTxnType.HomeAccess
                     && t.Direction == WalletTxnDirection.Debit && t.CreatedAt >= since)
            .OrderByDescending(t => t.CreatedAt)
            .Skip(skip).Take(take)
            .Join(_db.CloudMembers.AsNoTracking(), t => t.MemberId, m => m.Id, (t, m) => new
            {
                Id           = t.Id,
                MemberId     = t.MemberId,
                MemberName   = m.FullName,
                Credits      = t.Credits,
                BalanceAfter = t.BalanceAfter,
                NoteEn       = t.NoteEn,
                CreatedAt    = t.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            })
            .ToListAsync(ct);

        // byDay and rechargeByDay list only days that have transactions, so empty days are absent
        // rather than zero; transactions.total counts every matching access debit in the window,
        // so skip plus take can be compared with it when paging.
        return Ok(ApiResponse<object>.Success(new
        {
            windowDays = days,
            hostPayoutPercent = hostPercent,
            walletPayoutPercent = walletPercent,
            totalRevenueCredits = totalRevenue,         // gym access entry deductions
            walletCreditsCredited = walletCreditsCredited, // home wallet recharges credited in window
            accessCount = totalCount,
            gymShareCredits = gymShare,
            walletShareCredits = walletShare,
            byDay = byDay.Select(d => new { date = d.Date.ToString("yyyy-MM-dd"), credits = d.Credits, count = d.Count }),
            rechargeByDay = rechargeByDay.Select(r => new { date = r.Date.ToString("yyyy-MM-dd"), credits = r.Credits, count = r.Count }),
            transactions = new
            {
                total     = accessTotal,
                skip      = skip,
                take      = take,
                rows      = accessTxns,
            },
        }));
    }

    private IActionResult R<T>(ApiResponse<T> r) => r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);

    // ────────────────────────────────────────────────────────────────
    // Recharge vouchers — owner-issued codes
    // ────────────────────────────────────────────────────────────────

    /// <summary>GET /vouchers — list all vouchers for the gym. Is Viewer accessible.</summary>
    [HttpGet("vouchers")]
    [Authorize(Roles = "GymOwner,BranchManager,Accountant,Viewer")]
    public async Task<IActionResult> ListVouchers([FromQuery] bool includeUsed = false, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // Vouchers belong to the gym that created them; by default only unused ones are listed,
        // and includeUsed=true adds redeemed vouchers, newest first.
        var q = _db.RechargeVouchers.Where(v => v.CreatedByGymId == gymId.Value);
        if (!includeUsed) q = q.Where(v => !v.IsUsed);
        var list = await q.OrderByDescending(v => v.CreatedAt)
            .Select(v => new RechargeVoucherDto
            {
                Id = v.Id, Code = v.Code, Credits = v.Credits,
                ExpiresAt = v.ExpiresAt, IsUsed = v.IsUsed,
                UsedAt = v.UsedAt, UsedByMemberId = v.UsedByMemberId,
                NoteAr = v.NoteAr, NoteEn = v.NoteEn, CreatedAt = v.CreatedAt,
            }).ToListAsync(ct);
        return Ok(ApiResponse<List<RechargeVoucherDto>>.Success(list));
    }

    /// <summary>POST /vouchers — create a new voucher. GymOwner-only.</summary>
    [HttpPost("vouchers")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> CreateVoucher(
        [FromBody] RechargeVoucherWriteDto dto, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        if (string.IsNullOrWhiteSpace(dto.Code))
            return BadRequest(ApiResponse<object>.Fail("Code is required", 400));
        // Zero or negative credits are refused, so a voucher created here carries at least one
        // credit.
        if (dto.Credits <= 0) return BadRequest(ApiResponse<object>.Fail("Credits must be positive", 400));

        // Reject duplicate code (case-insensitive)
        var code = dto.Code.Trim().ToUpperInvariant();
        // Codes are upper-cased before this check and before storage, and the check covers all
        // gyms, so "abc" conflicts with an "ABC" created here by any gym and gives 409.
        var dup  = await _db.RechargeVouchers.AnyAsync(v => v.Code == code, ct);
        if (dup) return Conflict(ApiResponse<object>.Fail("Voucher code already exists", 409));

        // Usage fields are left at their defaults, and the response reports IsUsed as false
        // directly.
        var voucher = new RechargeVoucher
        {
            Code         = code,
            Credits      = dto.Credits,
            ExpiresAt    = dto.ExpiresAt,
            NoteAr       = dto.NoteAr,
            NoteEn       = dto.NoteEn,
            CreatedByGymId = gymId.Value,
        };
        _db.RechargeVouchers.Add(voucher);
        await _db.SaveChangesAsync(ct);

        return Ok(ApiResponse<RechargeVoucherDto>.Success(new RechargeVoucherDto
        {
            Id = voucher.Id, Code = voucher.Code, Credits = voucher.Credits,
            ExpiresAt = voucher.ExpiresAt, IsUsed = false,
            NoteAr = voucher.NoteAr, NoteEn = voucher.NoteEn,
            CreatedAt = voucher.CreatedAt,
        }, "Voucher created", 201));
    }

    /// <summary>DELETE /vouchers/{id} — delete an unused voucher.</summary>
    [HttpDelete("vouchers/{id:guid}")]
    [Authorize(Roles = "GymOwner")]
    public async Task<IActionResult> DeleteVoucher(Guid id, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // Ownership is checked by CreatedByGymId, so another gym's voucher gets the same 404 as a
        // missing one.
        var v = await _db.RechargeVouchers.FindAsync(new object[] { id }, ct);
        if (v is null || v.CreatedByGymId != gymId.Value)
            return NotFound(ApiResponse<object>.Fail("Voucher not found", 404));
        // A used voucher is refused with 400; an unused one is removed outright, not soft-deleted
        // like service prices.
        if (v.IsUsed) return BadRequest(ApiResponse<object>.Fail("Cannot delete a used voucher", 400));
        _db.RechargeVouchers.Remove(v);
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<bool>.Success(true, "Deleted"));
    }

    // ────────────────────────────────────────────────────────────────
    // Pending recharge requests (cash/card) — gym owner approves
    // ────────────────────────────────────────────────────────────────

    /// <summary>GET /recharge-requests — list gym's recharge requests. Is Viewer accessible.</summary>
    [HttpGet("recharge-requests")]
    [Authorize(Roles = "GymOwner,BranchManager,Accountant,Viewer")]
    public async Task<IActionResult> ListRechargeRequests(
        [FromQuery] string? status, [FromQuery] int take = 50, [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        // Uses the same paging limits as GetRevenue: take from 1 to 200, and skip no lower than 0.
        take = Math.Clamp(take, 1, 200);
        skip = Math.Max(0, skip);
        // RechargeRequest doesn't have GymId directly — go via the gym's wallets.
        var gymWalletIds = _db.Wallets.Where(w => w.GymId == gymId.Value).Select(w => w.Id);
        // gymWalletIds stays a query, so this Contains becomes a subquery, and only requests made
        // against this gym's wallets are listed.
        var q = _db.RechargeRequests.Where(r => gymWalletIds.Contains(r.WalletId));
        // An unrecognised status is ignored, so the list then holds every status instead of an
        // error; names match without regard to case, e.g. "pending" filters to
        // RechargeStatus.Pending.
        if (!string.IsNullOrWhiteSpace(status) &&
            Enum.TryParse<RechargeStatus>(status, true, out var s))
            q = q.Where(r => r.Status == s);

        // Newest first, paged after ordering; Status is sent as its enum name.
        var list = await q.OrderByDescending(r => r.CreatedAt)
            .Skip(skip).Take(take)
            .Select(r => new RechargeRequestAdminDto
            {
                Id = r.Id, MemberId = r.MemberId,
                PaymentMethod = r.PaymentMethod,
                Credits = r.Credits, AmountIqd = r.AmountIqd,
                Status = r.Status.ToString(),
                Reference = r.Reference, ReviewNotes = r.ReviewNotes,
                CreatedAt = r.CreatedAt, ReviewedAt = r.ReviewedAt,
            }).ToListAsync(ct);
        return Ok(ApiResponse<List<RechargeRequestAdminDto>>.Success(list));
    }

    /// <summary>POST /recharge-requests/{id}/approve — credit the wallet immediately.
    /// Is accessible to BranchManager.</summary>
    [HttpPost("recharge-requests/{id:guid}/approve")]
    [Authorize(Roles = "GymOwner,BranchManager")]
    public async Task<IActionResult> ApproveRecharge(
        Guid id, [FromBody] string? notes, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        // The request is found by id first, and then its wallet must belong to the caller's gym,
        // so a request on another gym's wallet gives 404 before its status is checked.
        var req = await _db.RechargeRequests.FindAsync(new object[] { id }, ct);
        if (req is null) return NotFound(ApiResponse<object>.Fail("Request not found", 404));
        var wallet = await _db.Wallets.FirstOrDefaultAsync(w => w.Id == req.WalletId && w.GymId == gymId.Value, ct);
        if (wallet is null) return NotFound(ApiResponse<object>.Fail("Request not found for this gym", 404));
        // Only Pending requests can be approved; a completed or rejected one returns 400 naming
        // its current status.
        if (req.Status != RechargeStatus.Pending)
            return BadRequest(ApiResponse<object>.Fail($"Request is already {req.Status}", 400));

        // Idempotency key derived from the request id — second approve attempt returns
        // alreadyApplied rather than crediting twice.
        var idemp = $"recharge-approve:{req.Id}";
        // Credits the wallet through the service with the request's member and credits, the
        // wallet's gym as home gym, and bilingual notes naming the payment method.
        var txnRes = await _wallet.ApplyTransaction(
            memberId: req.MemberId, homeGymId: wallet.GymId,
            type: WalletTxnType.RechargeApproved, direction: WalletTxnDirection.Credit, credits: req.Credits,
            idempotencyKey: idemp,
            noteAr: $"شحن عبر {req.PaymentMethod}",
            noteEn: $"Recharge via {req.PaymentMethod}",
            ct: ct);
        // On failure the service's response is returned as it is, with its status code, and the
        // request stays Pending, so approval can be tried again.
        if (!txnRes.IsSuccess) return StatusCode(txnRes.StatusCode, txnRes);

        // The request is marked Completed and linked to the wallet transaction only after the
        // credit succeeded; Data is read as non-null because success was just checked.
        req.Status = RechargeStatus.Completed;
        req.ReviewedAt = DateTime.UtcNow;
        req.ReviewNotes = notes;
        req.WalletTransactionId = txnRes.Data!.Id;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new { approved = true, walletTransactionId = txnRes.Data.Id }));
    }

    /// <summary>POST /recharge-requests/{id}/reject — reject a pending recharge request.</summary>
    [HttpPost("recharge-requests/{id:guid}/reject")]
    [Authorize(Roles = "GymOwner,BranchManager")]
    public async Task<IActionResult> RejectRecharge(
        Guid id, [FromBody] string? notes, CancellationToken ct = default)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));

        var req = await _db.RechargeRequests.FindAsync(new object[] { id }, ct);
        if (req is null) return NotFound(ApiResponse<object>.Fail("Request not found", 404));
        var wallet = await _db.Wallets.FirstOrDefaultAsync(w => w.Id == req.WalletId && w.GymId == gymId.Value, ct);
        if (wallet is null) return NotFound(ApiResponse<object>.Fail("Request not found for this gym", 404));
        if (req.Status != RechargeStatus.Pending)
            return BadRequest(ApiResponse<object>.Fail($"Request is already {req.Status}", 400));

        // Uses the same lookup, gym and Pending checks as ApproveRecharge; rejection changes only
        // the request and posts no wallet transaction.
        req.Status = RechargeStatus.Rejected;
        req.ReviewedAt = DateTime.UtcNow;
        req.ReviewNotes = notes;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new { rejected = true }));
    }
}
