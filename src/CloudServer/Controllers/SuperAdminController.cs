/*
 * Exposes the SuperAdmin HTTP endpoints under cloud-api/super-admin. Most actions are one-line
 * forwards to ISuperAdminService, ISuperAdminExtras or IAuthService, and each returned ApiResponse
 * goes through Result, which turns it into an HTTP status. A few actions use CloudDb directly:
 * orphaned-subscription listing, per-gym access pricing reads and upserts, and ProvisionGym.
 * ProvisionGym opens a database transaction, optionally checks a source version request through
 * VersionRequestProvisioning, and validates the plan and owner. It then creates the gym, main
 * branch, tenant settings, owner user and subscription in that order, links the result to the
 * request and commits.
 */
using System.Linq;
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

/// <summary>Licensing administration for the SuperAdmin role.</summary>
[ApiController]
[Route("cloud-api/super-admin")]
[Authorize(Roles = "SuperAdmin")]
[TenantScope("super_admin")]
[SwaggerGroup("super-admin")]
public class SuperAdminController : ControllerBase
{
    private readonly ISuperAdminService _svc;
    private readonly IAuthService _authSvc;
    private readonly ISuperAdminExtras _extras;
    /// <summary>
    /// Used directly only by ProvisionGym's transaction, OrphanSubscriptions and the pricing
    /// endpoints; every other action reaches data through the injected services.
    /// </summary>
    private readonly CloudDb _db;

    public SuperAdminController(
        ISuperAdminService svc,
        IAuthService authSvc,
        ISuperAdminExtras extras,
        CloudDb db)
    {
        _svc = svc; _authSvc = authSvc; _extras = extras;
        _db = db;
    }

    [HttpGet("dashboard")]
    public async Task<IActionResult> Dashboard() => Result(await _svc.Dashboard());

    /// <summary>
    /// The optional search text q is passed to the service unchanged, including null when absent.
    /// </summary>
    [HttpGet("gyms")]
    public async Task<IActionResult> ListGyms([FromQuery] string? q) => Result(await _svc.ListGyms(q));

    [HttpGet("gyms/pending-review")]
    public async Task<IActionResult> ListPendingReview() => Result(await _svc.ListPendingReview());

    [HttpGet("gyms/pending-review/count")]
    public async Task<IActionResult> PendingReviewCount() => Result(await _svc.PendingReviewCount());

    [HttpPost("gyms/{id:guid}/approve")]
    public async Task<IActionResult> ApproveGym(Guid id, [FromBody] GymApproveDto dto) => Result(await _svc.ApproveGym(id, dto));

    [HttpPost("gyms/{id:guid}/reject")]
    public async Task<IActionResult> RejectGym(Guid id, [FromBody] GymRejectDto dto) => Result(await _svc.RejectGym(id, dto));

    [HttpPost("gyms")]
    public async Task<IActionResult> CreateGym([FromBody] GymCreateDto dto) => Result(await _svc.CreateGym(dto));

