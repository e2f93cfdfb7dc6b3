/*
 * Serves the super-admin HTTP API for the credit system: credit packages, member wallets and their
 * transactions, manual adjustments, admin purchases, per-gym service pricing, recharge vouchers
 * and review of recharge requests. Package, wallet, adjustment and purchase endpoints hand their
 * work to IWalletService and pass its ApiResponse through the Result helper, which maps failures
 * to the response's own status code. Pricing, voucher and recharge-request endpoints read and
 * write CloudDb directly. Approving a recharge request first posts a credit transaction through
 * the wallet service and only then marks the request completed, linking it to that transaction.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Every action here shares the base route and requires the SuperAdmin role through the Authorize
/// attribute.
/// </summary>
[ApiController]
[Route("cloud-api/super-admin/credits")]
[Authorize(Roles = "SuperAdmin")]
[TenantScope("super_admin")]
[SwaggerGroup("super-admin")]
public class CreditsController : ControllerBase
{
    /// <summary>
    /// Wallet service used for packages, wallet reads, transactions and purchases; its results
    /// arrive as ApiResponse values and are returned through Result.
    /// </summary>
    private readonly IWalletService _wallet;
    /// <summary>
    /// Used directly for service pricing, vouchers and recharge requests, and for the wallet gym
    /// lookup in AdminPurchase.
    /// </summary>
    private readonly CloudDb _db;

    public CreditsController(IWalletService wallet, CloudDb db)
    {
        _wallet = wallet;
        _db     = db;
    }

    // ---------------- Packages ----------------

    [HttpGet("packages")]
    public async Task<IActionResult> ListPackages([FromQuery] bool includeInactive = true,
        CancellationToken ct = default)
    {
        // includeInactive defaults to true, so admins see inactive packages unless they pass
        // includeInactive=false.
        var r = await _wallet.ListPackages(includeInactive, ct);
        return Result(r);
    }

    [HttpPost("packages")]
    public async Task<IActionResult> CreatePackage([FromBody] CreditPackageWriteDto dto, CancellationToken ct = default)
    {
        var r = await _wallet.CreatePackage(dto, ct);
        return Result(r);
    }

    [HttpPut("packages/{id:guid}")]
    public async Task<IActionResult> UpdatePackage(Guid id, [FromBody] CreditPackageWriteDto dto, CancellationToken ct = default)
    {
        var r = await _wallet.UpdatePackage(id, dto, ct);
        return Result(r);
    }

    [HttpDelete("packages/{id:guid}")]
    public async Task<IActionResult> DeletePackage(Guid id, CancellationToken ct = default)
    {
        var r = await _wallet.DeletePackage(id, ct);
        return Result(r);
    }

    // ---------------- Wallets (observability) ----------------

    [HttpGet("wallets")]
    public async Task<IActionResult> ListWallets([FromQuery] string? q, [FromQuery] int take = 50,
        [FromQuery] int skip = 0, CancellationToken ct = default)
    {
        // take and skip are passed on unchanged, so any bounds on paging are applied by the wallet
        // service, not here.
        var r = await _wallet.ListWallets(q, take, skip, ct);
        return Result(r);
    }

    [HttpGet("wallets/by-member/{memberId:guid}")]
    public async Task<IActionResult> GetWallet(Guid memberId, CancellationToken ct = default)
    {
        var r = await _wallet.GetByMemberId(memberId, ct);
        return Result(r);
    }

    [HttpGet("wallets/by-member/{memberId:guid}/transactions")]
    public async Task<IActionResult> GetTransactions(Guid memberId, [FromQuery] int take = 50,
        [FromQuery] int skip = 0, CancellationToken ct = default)
    {
        var r = await _wallet.GetTransactions(memberId, take, skip, ct);
        return Result(r);
    }

    // ---------------- Manual adjustments (audit trail) ----------------

    [HttpPost("wallets/adjust")]
    public async Task<IActionResult> ManualAdjust([FromBody] ManualWalletAdjustDto dto, CancellationToken ct = default)
    {
        // Credits must be positive; the sign of the adjustment is carried only by Direction, never
        // by a negative amount.
        if (dto.Credits <= 0)
            return BadRequest(ApiResponse<object>.Fail("Credits must be positive", 400));
        if (string.IsNullOrWhiteSpace(dto.IdempotencyKey))
            return BadRequest(ApiResponse<object>.Fail("Idempotency key required", 400));

        // Only "debit", after trimming and case-folding, gives a debit; " Debit " becomes Debit,
        // while null, empty or any other word such as "withdraw" becomes Credit.
        var direction = dto.Direction?.Trim().ToLowerInvariant() == "debit"
            ? WalletTxnDirection.Debit : WalletTxnDirection.Credit;

        // The client-supplied IdempotencyKey is passed through with type Manual, and the free-text
        // Reason is stored as the English note only.
        var r = await _wallet.ApplyTransaction(
            memberId: dto.MemberId,
            homeGymId: dto.HomeGymId,
            type:     WalletTxnType.Manual,
            direction:direction,
            credits:  dto.Credits,
            idempotencyKey: dto.IdempotencyKey,
            noteEn: dto.Reason,
            ct: ct);

        return Result(r);
    }

    [HttpPost("wallets/by-member/{memberId:guid}/purchase")]
    public async Task<IActionResult> AdminPurchase(Guid memberId, [FromBody] PurchaseRequestDto dto,
        [FromQuery] Guid? homeGymId, CancellationToken ct = default)
    {
        // Resolve gym: prefer explicit. Else use existing wallet's gym. Else 400.
        var gymId = homeGymId;
        // Guid.Empty is treated the same as an absent homeGymId, so the member's existing wallet
        // is consulted in both cases.
        if (gymId is null || gymId == Guid.Empty)
        {
            // The cast to Guid? makes a member with no wallet yield null instead of Guid.Empty, so
            // the next check can tell the two apart.
            var existing = await _db.Wallets
                .Where(w => w.MemberId == memberId)
                .Select(w => (Guid?)w.GymId)
                .FirstOrDefaultAsync(ct);
            if (existing is not null) gymId = existing;
        }
        // Example: no homeGymId in the query and no wallet for the member leaves gymId null, so
        // the request fails with 400 before any purchase is attempted.
        if (gymId is null || gymId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("homeGymId is required for new wallets", 400));

        var r = await _wallet.Purchase(memberId, gymId.Value, dto, ct);
        return Result(r);
    }

    // ---------------- Service Pricing ----------------

    [HttpGet("service-pricing")]
    public async Task<IActionResult> ListServicePricing(
        [FromQuery] Guid? gymId, CancellationToken ct = default)
    {
        // Soft-deleted pricing rows are excluded; the gym filter is applied only when a non-empty
        // gymId is given, otherwise every gym's pricing is listed.
        var q = _db.CreditServicePricings.Where(p => !p.IsDeleted).AsQueryable();
        if (gymId.HasValue && gymId.Value != Guid.Empty)
            q = q.Where(p => p.GymId == gymId.Value);

        // Results are ordered by gym and then by service code, and the DTO projection runs inside
        // the database query.
        var list = await q.OrderBy(p => p.GymId).ThenBy(p => p.ServiceCode)
            .Select(p => new CreditServicePricingDto
            {
                Id = p.Id, GymId = p.GymId, ServiceCode = p.ServiceCode,
                NameAr = p.NameAr, NameEn = p.NameEn,
                CreditsPerSession = p.CreditsPerSession,
                EffectiveFrom = p.EffectiveFrom, EffectiveTo = p.EffectiveTo,
                CreatedAt = p.CreatedAt,
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<List<CreditServicePricingDto>>.Success(list));
    }

    [HttpPost("service-pricing")]
    public async Task<IActionResult> CreateServicePricing(
        [FromQuery] Guid gymId, [FromBody] CreditServicePricingWriteDto dto, CancellationToken ct = default)
    {
        // gymId is a non-nullable query parameter, so a missing value binds to Guid.Empty, which
        // is rejected here.
        if (gymId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("gymId is required", 400));
        if (string.IsNullOrWhiteSpace(dto.ServiceCode))
            return BadRequest(ApiResponse<object>.Fail("ServiceCode is required", 400));
        if (dto.CreditsPerSession <= 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerSession must be positive", 400));

        var entity = new CreditServicePricing
        {
            GymId = gymId,
            ServiceCode = dto.ServiceCode.Trim().ToUpperInvariant(),
            NameAr = dto.NameAr,
            NameEn = dto.NameEn,
            CreditsPerSession = dto.CreditsPerSession,
            EffectiveFrom = dto.EffectiveFrom,
            EffectiveTo = dto.EffectiveTo,
        };
        _db.CreditServicePricings.Add(entity);
        await _db.SaveChangesAsync(ct);

        // The response is built from the entity after SaveChangesAsync, so Id and CreatedAt carry
        // whatever values the entity holds once saved.
        return Ok(ApiResponse<CreditServicePricingDto>.Success(new CreditServicePricingDto
        {
            Id = entity.Id, GymId = entity.GymId, ServiceCode = entity.ServiceCode,
            NameAr = entity.NameAr, NameEn = entity.NameEn,
            CreditsPerSession = entity.CreditsPerSession,
            EffectiveFrom = entity.EffectiveFrom, EffectiveTo = entity.EffectiveTo,
            CreatedAt = entity.CreatedAt,
        }, "Created", 201));
    }

    [HttpPut("service-pricing/{id:guid}")]
    public async Task<IActionResult> UpdateServicePricing(
        Guid id, [FromBody] CreditServicePricingWriteDto dto, CancellationToken ct = default)
    {
        var entity = await _db.CreditServicePricings.FindAsync(new object[] { id }, ct);
        if (entity is null)
            return NotFound(ApiResponse<object>.Fail("Not found", 404));
        // The positivity check runs after the lookup, so an unknown id yields 404 even when
        // CreditsPerSession is also invalid.
        if (dto.CreditsPerSession <= 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerSession must be positive", 400));

        // A blank ServiceCode keeps the existing code, but the names, credits and effective dates
        // are overwritten as given, so null names in the body clear them.
        if (!string.IsNullOrWhiteSpace(dto.ServiceCode))
            entity.ServiceCode = dto.ServiceCode.Trim().ToUpperInvariant();
        entity.NameAr = dto.NameAr;
        entity.NameEn = dto.NameEn;
        entity.CreditsPerSession = dto.CreditsPerSession;
        entity.EffectiveFrom = dto.EffectiveFrom;
        entity.EffectiveTo = dto.EffectiveTo;
        // UpdatedAt is set here by hand on every successful update.
        entity.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new { updated = true }, null, 200));
    }

    [HttpDelete("service-pricing/{id:guid}")]
    public async Task<IActionResult> DeleteServicePricing(Guid id, CancellationToken ct = default)
    {
        var entity = await _db.CreditServicePricings.FindAsync(new object[] { id }, ct);
        // A row that is already soft-deleted counts as not found, so deleting the same id twice
        // returns 404 the second time.
        if (entity is null || entity.IsDeleted)
            return NotFound(ApiResponse<object>.Fail("Not found", 404));

        // Soft delete: the row stays in the table with IsDeleted and DeletedAt set, and
        // ListServicePricing skips it.
        entity.IsDeleted = true;
        entity.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<bool>.Success(true, "Deleted", 200));
    }

    // ---------------- Vouchers ----------------

    [HttpGet("vouchers")]
    public async Task<IActionResult> ListVouchers(
        [FromQuery] bool includeUsed = false,
        CancellationToken ct = default)
    {
        var q = _db.RechargeVouchers.AsQueryable();
        // By default only unused vouchers are listed; includeUsed=true returns used ones as well,
        // newest first.
        if (!includeUsed)
            q = q.Where(v => !v.IsUsed);

        var list = await q.OrderByDescending(v => v.CreatedAt)
            .Select(v => new RechargeVoucherDto
            {
                Id = v.Id,
                Code = v.Code,
                Credits = v.Credits,
                ExpiresAt = v.ExpiresAt,
                IsUsed = v.IsUsed,
                UsedAt = v.UsedAt,
                UsedByMemberId = v.UsedByMemberId,
                NoteAr = v.NoteAr,
                NoteEn = v.NoteEn,
                CreatedAt = v.CreatedAt,
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<List<RechargeVoucherDto>>.Success(list));
    }

    [HttpPost("vouchers")]
    public async Task<IActionResult> CreateVoucher(
        [FromBody] RechargeVoucherWriteDto dto,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.Code))
            return BadRequest(ApiResponse<object>.Fail("Code is required", 400));
        if (dto.Credits <= 0)
            return BadRequest(ApiResponse<object>.Fail("Credits must be positive", 400));

        // The code is normalized before the duplicate check, so "abc " and "ABC" count as the same
        // voucher code.
        var code = dto.Code.Trim().ToUpperInvariant();

        // The existence check and the insert are separate database calls, made one after the
        // other.
        var exists = await _db.RechargeVouchers.AnyAsync(v => v.Code == code, ct);
        if (exists)
            return Conflict(ApiResponse<object>.Fail("Voucher code already exists", 409));

        var voucher = new RechargeVoucher
        {
            Code = code,
            Credits = dto.Credits,
            ExpiresAt = dto.ExpiresAt,
            NoteAr = dto.NoteAr,
            NoteEn = dto.NoteEn,
        };
        _db.RechargeVouchers.Add(voucher);
        await _db.SaveChangesAsync(ct);

        return Ok(ApiResponse<RechargeVoucherDto>.Success(new RechargeVoucherDto
        {
            Id = voucher.Id,
            Code = voucher.Code,
            Credits = voucher.Credits,
            ExpiresAt = voucher.ExpiresAt,
            IsUsed = false,
            NoteAr = voucher.NoteAr,
            NoteEn = voucher.NoteEn,
            CreatedAt = voucher.CreatedAt,
        }, "Voucher created", 201));
    }

    [HttpDelete("vouchers/{id:guid}")]
    public async Task<IActionResult> DeleteVoucher(Guid id, CancellationToken ct = default)
    {
        var voucher = await _db.RechargeVouchers.FindAsync(new object[] { id }, ct);
        if (voucher is null)
            return NotFound(ApiResponse<object>.Fail("Voucher not found", 404));

        // Used vouchers cannot be deleted; unused ones are removed from the table outright rather
        // than soft-deleted.
        if (voucher.IsUsed)
            return BadRequest(ApiResponse<object>.Fail("Cannot delete a used voucher", 400));

        _db.RechargeVouchers.Remove(voucher);
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<bool>.Success(true, "Deleted", 200));
    }

    // ---------------- Recharge Requests ----------------

    [HttpGet("recharge-requests")]
    public async Task<IActionResult> ListRechargeRequests(
        [FromQuery] string? status,
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        // Paging is bounded before querying: take=0 becomes 1, take=500 becomes 200, and a
        // negative skip becomes 0.
        take = Math.Clamp(take, 1, 200);
        skip = Math.Max(0, skip);
        var query = _db.RechargeRequests.AsQueryable();
        // The status is matched case-insensitively, e.g. "pending" filters to Pending; a value
        // that does not parse applies no filter, so all requests are returned instead of an error.
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<RechargeStatus>(status, true, out var s))
            query = query.Where(r => r.Status == s);
        var list = await query
            .OrderByDescending(r => r.CreatedAt)
            .Skip(skip).Take(take)
            .Select(r => new RechargeRequestAdminDto
            {
                Id = r.Id,
                MemberId = r.MemberId,
                PaymentMethod = r.PaymentMethod,
                Credits = r.Credits,
                AmountIqd = r.AmountIqd,
                Status = r.Status.ToString(),
                Reference = r.Reference,
                ReviewNotes = r.ReviewNotes,
                CreatedAt = r.CreatedAt,
                ReviewedAt = r.ReviewedAt,
            })
            .ToListAsync(ct);
        return Ok(ApiResponse<List<RechargeRequestAdminDto>>.Success(list));
    }

    /// <summary>
    /// Notes are read from the request body as a single JSON string and may be null.
    /// </summary>
    [HttpPost("recharge-requests/{id:guid}/approve")]
    public async Task<IActionResult> ApproveRecharge(Guid id, [FromBody] string? notes, CancellationToken ct = default)
    {
        var req = await _db.RechargeRequests.FindAsync(new object[] { id }, ct);
        if (req is null) return NotFound(ApiResponse<object>.Fail("Request not found", 404));
        // Only Pending requests can be approved or rejected; any other status returns 400 naming
        // the current status.
        if (req.Status != RechargeStatus.Pending)
            return BadRequest(ApiResponse<object>.Fail($"Request is already {req.Status}", 400));

        // The wallet is found through the request's WalletId, and its GymId is the gym passed to
        // the transaction.
        var wallet = await _db.Wallets.FirstOrDefaultAsync(w => w.Id == req.WalletId, ct);
        if (wallet is null) return BadRequest(ApiResponse<object>.Fail("Wallet not found", 400));

        // The idempotency key is derived from the request id, so every approval attempt on the
        // same request sends the same key to ApplyTransaction.
        var idemKey = $"recharge-approve:{req.Id}";
        var txnRes = await _wallet.ApplyTransaction(
            req.MemberId, wallet.GymId, WalletTxnType.Recharge, WalletTxnDirection.Credit,
            req.Credits, idemKey,
            noteAr: "شحن عبر " + req.PaymentMethod, noteEn: "Recharge via " + req.PaymentMethod,
            ct: ct);

        // If the credit transaction fails, the service's response and status code are returned as
        // they are and the request stays Pending.
        if (!txnRes.IsSuccess) return StatusCode(txnRes.StatusCode, txnRes);

        // The request is marked Completed only after the transaction succeeds, and
        // WalletTransactionId links it to the transaction that credited the wallet.
        req.Status = RechargeStatus.Completed;
        req.ReviewedAt = DateTime.UtcNow;
        req.ReviewNotes = notes;
        req.WalletTransactionId = txnRes.Data!.Id;
        await _db.SaveChangesAsync(ct);

        return Ok(ApiResponse<object>.Success(new { approved = true, txnId = txnRes.Data.Id }, null, 200));
    }

    [HttpPost("recharge-requests/{id:guid}/reject")]
    public async Task<IActionResult> RejectRecharge(Guid id, [FromBody] string? notes, CancellationToken ct = default)
    {
        var req = await _db.RechargeRequests.FindAsync(new object[] { id }, ct);
        if (req is null) return NotFound(ApiResponse<object>.Fail("Request not found", 404));
        if (req.Status != RechargeStatus.Pending)
            return BadRequest(ApiResponse<object>.Fail($"Request is already {req.Status}", 400));

        // Rejection changes only the request's status, review time and notes; the wallet is not
        // touched.
        req.Status = RechargeStatus.Rejected;
        req.ReviewedAt = DateTime.UtcNow;
        req.ReviewNotes = notes;
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<object>.Success(new { rejected = true }, null, 200));
    }

    // ---------------- Helpers ----------------

    private IActionResult Result<T>(ApiResponse<T> r) => !r.IsSuccess
        ? StatusCode(r.StatusCode, r)
        : Ok(r);
}
