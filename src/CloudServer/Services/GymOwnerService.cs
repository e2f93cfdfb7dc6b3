/*
 * Serves a gym owner's portal, reading and editing data for the gym named by the caller's gym
 * scope. Nearly every query filters on the GymId property, which is re-read from the current user
 * each time. Most list and read calls are no-tracking projections into DTOs. Write paths load or
 * add entities, save them with one SaveChangesAsync call, and then write an audit entry, so the
 * audit runs only after a successful save. Member edits also queue a sync item for the member's
 * installation, and payment submissions raise a super-admin notification in the same save.
 */
using Newtonsoft.Json;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CloudServer.Services;

public class GymOwnerService : IGymOwnerService
{
    private readonly CloudDb _db;
    private readonly IAuditService _audit;
    /// <summary>
    /// Holds only whether a Stripe secret was found, never the secret itself; GetSubscription
    /// reports it to the client.
    /// </summary>
    private readonly bool _stripeConfigured;

    public GymOwnerService(CloudDb db, IAuditService audit, IConfiguration cfg)
    {
        _db = db;
        _audit = audit;
        // The environment variable wins over configuration; config is used only when the variable
        // is absent (null), and a blank value from either source leaves Stripe unconfigured.
        var secret = Environment.GetEnvironmentVariable("STRIPE_SECRET_KEY") ?? cfg["Stripe:SecretKey"];
        _stripeConfigured = !string.IsNullOrWhiteSpace(secret);
    }

    /// <summary>
    /// Each read calls CurrentUser.GetGymId again, so methods that use it many times resolve the
    /// scope repeatedly; a caller without gym scope gets InvalidOperationException rather than a
    /// Fail response.
    /// </summary>
    private Guid GymId => CurrentUser.GetGymId()
        ?? throw new InvalidOperationException("Missing gym scope");

    public async Task<ApiResponse<OwnerDashboardDto>> Dashboard()
    {
        // A missing gym yields 404 before any counting queries run.
        var gym = await _db.Gyms.AsNoTracking().FirstOrDefaultAsync(g => g.Id == GymId);
        if (gym == null) return ApiResponse<OwnerDashboardDto>.Fail("Gym not found", 404);
        // Midnight UTC of the current day; an installation counts as online if it was seen since
        // then, so at 23:50 UTC one last seen at 00:05 still counts.
        var todayStart = DateTime.UtcNow.Date;
        // Takes the newest subscription by creation time, whatever its status, so an expired or
        // cancelled one can still populate the dashboard fields.
        var sub = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.GymId == GymId)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();
        var dto = new OwnerDashboardDto
        {
            GymName = gym.Name,
            Branches = await _db.GymBranches.CountAsync(b => b.GymId == GymId && !b.IsDeleted)
        };
        dto.Installations = await _db.Installations.CountAsync(i => i.GymId == GymId);
        dto.InstallationsOnline = await _db.Installations.CountAsync(i =>
            i.GymId == GymId && i.LastSeenAt >= todayStart);

        dto.Members = await _db.CloudMembers.CountAsync(m => m.GymId == GymId && !m.IsDeleted);
        // Devices have no gym column of their own here, so the filter goes through the owning
        // installation's GymId.
        dto.DevicesTotal = await _db.InstallationDevices.CountAsync(d => d.Installation!.GymId == GymId);
        // Unlike installations, device liveness comes from the stored IsOnline flag, not a time
        // window.
        dto.DevicesOnline = await _db.InstallationDevices.CountAsync(d =>
            d.Installation!.GymId == GymId && d.IsOnline);

        // Both fields stay null when the gym has never had a subscription.
        dto.SubscriptionEndsAt = sub?.EndsAt;
        dto.SubscriptionStatus = sub?.Status.ToString();

        dto.UnreadNotifications = await _db.OwnerNotifications
            .CountAsync(n => n.GymId == GymId && !n.IsRead);