    /// <summary>
    /// Atomically provisions a gym end-to-end:
    /// gym record + main branch + tenant settings + owner user + subscription.
    /// </summary>
    [HttpPost("gyms/provision")]
    public async Task<IActionResult> ProvisionGym([FromBody] GymProvisionDto dto)
    {
        // The transaction is opened before the source request is loaded, so that read and every
        // later write through _db share it. await using disposes it on every return path, and any
        // return before CommitAsync leaves its changes uncommitted.
        await using var transaction = await _db.Database.BeginTransactionAsync();

        // Both stay null when no source request is supplied; Link later needs both, so they are
        // filled together inside the block below.
        VersionRequestProvisioning.Lead? lead = null;
        string? requestHash = null;
        if (dto.SourceRequestId is { } sourceId)
        {
            // A source request needs a non-empty id and a version of at least 1; for example,
            // version 0 or a missing version returns 400 before anything is loaded.
            if (sourceId == Guid.Empty || dto.SourceRequestVersion is null or < 1)
                return BadRequest(ApiResponse<object>.Fail("اختر طلبًا وإصداره الحالي.", 400));
            // Loads the request through VersionRequestProvisioning.Lock inside the open
            // transaction; a null result means the id matches nothing and yields 404.
            lead = await VersionRequestProvisioning.Lock(_db, sourceId);
            if (lead is null)
                return NotFound(ApiResponse<object>.Fail("طلب النسخة غير موجود.", 404));
            // The hash covers the whole provisioning DTO, so a retry can be compared with whatever
            // a previous successful run stored on the request.
            requestHash = VersionRequestProvisioning.Hash(dto);
            // If the request already has a stored result, nothing new is created. A matching hash
            // replays the stored result with 200, making a retried call idempotent. A different
            // hash returns 409 because the request was provisioned with other data.
            if (lead.Result is not null)
            {
                if (lead.Hash != requestHash)
                    return Conflict(ApiResponse<object>.Fail("تم تجهيز هذا الطلب ببيانات أخرى؛ افتح النادي المرتبط.", 409));
                return Ok(ApiResponse<GymProvisionResultDto>.Success(
                    VersionRequestProvisioning.Replay(lead), "الصالة مجهزة بالفعل."));
            }
            // The caller must send the version it last saw; for example, sending 2 when the
            // request is at 3, or any call on a Closed request, returns 409.
            if (lead.Version != dto.SourceRequestVersion || lead.Status is "Closed")
                return Conflict(ApiResponse<object>.Fail("الطلب مغلق أو تم تعديله؛ حدّثه قبل التجهيز.", 409));
        }

        // Applies with or without a source request. EndsAt must be strictly after the current UTC
        // time, so a past or present instant is rejected.
        if (dto.PlanId == Guid.Empty || dto.EndsAt <= DateTime.UtcNow)
            return BadRequest(ApiResponse<object>.Fail("اختر خطة وتاريخ انتهاء مستقبلي.", 400));
        // Only the exact role string GymOwner is accepted here.
        if (dto.Owner.Role != "GymOwner")
            return BadRequest(ApiResponse<object>.Fail("يجب إنشاء مالك للصالة.", 400));

        // Email uniqueness is checked against NormalizedEmail using the upper-cased input, and a
        // match returns 409 before any gym is created.
        if (await _db.Users.AnyAsync(u => u.NormalizedEmail == dto.Owner.Email.ToUpper()))
            return Conflict(ApiResponse<object>.Fail("البريد الإلكتروني مستخدم بالفعل.", 409));

        // The plan must exist, be active and not be soft-deleted; otherwise the request stops with
        // 400.
        if (!await _db.SubscriptionPlans.AnyAsync(p => p.Id == dto.PlanId && p.IsActive && !p.IsDeleted))
            return BadRequest(ApiResponse<object>.Fail("الخطة غير متاحة.", 400));

        var gym = await _svc.CreateGym(dto.Gym);
        // A failed gym creation is returned with the service's own status code and response body.
        if (!gym.IsSuccess || gym.Data == null) return StatusCode(gym.StatusCode, gym);

        // Every provisioned gym gets one active branch with a fixed main-branch name, keyed to the
        // id of the gym just created.
        _db.GymBranches.Add(new GymBranch
        {
            GymId    = gym.Data.Id,
            Name     = "الفرع الرئيسي",
            IsActive = true,
        });

        // Tenant settings take the created gym's name and the DTO's contact phone, with the
        // timezone fixed to Asia/Baghdad.
        _db.TenantSettings.Add(new TenantSettings
        {
            GymId = gym.Data.Id,
            NameOverride = gym.Data.Name,
            PhoneNumber = dto.Gym.ContactPhone,
            Timezone = "Asia/Baghdad",
        });

        // Persists the branch and settings inside the transaction before the owner user is
        // created; if a later step fails, these rows are never committed.
        await _db.SaveChangesAsync();

        // Creates the owner with the same AuthService call used by the standalone owner-user
        // endpoint, bound to the new gym id.
        var owner = await _authSvc.CreateOwnerUser(gym.Data.Id, dto.Owner);
        if (!owner.IsSuccess || owner.Data == null) return StatusCode(owner.StatusCode, owner);

        // The subscription starts now and ends at the validated EndsAt, with an amount of 0 in
        // IQD.
        var sub = await _svc.CreateSubscription(new SubscriptionCreateDto
        {
            GymId    = gym.Data.Id,
            PlanId   = dto.PlanId,
            StartsAt = DateTime.UtcNow,
            EndsAt   = dto.EndsAt,
            Amount   = 0,
            Currency = "IQD",
        });
        if (!sub.IsSuccess || sub.Data == null) return StatusCode(sub.StatusCode, sub);

        var provisioned = new GymProvisionResultDto
        {
            Gym = gym.Data, Owner = owner.Data, Subscription = sub.Data,
        };
        // Runs only when a source request was supplied. In that case SourceRequestId has a value
        // and requestHash was set, so the null-forgiving operators hold. Link stores the result
        // and hash that later retries are compared against.
        if (lead is not null)
            await VersionRequestProvisioning.Link(
                _db, dto.SourceRequestId!.Value, lead, requestHash!, provisioned);

        // Reached only after every step has succeeded; this is the one point where the whole
        // provisioning becomes visible.
        await transaction.CommitAsync();

        // Returns 201 directly rather than through Result, which would turn success into 200.
        return StatusCode(StatusCodes.Status201Created, ApiResponse<GymProvisionResultDto>.Success(
            provisioned, "تم تجهيز الصالة وحساب المالك والاشتراك.", 201));
    }

