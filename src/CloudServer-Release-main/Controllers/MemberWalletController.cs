/*
 * Serves the signed-in member's wallet API. Each member action first resolves the member id and
 * gym id from the current user through CurrentMember and returns 401 when either is missing.
 * Balance, transactions, purchases, day-pass buys and cost previews go to IWalletService or
 * ICreditEngineService, whose response is returned with its own status code. Active day passes,
 * recent recharge requests and access history are read straight from CloudDb and projected into
 * anonymous objects. Balance and Transactions call GetOrCreateWallet before reading, so a member's
 * first call creates the wallet.
 */
using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/member/wallet")]
[Authorize(Roles = "Member")]
[TenantScope("member")]
[SwaggerGroup("gym-owner")]
public class MemberWalletController : ControllerBase
{
    private readonly IWalletService _wallet;
    private readonly ICreditEngineService _engine;
    /// <summary>
    /// Used directly only by the three read endpoints that list day passes, recharge requests and
    /// access logs.
    /// </summary>
    private readonly CloudDb _db;
    private readonly IWebHostEnvironment _environment;
    private readonly IConfiguration _configuration;

    public MemberWalletController(
        IWalletService wallet,
        ICreditEngineService engine,
        CloudDb db,
        IWebHostEnvironment environment,
        IConfiguration configuration)
    {
        _wallet = wallet;
        _engine = engine;
        _db = db;
        _environment = environment;
        _configuration = configuration;
    }

    /// <summary>
    /// Yields a value only when both the member id and the gym id are present, so every caller can
    /// treat null as one missing-identity case.
    /// </summary>
    private (Guid memberId, Guid gymId)? CurrentMember()
    {
        var memberId = CurrentUser.GetMemberId();
        var gymId = CurrentUser.GetGymId();
        if (memberId is null || gymId is null) return null;
        return (memberId.Value, gymId.Value);
    }

    // ════════════════════════════════════════════════════════════════
    //  WALLET / BALANCE
    // ════════════════════════════════════════════════════════════════

    [HttpGet("balance")]
    public async Task<IActionResult> Balance(CancellationToken ct)
    {
        var ctx = CurrentMember();
        // The 401 carries an ApiResponse body, matching the error shape the services return.
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        // Ensure a wallet exists even on first call.
        var wallet = await _wallet.GetOrCreateWallet(ctx.Value.memberId, ctx.Value.gymId, ct);
        // The balance is read by member id alone; the gym id was only needed to create the wallet
        // above.
        var resp = await _wallet.GetByMemberId(ctx.Value.memberId, ct);
        // A failed service response keeps its own status code instead of being mapped to a fixed
        // error.
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    [HttpGet("transactions")]
    public async Task<IActionResult> Transactions(
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        // Ensure a wallet exists so the transactions endpoint has a stable id.
        await _wallet.GetOrCreateWallet(ctx.Value.memberId, ctx.Value.gymId, ct);
        // take and skip go to the service exactly as received, with defaults of 50 and 0.
        var resp = await _wallet.GetTransactions(ctx.Value.memberId, take, skip, ct);
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    [HttpGet("packages")]
    [AllowAnonymous]
    public async Task<IActionResult> Packages(CancellationToken ct)
    {
        // AllowAnonymous lifts the class-level Member role check, so there is no member context
        // here and the same active-only package list is returned to every caller.
        var resp = await _wallet.ListPackages(includeInactive: false, ct);
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    [HttpPost("purchase")]
    public async Task<IActionResult> Purchase([FromBody] PurchaseRequestDto dto, CancellationToken ct)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        // Only the package id is checked here; the rest of the request goes to RequestPurchase as
        // received.
        if (dto.PackageId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("PackageId is required", 400));

        var resp = await _wallet.RequestPurchase(ctx.Value.memberId, ctx.Value.gymId, dto, ct);
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    // ── Day Pass ────────────────────────────────────────────────────

    public class DayPassRequest
    {
        /// <summary>
        /// The gym the pass is for, which can differ from the member's own gym taken from the
        /// claims; both go to PurchaseDayPass.
        /// </summary>
        public Guid GymId { get; set; }
        /// <summary>
        /// A null, empty or whitespace value makes the action build a fallback key.
        /// </summary>
        public string? IdempotencyKey { get; set; }
    }

    [HttpPost("daypass")]
    public async Task<IActionResult> DayPass([FromBody] DayPassRequest req, CancellationToken ct)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        if (req.GymId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("GymId is required", 400));

        // Idempotency: fall back to a per-hour bucket so double-taps from the UI
        // do NOT charge the member twice. A real client should always pass its
        // own idempotency key; this fallback is a defence-in-depth safety net.
        var key = string.IsNullOrWhiteSpace(req.IdempotencyKey)
            ? $"daypass-req:{ctx.Value.memberId}:{req.GymId}:{DateTime.UtcNow:yyyyMMddHH}"
            : req.IdempotencyKey!;

        // Without a client key, taps at 14:05 and 14:55 UTC on the same day produce the same key,
        // with the member id, gym id and an hour stamp ending in 14, while a tap at 15:01 produces
        // a new key, so the fallback only groups repeats inside one UTC hour.
        var resp = await _wallet.PurchaseDayPass(ctx.Value.memberId, ctx.Value.gymId, req.GymId, key, ct);
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    /// <summary>List ACTIVE day-passes for the current member.</summary>
    [HttpGet("daypasses/active")]
    public async Task<IActionResult> ActivePasses(CancellationToken ct)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));

        // Reading the clock once gives the whole query one cutoff; a pass whose ValidUntilUtc
        // equals it exactly is already left out by the strict comparison.
        var now = DateTime.UtcNow;
        // The filter is by member only, so active passes at every gym are listed, with the ones
        // expiring soonest first.
        var rows = await _db.DayPasses
            .Where(d => d.MemberId == ctx.Value.memberId
                        && d.Status == DayPassStatus.Active
                        && d.ValidUntilUtc > now)
            .OrderBy(d => d.ValidUntilUtc)
            .Select(d => new
            {
                id               = d.Id,
                gymId            = d.GymId,
                creditsCharged   = d.CreditsCharged,
                purchasedAt      = d.PurchasedAt,
                validUntilUtc    = d.ValidUntilUtc,
                entryCount       = d.EntryCount,
            })
            .ToListAsync(ct);

        // With no matching passes the response is still a success, holding an empty list.
        return Ok(ApiResponse<object>.Success(rows));
    }