        return ApiResponse<OwnerDashboardDto>.Success(dto);
    }

    public async Task<ApiResponse<OwnerSubscriptionDto>> GetSubscription()
    {
        // Picks the most recently created subscription with its plan loaded; status is not
        // checked, so this can differ from the plan GetActivePlanAsync returns.
        var sub = await _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan)
            .Where(s => s.GymId == GymId)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync();

        if (sub == null)
        {
            // Fall back to gym's default plan if exists
            var gym = await _db.Gyms.AsNoTracking()
                .Include(g => g.ActivePlan)
                .FirstOrDefaultAsync(g => g.Id == GymId);
            // With neither a subscription nor an active plan, the response carries only the Stripe
            // flag and default values elsewhere.
            if (gym?.ActivePlan == null)
                return ApiResponse<OwnerSubscriptionDto>.Success(new OwnerSubscriptionDto
                {
                    IsStripeConfigured = _stripeConfigured
                });

            var plan = gym.ActivePlan;
            // The fallback has no subscription id, dates, status or amount, only plan limits and
            // flags.
            return ApiResponse<OwnerSubscriptionDto>.Success(new OwnerSubscriptionDto
            {
                PlanCode = plan.Code,
                PlanName = plan.Name,
                IsStripeConfigured = _stripeConfigured,
                MaxBranches = plan.MaxBranches,
                MaxInstallations = plan.MaxInstallations,
                MaxMembers = plan.MaxMembers,
                MaxDevices = plan.MaxDevices,
                MaxOwnerUsers = plan.MaxOwnerUsers,
                FeatureFlags = JsonConvert.DeserializeObject<List<string>>(plan.FeatureFlagsJson) ?? new()
            });
        }

        var p = sub.Plan;
        return ApiResponse<OwnerSubscriptionDto>.Success(new OwnerSubscriptionDto
        {
            SubscriptionId = sub.Id,
            PlanCode = p.Code,
            PlanName = p.Name,
            StartsAt = sub.StartsAt,
            EndsAt = sub.EndsAt,
            Status = sub.Status.ToString(),
            Amount = sub.Amount,
            Currency = sub.Currency,
            IsStripeConfigured = _stripeConfigured,
            MaxBranches = p.MaxBranches,
            MaxInstallations = p.MaxInstallations,
            MaxMembers = p.MaxMembers,
            MaxDevices = p.MaxDevices,
            MaxOwnerUsers = p.MaxOwnerUsers,
            FeatureFlags = JsonConvert.DeserializeObject<List<string>>(p.FeatureFlagsJson) ?? new()
        });
    }


    public async Task<ApiResponse<List<InvoiceDto>>> ListInvoices()
    {
        // Newest invoices first; status is sent as the enum's name string.
        var items = await _db.Invoices.AsNoTracking()
            .Where(i => i.GymId == GymId)
            .OrderByDescending(i => i.IssuedAt)
            .Select(i => new InvoiceDto
            {
                Id = i.Id,
                GymId = i.GymId,
                SubscriptionId = i.SubscriptionId,
                Number = i.Number,
                IssuedAt = i.IssuedAt,
                PaidAt = i.PaidAt,
                Amount = i.Amount,
                Currency = i.Currency,
                Status = i.Status.ToString(),
                Notes = i.Notes,
                StripeSessionId = i.StripeSessionId,
                PaymentSource = i.PaymentSource
            })
            .ToListAsync();
        return ApiResponse<List<InvoiceDto>>.Success(items);
    }

    /// <summary>
    /// Scopes by the gymId argument rather than the caller's GymId property, so it works without a
    /// current-user gym scope; a mismatched gym and invoice pair returns null, not an error.
    /// </summary>
    public async Task<InvoiceReceiptDto?> GetInvoiceForReceipt(Guid gymId, Guid invoiceId)
    {
        var inv = await _db.Invoices.AsNoTracking()
            .Include(i => i.Gym)
            .Include(i => i.Subscription).ThenInclude(s => s!.Plan)
            .FirstOrDefaultAsync(i => i.Id == invoiceId && i.GymId == gymId);
        if (inv == null) return null;
        return new InvoiceReceiptDto
        {
            Number = inv.Number,
            GymName = inv.Gym?.Name ?? gymId.ToString(),
            PlanName = inv.Subscription?.Plan?.Name ?? "—",
            IssuedAt = inv.IssuedAt,
            PaidAt = inv.PaidAt,
            Amount = inv.Amount,
            Currency = inv.Currency,
            Status = inv.Status.ToString(),
            PaymentSource = inv.PaymentSource
        };
    }

    public async Task<ApiResponse<List<PaymentRequestDto>>> ListPaymentRequests()
    {
        // Newest requests first; each row is shaped by MapPay, the same mapping
        // SubmitPaymentRequest returns.
        var items = await _db.PaymentRequests.AsNoTracking()
            .Where(p => p.GymId == GymId)
            .OrderByDescending(p => p.CreatedAt)
            .Select(p => MapPay(p))
            .ToListAsync();
        return ApiResponse<List<PaymentRequestDto>>.Success(items);
    }

    public async Task<ApiResponse<PaymentRequestDto>> SubmitPaymentRequest(PaymentRequestSubmitDto dto)
    {
        // Status, review fields and CreatedAt are not set here and keep whatever the entity
        // defaults to.
        var p = new PaymentRequest
        {
            GymId = GymId,
            InvoiceId = dto.InvoiceId,
            SubmittedByUserId = CurrentUser.GetUserId() ?? Guid.Empty,
            Amount = dto.Amount,
            Currency = dto.Currency,
            Method = dto.Method,
            ReferenceNumber = dto.ReferenceNumber,
            ProofUrl = dto.ProofUrl,
            ProofFileName = dto.ProofFileName,
            ProofContentType = dto.ProofContentType,
            Notes = dto.Notes
        };
        _db.PaymentRequests.Add(p);
        // The notification joins the same save as the request, so both are stored or neither is.
        _db.SuperAdminNotifications.Add(new SuperAdminNotification
        {
            Kind = "payment_request.submitted",
            Title = $"Payment proof submitted ({dto.Amount} {dto.Currency})",
            Severity = "info",
            GymId = GymId
        });
        await _db.SaveChangesAsync();
        // Logged with no before-state and the raw submitted DTO as the after-state.
        await _audit.Log("payment_request.submit", "payment_request", p.Id,
            null, dto);
        // Returns 201 with the mapped entity as it stands after saving.
        return ApiResponse<PaymentRequestDto>.Success(MapPay(p), "Submitted", 201);
    }

    /// <summary>
    /// ProofContentType is stored on the entity but not copied into the DTO.
    /// </summary>
    private static PaymentRequestDto MapPay(PaymentRequest p) => new()
    {
        Id = p.Id, GymId = p.GymId, InvoiceId = p.InvoiceId,
        Amount = p.Amount, Currency = p.Currency, Method = p.Method,
        ReferenceNumber = p.ReferenceNumber, ProofUrl = p.ProofUrl,
        ProofFileName = p.ProofFileName, Notes = p.Notes,
        Status = p.Status.ToString(), ReviewNotes = p.ReviewNotes,
        PaymentSource = p.PaymentSource,
        CreatedAt = p.CreatedAt, ReviewedAt = p.ReviewedAt
    };

    /// <summary>
    /// Chooses, among Active subscriptions, the one ending latest and returns its plan; returns
    /// null if none is Active or its plan row is missing.
    /// </summary>
    private async Task<SubscriptionPlan?> GetActivePlanAsync()
    {
        var sub = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.GymId == GymId && s.Status == SubscriptionStatus.Active)
            .OrderByDescending(s => s.EndsAt)
            .FirstOrDefaultAsync();
        if (sub == null) return null;
        var plan = await _db.SubscriptionPlans.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == sub.PlanId);
        return plan;
    }

    // -------- Members (read + edit) --------
    public async Task<ApiResponse<List<CloudMemberDto>>> ListMembers(int? take, int? skip)
    {
        // Soft-deleted members are excluded.
        var q = _db.CloudMembers.AsNoTracking().Where(m => m.GymId == GymId && !m.IsDeleted);
        // Callers bound to a branch see only that branch's members; a null branch means gym-wide
        // access.
        var branchId = CurrentUser.GetBranchId();
        if (branchId.HasValue) q = q.Where(m => m.BranchId == branchId);

        // Sorted by name, then paged: skip defaults to 0 and take defaults to 200 and is capped at
        // 1000, so take=5000 returns at most 1000 rows.
        var items = await q.OrderBy(m => m.FullName)
            .Skip(skip ?? 0).Take(Math.Min(take ?? 200, 1000))
            .Select(m => new CloudMemberDto
            {
                Id = m.Id, GymId = m.GymId, BranchId = m.BranchId, InstallationId = m.InstallationId,
                FullName = m.FullName, PhoneNumber = m.PhoneNumber, Email = m.Email,
                Status = m.Status, BirthDay = m.BirthDay, LastSyncAt = m.LastSyncAt
            })
            .ToListAsync();
        return ApiResponse<List<CloudMemberDto>>.Success(items);
    }

    public async Task<ApiResponse<CloudMemberDto>> EditMember(Guid id, CloudMemberEditDto dto)
    {
        // Edits are refused with 403 when no Active subscription with an existing plan is found;
        // the variable holds a plan, not a subscription.
        var sub = await GetActivePlanAsync();
        if (sub == null)
            return ApiResponse<CloudMemberDto>.Fail("Member edits require an active subscription. Please renew before making changes.", 403);

        var callerBranch = CurrentUser.GetBranchId();
        var isTopLevelOwner = callerBranch == null;

        // Tracked load, required so the assignments below are saved; a member of another gym is
        // reported as 404, not 403.
        var m = await _db.CloudMembers.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (m == null) return ApiResponse<CloudMemberDto>.Fail("Member not found", 404);

        // Branch-staff can only edit members in their own branch.
        if (!isTopLevelOwner && m.BranchId != callerBranch!.Value)
            return ApiResponse<CloudMemberDto>.Fail("Access denied: member belongs to a different branch.", 403);

        // Captures the old values before they are overwritten, for the audit log.
        var before = new CloudMemberEditDto
        {
            FullName = m.FullName,
            PhoneNumber = m.PhoneNumber,
            Email = m.Email,
            Status = m.Status,
            BirthDay = m.BirthDay
        };
        // Every editable field is replaced, so fields left null in the request clear the stored
        // values.
        m.FullName = dto.FullName;
        m.PhoneNumber = dto.PhoneNumber;
        m.Email = dto.Email;
        m.Status = dto.Status;
        m.BirthDay = dto.BirthDay;
        m.UpdatedAt = DateTime.UtcNow;

        // Queues an upsert for the member's installation carrying the request DTO as its payload;
        // it is saved in the same call as the member change.
        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = GymId,
            InstallationId = m.InstallationId,
            Resource = "member",
            Operation = "upsert",
            TargetId = m.Id,
            PayloadJson = JsonConvert.SerializeObject(dto)
        });
        await _db.SaveChangesAsync();
        // Audit runs only after a successful save.
        await _audit.Log("member.edit", "member", id, before, dto);

        return ApiResponse<CloudMemberDto>.Success(new CloudMemberDto
        {
            Id = m.Id, GymId = m.GymId, BranchId = m.BranchId, InstallationId = m.InstallationId,
            FullName = m.FullName, PhoneNumber = m.PhoneNumber, Email = m.Email,
            Status = m.Status, BirthDay = m.BirthDay, LastSyncAt = m.LastSyncAt
        });
    }

    // -------- Branches + fleet + users + notifications --------
    public async Task<ApiResponse<List<BranchDto>>> ListMyBranches()
    {
        // Inactive branches are included; only soft-deleted ones are left out.
        var items = await _db.GymBranches.AsNoTracking()
            .Where(b => b.GymId == GymId && !b.IsDeleted)
            .Select(b => new BranchDto
            {
                Id = b.Id, GymId = b.GymId, Name = b.Name, Address = b.Address, Phone = b.Phone,
                IsActive = b.IsActive, CreatedAt = b.CreatedAt
            })
            .ToListAsync();
        return ApiResponse<List<BranchDto>>.Success(items);
    }

    public async Task<ApiResponse<List<InstallationDto>>> ListMyInstallations()
    {
        // Newest installations first.
        var items = await _db.Installations.AsNoTracking()
            .Where(i => i.GymId == GymId)
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => new InstallationDto
            {
                Id = i.Id, GymId = i.GymId, BranchId = i.BranchId, PlanId = i.PlanId,
                MachineFingerprintHash = i.MachineFingerprintHash, AppVersion = i.AppVersion,
                OsInfo = i.OsInfo, Hostname = i.Hostname, Label = i.Label,
                Status = i.Status.ToString(), ActivatedAt = i.ActivatedAt,
                ExpiresAt = i.ExpiresAt, LastSeenAt = i.LastSeenAt, LastSyncAt = i.LastSyncAt
            })
            .ToListAsync();
        return ApiResponse<List<InstallationDto>>.Success(items);
    }

    public async Task<ApiResponse<List<NotificationDto>>> ListNotifications(bool unreadOnly)
    {
        var q = _db.OwnerNotifications.AsNoTracking().Where(n => n.GymId == GymId);
        if (unreadOnly) q = q.Where(n => !n.IsRead);
        // Returns at most the 200 newest notifications, read or unread unless unreadOnly is set.
        var items = await q.OrderByDescending(n => n.CreatedAt).Take(200)
            .Select(n => new NotificationDto
            {
                Id = n.Id, Kind = n.Kind, Title = n.Title, Body = n.Body,
                Severity = n.Severity, IsRead = n.IsRead, CreatedAt = n.CreatedAt
            })
            .ToListAsync();
        return ApiResponse<List<NotificationDto>>.Success(items);
    }

    public async Task<ApiResponse<bool>> MarkNotificationRead(Guid id)
    {
        // Scoped to the caller's gym, so another gym's id gives 404; marking an already read
        // notification again refreshes ReadAt.
        var n = await _db.OwnerNotifications.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (n == null) return ApiResponse<bool>.Fail("Not found", 404);
        n.IsRead = true; n.ReadAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Success(true);
    }

    public async Task<ApiResponse<List<OwnerUserDto>>> ListOwnerUsers()
    {
        // Loads the gym's users, then resolves roles in memory.
        var users = await _db.Users.AsNoTracking().Where(u => u.GymId == GymId).ToListAsync();
        // The join is not filtered by gym; it yields one row per user-role pair across all users.
        var roleByUser = await _db.UserRoles.AsNoTracking()
            .Join(_db.Roles.AsNoTracking(),
                ur => ur.RoleId, r => r.Id,
                (ur, r) => new { ur.UserId, RoleName = r.Name })
            .ToListAsync();
        // A user with several roles keeps only the first role name returned, with Viewer
        // substituted for a null name.
        var roleMap = roleByUser.GroupBy(x => x.UserId).ToDictionary(
            g => g.Key, g => g.First().RoleName ?? "Viewer");

        var items = users.Select(u => new OwnerUserDto
        {
            Id = u.Id, Email = u.Email ?? string.Empty, FullName = u.FullName, PhoneNumber = u.PhoneNumber,
            Role = roleMap.TryGetValue(u.Id, out var r) ? r! : "Viewer",
            GymId = u.GymId ?? Guid.Empty, BranchId = u.BranchId, IsActive = u.IsActive, CreatedAt = u.CreatedAt
        }).ToList();
        return ApiResponse<List<OwnerUserDto>>.Success(items);
    }

    public async Task<ApiResponse<List<UserFeaturePermissionDto>>> GetUserPermissions(Guid userId)
    {
        // Checks the user belongs to the caller's gym first, so a foreign user id gets 404 rather
        // than an empty list.
        var u = await _db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId && x.GymId == GymId);
        if (u == null) return ApiResponse<List<UserFeaturePermissionDto>>.Fail("User not found", 404);
        var items = await _db.UserFeaturePermissions.AsNoTracking()
            .Where(p => p.UserId == userId && p.GymId == GymId)
            .Select(p => new UserFeaturePermissionDto
            {
                Id = p.Id, UserId = p.UserId, Feature = p.Feature,
                GrantedAt = p.GrantedAt, GrantedByUserId = p.GrantedByUserId
            })
            .OrderBy(p => p.Feature)
            .ToListAsync();
        return ApiResponse<List<UserFeaturePermissionDto>>.Success(items);
    }

    public async Task<ApiResponse<List<UserFeaturePermissionDto>>> SetUserPermissions(
        Guid userId, SetUserFeaturePermissionsRequest req)
    {
        // Same gym-ownership check as GetUserPermissions before anything is removed.
        var u = await _db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId && x.GymId == GymId);
        if (u == null) return ApiResponse<List<UserFeaturePermissionDto>>.Fail("User not found", 404);

        var callerId = CurrentUser.GetUserId();

        // Replace all grants atomically (simple + self-healing).
        var existing = await _db.UserFeaturePermissions
            .Where(p => p.UserId == userId && p.GymId == GymId)
            .ToListAsync();
        _db.UserFeaturePermissions.RemoveRange(existing);

        // Blank entries are dropped and names are trimmed and lowercased before duplicates are
        // removed, so ["Reports", " reports ", ""] yields one grant, reports; a null list removes
        // every grant.
        var desired = (req.Features ?? new List<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim().ToLowerInvariant())
            .Distinct()
            .Select(f => new UserFeaturePermission
            {
                UserId = userId,
                GymId = GymId,
                Feature = f,
                GrantedAt = DateTime.UtcNow,
                GrantedByUserId = callerId
            })
            .ToList();
        _db.UserFeaturePermissions.AddRange(desired);
        // Removals and additions go through one SaveChangesAsync call.
        await _db.SaveChangesAsync();

        // Built from the entities just saved, so the ids reflect the save.
        var items = desired.Select(p => new UserFeaturePermissionDto
        {
            Id = p.Id, UserId = p.UserId, Feature = p.Feature,
            GrantedAt = p.GrantedAt, GrantedByUserId = p.GrantedByUserId
        }).ToList();
        return ApiResponse<List<UserFeaturePermissionDto>>.Success(items);
    }
}