    [HttpPut("gyms/{id:guid}")]
    public async Task<IActionResult> UpdateGym(Guid id, [FromBody] GymUpdateDto dto) => Result(await _svc.UpdateGym(id, dto));

    [HttpDelete("gyms/{id:guid}")]
    public async Task<IActionResult> DeleteGym(Guid id) => Result(await _svc.DeleteGym(id));

    [HttpGet("gyms/{gymId:guid}/branches")]
    public async Task<IActionResult> ListBranches(Guid gymId) => Result(await _svc.ListBranches(gymId));

    [HttpPost("branches")]
    public async Task<IActionResult> CreateBranch([FromBody] BranchCreateDto dto) => Result(await _svc.CreateBranch(dto));

    [HttpPut("branches/{id:guid}")]
    public async Task<IActionResult> UpdateBranch(Guid id, [FromBody] BranchUpdateDto dto) => Result(await _svc.UpdateBranch(id, dto));

    /// <summary>
    /// gymId is optional; null is passed through to the extras service as-is.
    /// </summary>
    [HttpGet("owner-users")]
    public async Task<IActionResult> ListOwnerUsers([FromQuery] Guid? gymId) => Result(await _extras.ListOwnerUsers(gymId));

    [HttpGet("owner-users/{id:guid}")]
    public async Task<IActionResult> GetOwnerUser(Guid id) => Result(await _extras.GetOwnerUser(id));

    /// <summary>
    /// Creates an owner user outside any controller transaction, unlike the owner creation inside
    /// ProvisionGym.
    /// </summary>
    [HttpPost("gyms/{gymId:guid}/owner-users")]
    public async Task<IActionResult> CreateOwnerUser(Guid gymId, [FromBody] CreateOwnerUserRequest dto)
        => Result(await _authSvc.CreateOwnerUser(gymId, dto));

    [HttpPut("owner-users/{id:guid}")]
    public async Task<IActionResult> UpdateOwnerUser(Guid id, [FromBody] OwnerUserUpdateDto dto)
        => Result(await _extras.UpdateOwnerUser(id, dto));

    [HttpDelete("owner-users/{id:guid}")]
    public async Task<IActionResult> DeleteOwnerUser(Guid id) => Result(await _extras.DeleteOwnerUser(id));

    [HttpDelete("branches/{id:guid}")]
    public async Task<IActionResult> DeleteBranch(Guid id) => Result(await _svc.DeleteBranch(id));

    [HttpGet("plans")]
    public async Task<IActionResult> ListPlans() => Result(await _svc.ListPlans());

    [HttpPost("plans")]
    public async Task<IActionResult> CreatePlan([FromBody] PlanCreateDto dto) => Result(await _svc.CreatePlan(dto));

    [HttpPut("plans/{id:guid}")]
    public async Task<IActionResult> UpdatePlan(Guid id, [FromBody] PlanUpdateDto dto) => Result(await _svc.UpdatePlan(id, dto));

    [HttpDelete("plans/{id:guid}")]
    public async Task<IActionResult> DeletePlan(Guid id) => Result(await _svc.DeletePlan(id));

    [HttpGet("subscriptions")]
    public async Task<IActionResult> ListSubscriptions([FromQuery] Guid? gymId) => Result(await _svc.ListSubscriptions(gymId));

    // Diagnostic — surfaces subscriptions whose gym was soft-deleted (orphans).
    // Returns an empty list when no orphans exist.
    [HttpGet("subscriptions/orphans")]
    public async Task<IActionResult> OrphanSubscriptions(CancellationToken ct = default)
    {
        // Selects live subscriptions whose gym is soft-deleted, read without change tracking and
        // projected to an anonymous shape. Status is converted to its enum name.
        var q = _db.Subscriptions.AsNoTracking()
            .Where(s => !s.IsDeleted && s.Gym.IsDeleted)
            .Select(s => new
            {
                subscriptionId = s.Id,
                gymId          = s.GymId,
                gymName        = s.Gym.Name,
                status         = s.Status.ToString(),
                isTrial        = s.IsTrial,
                startsAt       = s.StartsAt,
                endsAt         = s.EndsAt,
                amount         = s.Amount,
                currency       = s.Currency,
            });

        // Newest start date first; the cancellation token is passed to the query.
        var rows = await q.OrderByDescending(s => s.startsAt).ToListAsync(ct);
        // The payload always carries the count and the rows, and only the message changes; for
        // example, three rows give the text "3 orphaned subscription(s) found".
        return Ok(ApiResponse<object>.Success(new { count = rows.Count, rows },
            rows.Count == 0
                ? "No orphaned subscriptions found."
                : $"{rows.Count} orphaned subscription(s) found — linked gyms are soft-deleted."));
    }