    /// <summary>
    /// Preview of how much credits an access attempt would cost
    /// this member right now.
    /// </summary>
    [HttpPost("compute-cost")]
    public async Task<IActionResult> ComputeCost(
        [FromBody] ComputeCostRequestDto dto,
        CancellationToken ct)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        // The target gym comes from the body, while the member's own gym comes from the claims;
        // the engine receives both.
        if (dto.GymId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("GymId is required", 400));

        var resp = await _engine.ComputeCost(ctx.Value.memberId, ctx.Value.gymId, dto, ct);
        return resp.IsSuccess ? Ok(resp) : StatusCode(resp.StatusCode, resp);
    }

    // ════════════════════════════════════════════════════════════════
    //  RECHARGE  (member → cloud wallet credit)
    // ════════════════════════════════════════════════════════════════

    [HttpGet("recharge/pending")]
    public async Task<IActionResult> PendingRecharges(CancellationToken ct)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));

        // Returns the member's 20 most recent recharge requests of any status, newest first, with
        // the status sent as its enum name.
        var rows = await _db.RechargeRequests
            .Where(r => r.MemberId == ctx.Value.memberId)
            .OrderByDescending(r => r.CreatedAt)
            .Take(20)
            .Select(r => new
            {
                id             = r.Id,
                paymentMethod  = r.PaymentMethod,
                credits        = r.Credits,
                amountIqd      = r.AmountIqd,
                status         = r.Status.ToString(),
                reference      = r.Reference,
                reviewNotes    = r.ReviewNotes,
                createdAt      = r.CreatedAt,
                reviewedAt     = r.ReviewedAt,
            })
            .ToListAsync(ct);

        return Ok(ApiResponse<object>.Success(rows));
    }

    // ════════════════════════════════════════════════════════════════
    //  FULL ACCESS HISTORY
    // ════════════════════════════════════════════════════════════════

    [HttpGet("access-history")]
    public async Task<IActionResult> AccessHistory(
        [FromQuery] int take = 100, [FromQuery] int skip = 0,
        CancellationToken ct = default)
    {
        var ctx = CurrentMember();
        if (ctx is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));

        // Skip and Take count log rows before the join with Gyms, and the inner join drops logs
        // whose GymId has no matching gym. With take 100, skip 0 and three such logs in the page,
        // only 97 rows come back.
        var raw = await _db.CloudAccessLogs
            .Where(l => l.MemberId == ctx.Value.memberId)
            .OrderByDescending(l => l.At)
            .Skip(skip).Take(take)
            .Join(_db.Gyms,
                log => log.GymId,
                gym => gym.Id,
                (log, gym) => new
                {
                    id       = log.Id,
                    gymId    = log.GymId,
                    gymName  = gym.Name,
                    at       = log.At,
                    outcome  = log.Outcome,
                    reason   = log.Reason,
                })
            .ToListAsync(ct);

        return Ok(ApiResponse<object>.Success(raw));
    }
}