    [HttpPost("subscriptions")]
    public async Task<IActionResult> CreateSubscription([FromBody] SubscriptionCreateDto dto) => Result(await _svc.CreateSubscription(dto));

    [HttpPost("subscriptions/{id:guid}/renew")]
    public async Task<IActionResult> Renew(
        Guid id,
        [FromBody] SubscriptionRenewDto dto) =>
        Result(await _svc.Renew(id, dto));

    [HttpPost("subscriptions/{id:guid}/suspend")]
    public async Task<IActionResult> Suspend(Guid id, [FromBody] SubscriptionSuspendDto dto) => Result(await _svc.Suspend(id, dto));

    [HttpPost("subscriptions/{id:guid}/reactivate")]
    public async Task<IActionResult> Reactivate(Guid id) => Result(await _svc.Reactivate(id));

    [HttpPost("subscriptions/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id) => Result(await _svc.Cancel(id));

    [HttpPost("activation-codes")]
    public async Task<IActionResult> CreateCode([FromBody] ActivationCodeCreateDto dto) => Result(await _svc.CreateActivationCode(dto));

    [HttpGet("gyms/{gymId:guid}/activation-codes")]
    public async Task<IActionResult> ListCodes(Guid gymId) => Result(await _svc.ListActivationCodes(gymId));

    [HttpPost("activation-codes/{id:guid}/revoke")]
    public async Task<IActionResult> RevokeCode(Guid id) => Result(await _svc.RevokeActivationCode(id));

    /// <summary>
    /// Resets the installation's binding through the service; what gets cleared depends on
    /// ResetForRebind.
    /// </summary>
    [HttpPost("installations/{installationId:guid}/reset-rebind")]
    public async Task<IActionResult> ResetRebind(Guid installationId) => Result(await _svc.ResetForRebind(installationId));

    [HttpGet("installations")]
    public async Task<IActionResult> ListInstallations([FromQuery] Guid? gymId) => Result(await _svc.ListInstallations(gymId));

    [HttpGet("installations/{id:guid}")]
    public async Task<IActionResult> GetInstallation(Guid id) => Result(await _svc.GetInstallation(id));

    /// <summary>
    /// take is optional and passed to the extras service unchanged.
    /// </summary>
    [HttpGet("installations/{id:guid}/validations")]
    public async Task<IActionResult> ValidationHistory(Guid id, [FromQuery] int? take) => Result(await _extras.ListValidations(id, take));

    [HttpGet("devices")]
    public async Task<IActionResult> Devices([FromQuery] Guid? gymId, [FromQuery] Guid? installationId) => Result(await _extras.ListDevices(gymId, installationId));

    /// <summary>
    /// Both filters and take are optional and forwarded as given.
    /// </summary>
    [HttpGet("license-events")]
    public async Task<IActionResult> LicenseEvents([FromQuery] Guid? gymId, [FromQuery] Guid? installationId, [FromQuery] int? take)
        => Result(await _extras.ListLicenseEvents(gymId, installationId, take));

    [HttpGet("audit-logs")]
    public async Task<IActionResult> AuditLogs([FromQuery] Guid? gymId, [FromQuery] int? take) => Result(await _extras.ListAuditLogs(gymId, take));

    // ── Owner-user permissions (Admin feature toggles for a gym owner user) ──

    [HttpGet("owner-users/{id:guid}/permissions")]
    public async Task<IActionResult> GetOwnerUserPermissions(Guid id)
        => Result(await _extras.GetOwnerUserPermissions(id));

    /// <summary>
    /// The request body is forwarded whole; the extras service decides how the permissions are
    /// applied.
    /// </summary>
    [HttpPut("owner-users/{id:guid}/permissions")]
    public async Task<IActionResult> SetOwnerUserPermissions(Guid id, [FromBody] AdminSetUserFeaturePermissionsRequest req)
        => Result(await _extras.SetOwnerUserPermissions(id, req));

    // ── Payment requests oversight ──
    // Lists payment requests across gyms, optionally filtered by gym and status.
    [HttpGet("payment-requests")]
    public async Task<IActionResult> ListPaymentRequests(
        [FromQuery] Guid? gymId,
        [FromQuery] string? status)
        => Result(await _svc.ListAllPaymentRequests(gymId, status));

    /// <summary>
    /// Whether the review approves or rejects is carried in the DTO and decided by the service.
    /// </summary>
    [HttpPost("payment-requests/{id:guid}/review")]
    public async Task<IActionResult> ReviewPaymentRequest(
        Guid id, [FromBody] PaymentRequestReviewDto dto)
        => Result(await _svc.ReviewPaymentRequest(id, dto));

    // ── Access pricing (per-gym) ──
    // Sets the cost in credits per entry, the optional peak-hour price,
    // and the host's payout percentage.

    [HttpGet("gyms/{gymId:guid}/pricing")]
    public async Task<IActionResult> GetGymPricing(Guid gymId, CancellationToken ct = default)
    {
        // At most one pricing row per gym is read here; FirstOrDefault takes the first match.
        var p = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        // A gym with no pricing row still gets 200, with a default DTO: empty Id, 0 credits per
        // entry, network access off and an 80 percent host payout.
        if (p is null)
            return Ok(ApiResponse<GymAccessPricingDto>.Success(
                new GymAccessPricingDto { Id = Guid.Empty, GymId = gymId,
                    CreditsPerEntry = 0, AllowsNetworkAccess = false,
                    HostPayoutPercent = 80 }, "No pricing configured yet"));
        return Ok(ApiResponse<GymAccessPricingDto>.Success(MapPricing(p)));
    }

    [HttpPut("gyms/{gymId:guid}/pricing")]
    public async Task<IActionResult> UpsertGymPricing(Guid gymId, [FromBody] GymAccessPricingWriteDto dto, CancellationToken ct = default)
    {
        // CreditsPerEntry must be zero or more; for example, -1 returns 400.
        if (dto.CreditsPerEntry < 0)
            return BadRequest(ApiResponse<object>.Fail("CreditsPerEntry cannot be negative", 400));
        // The payout range is inclusive: 0 and 100 pass, while 101 or -5 return 400.
        if (dto.HostPayoutPercent is < 0 or > 100)
            return BadRequest(ApiResponse<object>.Fail("HostPayoutPercent must be 0..100", 400));

        // Upserts by looking up the gym's row and adding a new tracked entity when none exists.
        // The field assignments below then apply to either case.
        var p = await _db.GymAccessPricings.FirstOrDefaultAsync(x => x.GymId == gymId, ct);
        if (p is null)
        {
            p = new CloudGymAccessPricing { GymId = gymId };
            _db.GymAccessPricings.Add(p);
        }
        // Every field is overwritten from the DTO, so the PUT replaces the whole pricing row
        // rather than merging with stored values.
        p.CreditsPerEntry           = dto.CreditsPerEntry;
        p.PeakCreditsPerEntry       = dto.PeakCreditsPerEntry;
        p.PeakStartLocal            = dto.PeakStartLocal;
        p.PeakEndLocal              = dto.PeakEndLocal;
        p.DayPassCredits            = dto.DayPassCredits;
        p.AllowsNetworkAccess       = dto.AllowsNetworkAccess;
        p.MaxNetworkVisitorsPerDay  = dto.MaxNetworkVisitorsPerDay;
        p.HostPayoutPercent         = dto.HostPayoutPercent;
        p.Timezone                  = dto.Timezone;
        // UpdatedAt is stamped with UTC time on both insert and update.
        p.UpdatedAt = DateTime.UtcNow;
        // One save covers both the insert and the update path; the response is mapped from the
        // saved entity.
        await _db.SaveChangesAsync(ct);
        return Ok(ApiResponse<GymAccessPricingDto>.Success(MapPricing(p), "Pricing updated"));
    }

    /// <summary>
    /// Field-for-field copy shared by the GET and PUT pricing endpoints, so both return the same
    /// shape.
    /// </summary>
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
        Timezone                 = p.Timezone,
    };

    /// <summary>
    /// Turns a service ApiResponse into an HTTP result. On failure the response's own StatusCode is
    /// used, with the full response as the body. On success it is always 200, even if the service
    /// reported 201.
    /// </summary>
    private IActionResult Result<T>(ApiResponse<T> r)
    {
        if (!r.IsSuccess) return StatusCode(r.StatusCode, r);
        return Ok(r);
    }
}
