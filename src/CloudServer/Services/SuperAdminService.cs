/*
 * Implements the super-admin back office over the CloudDb context: reviewing self-registered gyms,
 * managing gyms, branches, plans, subscriptions and activation codes, listing installations,
 * building a dashboard and reviewing payment requests. Every public method returns an ApiResponse
 * and reports a missing row or a refused state change through Fail with an HTTP-style code such as
 * 404, 409 or 400, rather than throwing. Each write method loads and checks its row, changes
 * tracked entities, may add side rows (gym sync queue items, notifications, an invoice, licence
 * events), calls SaveChangesAsync once and then writes an audit entry. Several writes then re-read
 * the saved row through a no-tracking helper (GetGymDto, OneSub) to build the response.
 */
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace CloudServer.Services;

/// <summary>
/// All Super-Admin operations: gyms, branches, plans, subscriptions, activation codes and monitoring.
/// </summary>
public partial class SuperAdminService : ISuperAdminService
{
    /// <summary>
    /// Context shared by every method; the tracked changes one call makes are committed by that
    /// call's single SaveChangesAsync.
    /// </summary>
    private readonly CloudDb _db;
    /// <summary>
    /// Audit logger. Every write method calls it only after SaveChangesAsync returns, so a save
    /// that throws leaves no audit entry.
    /// </summary>
    private readonly IAuditService _audit;

    /// <summary>
    /// The service keeps no state besides these two references, so nothing carries over between
    /// calls.
    /// </summary>
    public SuperAdminService(CloudDb db, IAuditService audit)
    {
        _db = db;
        _audit = audit;
    }

    // Postgres timestamptz *requires* DateTime.Kind == Utc and refuses Local/Unspecified
    // ("Cannot write DateTime with Kind=Unspecified to PostgreSQL type 'timestamp with
    // time zone'"). Normalize incoming dates so every save path is safe regardless of
    // how the cloud runs / how the client serialised the date.
    private static DateTime Utc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    // ---------- Gyms ----------

    private static GymDto MapGym(Gym g) => new()
    {
        Id = g.Id,
        Name = g.Name,
        LegalName = g.LegalName,
        ContactEmail = g.ContactEmail,
        ContactPhone = g.ContactPhone,
        Country = g.Country,
        City = g.City,
        IsActive = g.IsActive,
        ActivePlanId = g.ActivePlanId,
        ActivePlanCode = g.ActivePlan?.Code,
        GymType = g.GymType.ToString(),
        GymCode = g.GymCode,
        RegistrationSource = g.RegistrationSource,
        Notes = g.Notes,
        CreatedAt = g.CreatedAt
    };

    /// <summary>
    /// Lists self-registered, non-deleted gyms that are inactive or have no plan, newest first. The
    /// member and branch counts are correlated subqueries inside the projection, so the database
    /// computes them in the same query rather than in one query per gym, and both skip soft-deleted
    /// rows.
    /// </summary>
    public async Task<ApiResponse<List<GymDto>>> ListPendingReview()
    {
        // Captured once so that every row's age is measured against the same instant.
        var now = DateTime.UtcNow;
        // This filter matches PendingReviewCount's. An approved gym that still has no plan keeps
        // ActivePlanId null, so it stays in this list.
        var rows = await _db.Gyms.AsNoTracking()
            .Where(g => !g.IsDeleted
                && g.RegistrationSource == "self"
                && (g.IsActive == false || g.ActivePlanId == null))
            .OrderByDescending(g => g.CreatedAt)
            .Select(g => new
            {
                Gym = g,
                ActivePlanCode = g.ActivePlan != null ? g.ActivePlan.Code : null,
                MemberCount = _db.TenantMembers.Count(m => m.GymId == g.Id && !m.IsDeleted),
                BranchCount = _db.GymBranches.Count(b => b.GymId == g.Id && !b.IsDeleted)
            })
            .ToListAsync();

        // Built in memory from the fetched rows. The (int) cast truncates, so a gym registered 2.9
        // days ago shows 2. Unlike GetGymDto, this mapping includes Notes and the two counts.
        var dtos = rows.Select(r => new GymDto
        {
            Id = r.Gym.Id,
            Name = r.Gym.Name,
            LegalName = r.Gym.LegalName,
            ContactEmail = r.Gym.ContactEmail,
            ContactPhone = r.Gym.ContactPhone,
            Country = r.Gym.Country,
            City = r.Gym.City,
            IsActive = r.Gym.IsActive,
            ActivePlanId = r.Gym.ActivePlanId,
            ActivePlanCode = r.ActivePlanCode,
            GymType = r.Gym.GymType.ToString(),
            GymCode = r.Gym.GymCode,
            RegistrationSource = r.Gym.RegistrationSource,
            Notes = r.Gym.Notes,
            CreatedAt = r.Gym.CreatedAt,
            MemberCount = r.MemberCount,
            BranchCount = r.BranchCount,
            DaysSinceRegistration = (int)(now - r.Gym.CreatedAt).TotalDays
        }).ToList();

        return ApiResponse<List<GymDto>>.Success(dtos);
    }

    /// <summary>
    /// Counts the same set that ListPendingReview returns without loading any rows, so a badge
    /// count and the list agree while both filters stay identical.
    /// </summary>
    public async Task<ApiResponse<int>> PendingReviewCount()
    {
        var count = await _db.Gyms.AsNoTracking()
            .Where(g => !g.IsDeleted
                && g.RegistrationSource == "self"
                && (g.IsActive == false || g.ActivePlanId == null))
            .CountAsync();
        return ApiResponse<int>.Success(count);
    }

    /// <summary>
    /// Activates the gym. It assigns dto.PlanId only when that has a value; otherwise the current
    /// plan is kept. The response is read back from the database through GetGymDto.
    /// </summary>
    public async Task<ApiResponse<GymDto>> ApproveGym(Guid id, GymApproveDto dto)
    {
        var gym = await _db.Gyms.Include(x => x.ActivePlan).FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (gym == null) return ApiResponse<GymDto>.Fail("Gym not found", 404);

        gym.IsActive = true;
        if (dto.PlanId.HasValue) gym.ActivePlanId = dto.PlanId.Value;
        gym.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        // The audit after value holds only the requested PlanId. The gym id is passed both as the
        // entity id and as the last argument.
        await _audit.Log("gym.approve", "gym", id, null, new { dto.PlanId }, id);

        return await GetGymDto(id);
    }

    /// <summary>
    /// Deactivates the gym. A non-blank reason replaces Notes entirely, so "missing documents"
    /// gives Notes = "[Rejected] missing documents", while a blank or null reason leaves Notes as
    /// it was. The gym is still self-registered and inactive, so it stays in the pending-review
    /// list.
    /// </summary>
    public async Task<ApiResponse<GymDto>> RejectGym(Guid id, GymRejectDto dto)
    {
        var gym = await _db.Gyms.FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (gym == null) return ApiResponse<GymDto>.Fail("Gym not found", 404);

        gym.IsActive = false;
        if (!string.IsNullOrWhiteSpace(dto.Reason))
            gym.Notes = "[Rejected] " + dto.Reason;
        gym.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        await _audit.Log("gym.reject", "gym", id, null, new { dto.Reason }, id);

        // GetGymDto does not map Notes, so the rejection text is not part of the returned DTO.
        return await GetGymDto(id);
    }

    /// <summary>
    /// Without q, returns all non-deleted gyms. With q, the term is trimmed and lower-cased, so "
    /// Cairo " becomes "cairo", and it is matched as a substring against lower-cased Name,
    /// LegalName and City. ContactPhone is compared without lower-casing.
    /// </summary>
    public async Task<ApiResponse<List<GymDto>>> ListGyms(string? q)
    {
        var query = _db.Gyms.AsNoTracking().Where(g => !g.IsDeleted);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim().ToLower();
            query = query.Where(g =>
                g.Name.ToLower().Contains(term) ||
                (g.LegalName != null && g.LegalName.ToLower().Contains(term)) ||
                (g.City != null && g.City.ToLower().Contains(term)) ||
                (g.ContactPhone != null && g.ContactPhone.Contains(term)));
        }

        // ActiveSubscriptionEndsAt and ActiveSubscriptionStatus come from two subqueries with the
        // same filter and order: among Active or Suspended subscriptions, the one with the latest
        // EndsAt. The cast to DateTime? makes a gym with no such subscription yield null rather
        // than DateTime.MinValue.
        var rows = await query
            .OrderByDescending(g => g.CreatedAt)
            .Select(g => new GymDto
            {
                Id = g.Id,
                Name = g.Name,
                LegalName = g.LegalName,
                ContactEmail = g.ContactEmail,
                ContactPhone = g.ContactPhone,
                Country = g.Country,
                City = g.City,
                IsActive = g.IsActive,
                ActivePlanId = g.ActivePlanId,
                ActivePlanCode = g.ActivePlan != null ? g.ActivePlan.Code : null,
                ActiveSubscriptionEndsAt = g.Subscriptions
                    .Where(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Suspended)
                    .OrderByDescending(s => s.EndsAt)
                    .Select(s => (DateTime?)s.EndsAt)
                    .FirstOrDefault(),
                ActiveSubscriptionStatus = g.Subscriptions
                    .Where(s => s.Status == SubscriptionStatus.Active || s.Status == SubscriptionStatus.Suspended)
                    .OrderByDescending(s => s.EndsAt)
                    .Select(s => s.Status.ToString())
                    .FirstOrDefault(),
                GymType = g.GymType.ToString(),
                GymCode = g.GymCode,
                RegistrationSource = g.RegistrationSource,
                CreatedAt = g.CreatedAt
            })
            .ToListAsync();

        return ApiResponse<List<GymDto>>.Success(rows);
    }

    /// <summary>
    /// Inserts a gym from the DTO. Id, CreatedAt, GymCode and RegistrationSource are not set here,
    /// so they come from the entity defaults or the database; gym.Id is read only after the save.
    /// The whole input DTO is logged as the audit after value.
    /// </summary>
    public async Task<ApiResponse<GymDto>> CreateGym(GymCreateDto dto)
    {
        var gym = new Gym
        {
            Name = dto.Name,
            LegalName = dto.LegalName,
            ContactEmail = dto.ContactEmail,
            ContactPhone = dto.ContactPhone,
            Country = dto.Country,
            City = dto.City,
            Notes = dto.Notes,
            ActivePlanId = dto.ActivePlanId,
            GymType = dto.GymType
        };
        _db.Gyms.Add(gym);
        await _db.SaveChangesAsync();
        await _audit.Log("gym.create", "gym", gym.Id, null, dto, gym.Id);
        return await GetGymDto(gym.Id);
    }

    /// <summary>
    /// Full replacement: every editable field, including IsActive and ActivePlanId, is overwritten
    /// from dto, so a null left in the request clears that field. The prior values are captured
    /// first in a GymUpdateDto of the same shape, so the audit entry can pair before and after
    /// field by field.
    /// </summary>
    public async Task<ApiResponse<GymDto>> UpdateGym(Guid id, GymUpdateDto dto)
    {
        var gym = await _db.Gyms.FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (gym == null) return ApiResponse<GymDto>.Fail("Gym not found", 404);

        var before = new GymUpdateDto
        {
            Name = gym.Name,
            LegalName = gym.LegalName,
            ContactEmail = gym.ContactEmail,
            ContactPhone = gym.ContactPhone,
            Country = gym.Country,
            City = gym.City,
            Notes = gym.Notes,
            ActivePlanId = gym.ActivePlanId,
            IsActive = gym.IsActive,
            GymType = gym.GymType
        };

        gym.Name = dto.Name;
        gym.LegalName = dto.LegalName;
        gym.ContactEmail = dto.ContactEmail;
        gym.ContactPhone = dto.ContactPhone;
        gym.Country = dto.Country;
        gym.City = dto.City;
        gym.Notes = dto.Notes;
        gym.ActivePlanId = dto.ActivePlanId;
        gym.IsActive = dto.IsActive;
        gym.GymType = dto.GymType;
        gym.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        await _audit.Log("gym.update", "gym", id, before, dto, id);
        return await GetGymDto(id);
    }

    /// <summary>
    /// Soft delete: the row stays, and IsDeleted and DeletedAt are set. This lookup does not filter
    /// IsDeleted, so calling it again on a deleted gym succeeds and moves DeletedAt forward. The
    /// gym's branches, subscriptions and installations are not changed; the dashboard, and
    /// ListSubscriptions when called without a gym id, exclude them by checking the gym's flag.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteGym(Guid id)
    {
        var gym = await _db.Gyms.FirstOrDefaultAsync(x => x.Id == id);
        if (gym == null) return ApiResponse<bool>.Fail("Gym not found", 404);
        gym.IsDeleted = true;
        gym.DeletedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        await _audit.Log("gym.delete", "gym", id, null, null, id);
        return ApiResponse<bool>.Success(true);
    }

    /// <summary>
    /// Shared response builder for the gym write methods. It reads with AsNoTracking, so it returns
    /// what the database now holds rather than the tracked entity. It does not filter IsDeleted and
    /// leaves Notes, the counts and the subscription fields unset.
    /// </summary>
    private async Task<ApiResponse<GymDto>> GetGymDto(Guid id)
    {
        var g = await _db.Gyms.AsNoTracking()
            .Include(x => x.ActivePlan)
            .FirstOrDefaultAsync(x => x.Id == id);

        // Reached only when the id does not exist at all; a soft-deleted gym is still returned.
        if (g == null) return ApiResponse<GymDto>.Fail("Gym not found", 404);

        var dto = new GymDto
        {
            Id = g.Id,
            Name = g.Name,
            LegalName = g.LegalName,
            ContactEmail = g.ContactEmail,
            ContactPhone = g.ContactPhone,
            Country = g.Country,
            City = g.City,
            IsActive = g.IsActive,
            ActivePlanId = g.ActivePlanId,
            ActivePlanCode = g.ActivePlan?.Code,
            GymType = g.GymType.ToString(),
            GymCode = g.GymCode,
            RegistrationSource = g.RegistrationSource,
            CreatedAt = g.CreatedAt
        };
        return ApiResponse<GymDto>.Success(dto);
    }

    // ---------- Branches ----------

    public async Task<ApiResponse<List<BranchDto>>> ListBranches(Guid gymId)
    {
        // Returns a gym's non-deleted branches in whatever order the database gives, since no
        // OrderBy is applied. An unknown gymId yields an empty list, not a 404.
        var list = await _db.GymBranches.AsNoTracking()
            .Where(b => b.GymId == gymId && !b.IsDeleted)
            .Select(b => new BranchDto
            {
                Id = b.Id,
                GymId = b.GymId,
                Name = b.Name,
                Address = b.Address,
                Phone = b.Phone,
                IsActive = b.IsActive,
                CreatedAt = b.CreatedAt
            })
            .ToListAsync();
        return ApiResponse<List<BranchDto>>.Success(list);
    }

    /// <summary>
    /// Checks that the gym exists by primary key, then adds the branch and a cloud-to-gym upsert
    /// item. The payload reads b.Id, b.IsActive and the other fields from the new entity as they
    /// stand when it is added.
    /// </summary>
    public async Task<ApiResponse<BranchDto>> CreateBranch(BranchCreateDto dto)
    {
        var gym = await _db.Gyms.FindAsync(dto.GymId);
        if (gym == null) return ApiResponse<BranchDto>.Fail("Gym not found", 404);

        var b = new GymBranch
        {
            GymId = dto.GymId,
            Name = dto.Name,
            Address = dto.Address,
            Phone = dto.Phone
        };
        _db.GymBranches.Add(b);

        // Push branch to downstream gyms via the sync queue (cloud -> gym).
        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = dto.GymId,
            Resource = "branch",
            Operation = "upsert",
            TargetId = b.Id,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                id = b.Id,
                gymId = b.GymId,
                name = b.Name,
                address = b.Address,
                phone = b.Phone,
                isActive = b.IsActive
            })
        });

        // Branch and queue item are committed by this one SaveChangesAsync, which EF Core wraps in
        // a single transaction, so neither is stored without the other.
        await _db.SaveChangesAsync();
        await _audit.Log("branch.create", "branch", b.Id, null, dto, dto.GymId);
        // Returned with status 201 and the message "Created". The DTO is built from the in-memory
        // entity after saving.
        return ApiResponse<BranchDto>.Success(new BranchDto
        {
            Id = b.Id,
            GymId = b.GymId,
            Name = b.Name,
            Address = b.Address,
            Phone = b.Phone,
            IsActive = b.IsActive,
            CreatedAt = b.CreatedAt
        }, "Created", 201);
    }

    /// <summary>
    /// Overwrites name, address, phone and IsActive, then queues an upsert with the same field set
    /// that CreateBranch sends, so the gym receives the branch's complete current state rather than
    /// a diff.
    /// </summary>
    public async Task<ApiResponse<BranchDto>> UpdateBranch(Guid id, BranchUpdateDto dto)
    {
        var b = await _db.GymBranches.FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (b == null) return ApiResponse<BranchDto>.Fail("Branch not found", 404);
        b.Name = dto.Name;
        b.Address = dto.Address;
        b.Phone = dto.Phone;
        b.IsActive = dto.IsActive;
        b.UpdatedAt = DateTime.UtcNow;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = b.GymId,
            Resource = "branch",
            Operation = "upsert",
            TargetId = b.Id,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                id = b.Id,
                gymId = b.GymId,
                name = b.Name,
                address = b.Address,
                phone = b.Phone,
                isActive = b.IsActive
            })
        });

        await _db.SaveChangesAsync();
        // No before snapshot is taken for branches, so the audit entry holds only the incoming
        // dto.
        await _audit.Log("branch.update", "branch", id, null, dto, b.GymId);
        return ApiResponse<BranchDto>.Success(new BranchDto
        {
            Id = b.Id,
            GymId = b.GymId,
            Name = b.Name,
            Address = b.Address,
            Phone = b.Phone,
            IsActive = b.IsActive,
            CreatedAt = b.CreatedAt
        });
    }

    /// <summary>
    /// Soft delete that also clears IsActive and queues a delete item whose payload carries only
    /// the id. A branch that is already deleted is reported as 404 rather than deleted again.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteBranch(Guid id)
    {
        var b = await _db.GymBranches.FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (b == null) return ApiResponse<bool>.Fail("Branch not found", 404);
        b.IsDeleted = true;
        b.IsActive = false;
        b.UpdatedAt = DateTime.UtcNow;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = b.GymId,
            Resource = "branch",
            Operation = "delete",
            TargetId = b.Id,
            PayloadJson = JsonConvert.SerializeObject(new { id = b.Id })
        });

        await _db.SaveChangesAsync();
        await _audit.Log("branch.delete", "branch", id, null, null, b.GymId);
        return ApiResponse<bool>.Success(true);
    }

    // ---------- Plans ----------

    public async Task<ApiResponse<List<PlanDto>>> ListPlans()
    {
        // Loaded into memory before mapping because PlanToDto parses FeatureFlagsJson with
        // Json.NET, which cannot be translated to SQL. Plans are ordered cheapest first by
        // AnnualPrice.
        var plans = await _db.SubscriptionPlans.AsNoTracking()
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.AnnualPrice)
            .ToListAsync();
        return ApiResponse<List<PlanDto>>.Success(plans.Select(PlanToDto).ToList());
    }

    /// <summary>
    /// Plan codes must be unique among non-deleted plans only, so the code of a soft-deleted plan
    /// can be reused; a clash returns 409. Features are stored as serialized JSON and read back by
    /// PlanToDto. The audit entry records just the action and the plan id.
    /// </summary>
    public async Task<ApiResponse<PlanDto>> CreatePlan(PlanCreateDto dto)
    {
        var exists = await _db.SubscriptionPlans.AnyAsync(p => p.Code == dto.Code && !p.IsDeleted);
        if (exists) return ApiResponse<PlanDto>.Fail("A plan with this code already exists.", 409);

        var plan = new SubscriptionPlan
        {
            Code = dto.Code,
            Name = dto.Name,
            MaxBranches = dto.MaxBranches,
            MaxInstallations = dto.MaxInstallations,
            MaxMembers = dto.MaxMembers,
            MaxDevices = dto.MaxDevices,
            MaxOwnerUsers = dto.MaxOwnerUsers,
            FeatureFlagsJson = JsonConvert.SerializeObject(dto.Features),
            AnnualPrice = dto.AnnualPrice,
            Currency = dto.Currency,
            IsActive = dto.IsActive
        };
        _db.SubscriptionPlans.Add(plan);
        await _db.SaveChangesAsync();
        await _audit.Log("plan.create", "plan", plan.Id);
        return ApiResponse<PlanDto>.Success(PlanToDto(plan));
    }

    /// <summary>
    /// Code cannot be changed here; every other field is replaced. before is mapped before the
    /// changes and after once they are made, both through PlanToDto, so the audit pair shows
    /// features as lists rather than raw JSON. after is built before saving, from the same
    /// in-memory values that are then saved.
    /// </summary>
    public async Task<ApiResponse<PlanDto>> UpdatePlan(Guid id, PlanUpdateDto dto)
    {
        var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        if (plan == null) return ApiResponse<PlanDto>.Fail("Plan not found.", 404);

        var before = PlanToDto(plan);
        plan.Name = dto.Name;
        plan.MaxBranches = dto.MaxBranches;
        plan.MaxInstallations = dto.MaxInstallations;
        plan.MaxMembers = dto.MaxMembers;
        plan.MaxDevices = dto.MaxDevices;
        plan.MaxOwnerUsers = dto.MaxOwnerUsers;
        plan.FeatureFlagsJson = JsonConvert.SerializeObject(dto.Features);
        plan.AnnualPrice = dto.AnnualPrice;
        plan.Currency = dto.Currency;
        plan.IsActive = dto.IsActive;

        var after = PlanToDto(plan);

        await _db.SaveChangesAsync();
        await _audit.Log("plan.update", "plan", plan.Id, before, after);
        return ApiResponse<PlanDto>.Success(after);
    }

    /// <summary>
    /// Refuses with 409 while any subscription on the plan is Active; Suspended or Cancelled
    /// subscriptions do not block it. Deletion is soft and also deactivates the plan. Gyms whose
    /// ActivePlanId points here are not changed.
    /// </summary>
    public async Task<ApiResponse<bool>> DeletePlan(Guid id)
    {
        var plan = await _db.SubscriptionPlans.FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        if (plan == null) return ApiResponse<bool>.Fail("Plan not found.", 404);

        var hasActiveSubs = await _db.Subscriptions.AnyAsync(s => s.PlanId == id && s.Status == SubscriptionStatus.Active);
        if (hasActiveSubs) return ApiResponse<bool>.Fail("Cannot delete a plan that has active subscriptions.", 409);

        plan.IsDeleted = true;
        plan.IsActive = false;
        await _db.SaveChangesAsync();
        await _audit.Log("plan.delete", "plan", plan.Id);
        return ApiResponse<bool>.Success(true);
    }

    /// <summary>
    /// A null or empty FeatureFlagsJson gives an empty list, and the JSON literal null, which
    /// deserializes to null, is also turned into an empty list. A value such as ["a","b"] gives two
    /// items. Malformed JSON throws from the deserializer.
    /// </summary>
    private static PlanDto PlanToDto(SubscriptionPlan p) => new()
    {
        Id = p.Id,
        Code = p.Code,
        Name = p.Name,
        MaxBranches = p.MaxBranches,
        MaxInstallations = p.MaxInstallations,
        MaxMembers = p.MaxMembers,
        MaxDevices = p.MaxDevices,
        MaxOwnerUsers = p.MaxOwnerUsers,
        Features = string.IsNullOrEmpty(p.FeatureFlagsJson)
            ? new List<string>()
            : JsonConvert.DeserializeObject<List<string>>(p.FeatureFlagsJson) ?? new List<string>(),
        AnnualPrice = p.AnnualPrice,
        Currency = p.Currency,
        IsActive = p.IsActive
    };

    // ---------- Subscriptions ----------

    public async Task<ApiResponse<List<SubscriptionDto>>> ListSubscriptions(Guid? gymId)
    {
        // Subscriptions newest first, with the plan code read through the Plan navigation.
        var query = _db.Subscriptions.AsNoTracking()
            .Include(s => s.Plan).AsQueryable();

        // Only show subscriptions whose target gym is still alive.
        if (!gymId.HasValue)
            query = query.Where(s => s.Gym != null && !s.Gym.IsDeleted);

        // With a gymId, only that gym's rows are returned and the deleted-gym filter above does
        // not apply, so a soft-deleted gym's subscriptions can still be listed by its id.
        if (gymId.HasValue) query = query.Where(s => s.GymId == gymId.Value);

        var list = await query
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => new SubscriptionDto
            {
                Id = s.Id,
                GymId = s.GymId,
                PlanId = s.PlanId,
                PlanCode = s.Plan.Code,
                StartsAt = s.StartsAt,
                EndsAt = s.EndsAt,
                Status = s.Status.ToString(),
                SuspensionReason = s.SuspensionReason,
                Amount = s.Amount,
                Currency = s.Currency,
                IsTrial = s.IsTrial
            })
            .ToListAsync();
        return ApiResponse<List<SubscriptionDto>>.Success(list);
    }

    /// <summary>
    /// Checks in this order: the gym exists, the plan exists, EndsAt is strictly after StartsAt
    /// (equal dates are rejected), and Amount is not negative (zero is accepted). On success, the
    /// subscription, the gym's new ActivePlanId, an unpaid invoice, a super-admin notification and
    /// a plan sync item are all saved in one SaveChangesAsync.
    /// </summary>
    public async Task<ApiResponse<SubscriptionDto>> CreateSubscription(SubscriptionCreateDto dto)
    {
        var gym = await _db.Gyms.FindAsync(dto.GymId);
        if (gym == null) return ApiResponse<SubscriptionDto>.Fail("Gym not found", 404);

        var plan = await _db.SubscriptionPlans.FindAsync(dto.PlanId);
        if (plan == null) return ApiResponse<SubscriptionDto>.Fail("Plan not found", 404);

        // Compared before UTC normalization, so the dates are compared exactly as the client sent
        // them.
        if (dto.EndsAt <= dto.StartsAt)
            return ApiResponse<SubscriptionDto>.Fail(
                "تاريخ الانتهاء يجب أن يكون بعد تاريخ البداية / EndsAt must be after StartsAt", 400);

        if (dto.Amount < 0)
            return ApiResponse<SubscriptionDto>.Fail(
                "المبلغ لا يمكن أن يكون سالباً / Amount cannot be negative", 400);

        // A new subscription always starts Active, and IsTrial is not set here. Both dates pass
        // through Utc so that the timestamptz columns accept them.
        var sub = new Subscription
        {
            GymId = dto.GymId,
            PlanId = dto.PlanId,
            StartsAt = Utc(dto.StartsAt),
            EndsAt = Utc(dto.EndsAt),
            Amount = dto.Amount,
            Currency = dto.Currency,
            Status = SubscriptionStatus.Active
        };
        _db.Subscriptions.Add(sub);

        // Creating a subscription switches the gym's current plan to this one, whatever plan it
        // had before.
        gym.ActivePlanId = plan.Id;
        gym.UpdatedAt = DateTime.UtcNow;

        // The invoice number is INV- followed by the UTC time to the second in yyyyMMddHHmmss
        // form, fourteen digits. The invoice links to the subscription through sub.Id and starts
        // Unpaid.
        var invoice = new Invoice
        {
            GymId = gym.Id,
            SubscriptionId = sub.Id,
            Number = $"INV-{DateTime.UtcNow:yyyyMMddHHmmss}",
            Amount = dto.Amount,
            Currency = dto.Currency,
            Status = InvoiceStatus.Unpaid
        };
        _db.Invoices.Add(invoice);

        _db.SuperAdminNotifications.Add(new SuperAdminNotification
        {
            Kind = "subscription.created",
            Title = "Subscription created for " + gym.Name,
            Severity = "info",
            GymId = gym.Id
        });

        // The payload gives the gym the plan's limits and feature JSON together with the
        // subscription dates. The status is written as the literal "Active" rather than read from
        // sub.Status.
        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = gym.Id,
            Resource = "plan",
            Operation = "upsert",
            TargetId = plan.Id,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                planId = plan.Id,
                planCode = plan.Code,
                subscriptionId = sub.Id,
                subscriptionStatus = "Active",
                startsAt = sub.StartsAt,
                endsAt = sub.EndsAt,
                maxBranches = plan.MaxBranches,
                maxInstallations = plan.MaxInstallations,
                maxMembers = plan.MaxMembers,
                maxDevices = plan.MaxDevices,
                featureFlagsJson = plan.FeatureFlagsJson
            })
        });

        await _db.SaveChangesAsync();
        await _audit.Log("subscription.create", "subscription", sub.Id, null, dto, gym.Id);
        // Re-read through OneSub so that PlanCode comes from the joined plan row.
        return await OneSub(sub.Id);
    }

    /// <summary>
    /// Sets a new end date and amount and clears any suspension reason; StartsAt and PlanId are
    /// unchanged. The sync payload carries only subscription fields, not the plan limits.
    /// </summary>
    public async Task<ApiResponse<SubscriptionDto>> Renew(Guid id, SubscriptionRenewDto dto)
    {
        // No status precondition on renewal: the subscription is set Active and the
        // new EndsAt is pushed down to the gym immediately.
        var s = await _db.Subscriptions.FindAsync(id);
        if (s == null) return ApiResponse<SubscriptionDto>.Fail("Not found", 404);

        // Normalized before assignment, so the saved column and the serialized payload below hold
        // the same UTC instant.
        s.EndsAt = Utc(dto.NewEndsAt);
        s.Amount = dto.Amount;
        s.Status = SubscriptionStatus.Active;
        s.SuspensionReason = null;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = s.GymId,
            Resource = "plan",
            Operation = "upsert",
            TargetId = s.PlanId,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                subscriptionId = s.Id,
                subscriptionStatus = "Active",
                startsAt = s.StartsAt,
                endsAt = s.EndsAt
            })
        });

        await _db.SaveChangesAsync();
        await _audit.Log("subscription.renew", "subscription", id, null, dto, s.GymId);
        return await OneSub(id);
    }

    /// <summary>
    /// Allowed from any status except Suspended and Cancelled, each of which returns 409. The
    /// reason is stored on the subscription and sent in the sync payload.
    /// </summary>
    public async Task<ApiResponse<SubscriptionDto>> Suspend(Guid id, SubscriptionSuspendDto dto)
    {
        var s = await _db.Subscriptions.FindAsync(id);
        if (s == null) return ApiResponse<SubscriptionDto>.Fail("Not found", 404);
        if (s.Status == SubscriptionStatus.Suspended)
            return ApiResponse<SubscriptionDto>.Fail(
                "الاشتراك معلق بالفعل / Subscription is already suspended.", 409);
        if (s.Status == SubscriptionStatus.Cancelled)
            return ApiResponse<SubscriptionDto>.Fail(
                "لا يمكن تعليق اشتراك ملغى / Cannot suspend a cancelled subscription.", 409);

        s.Status = SubscriptionStatus.Suspended;
        s.SuspensionReason = dto.Reason;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = s.GymId,
            Resource = "plan",
            Operation = "upsert",
            TargetId = s.PlanId,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                subscriptionId = s.Id,
                subscriptionStatus = "Suspended",
                suspensionReason = s.SuspensionReason
            })
        });

        await _db.SaveChangesAsync();
        await _audit.Log("subscription.suspend", "subscription", id, null, dto, s.GymId);
        return await OneSub(id);
    }

    /// <summary>
    /// Only a Suspended subscription can be reactivated; any other status returns 409. Unlike
    /// Renew, the end date is kept, so a subscription whose EndsAt has passed becomes Active again
    /// with that past date.
    /// </summary>
    public async Task<ApiResponse<SubscriptionDto>> Reactivate(Guid id)
    {
        var s = await _db.Subscriptions.FindAsync(id);
        if (s == null) return ApiResponse<SubscriptionDto>.Fail("Not found", 404);
        if (s.Status != SubscriptionStatus.Suspended)
            return ApiResponse<SubscriptionDto>.Fail(
                "لا يمكن إعادة التفعيل إلا من حالة التعليق / Reactivate is only allowed from Suspended status.",
                409);

        s.Status = SubscriptionStatus.Active;
        s.SuspensionReason = null;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = s.GymId,
            Resource = "plan",
            Operation = "upsert",
            TargetId = s.PlanId,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                subscriptionId = s.Id,
                subscriptionStatus = "Active"
            })
        });

        await _db.SaveChangesAsync();
        await _audit.Log("subscription.reactivate", "subscription", id, null, null, s.GymId);
        return await OneSub(id);
    }

    /// <summary>
    /// Works from any status except Cancelled. Suspend and Reactivate both refuse a Cancelled
    /// subscription; only Renew, which has no status check, sets it Active again. The critical
    /// notification added here counts toward the dashboard's RiskAlertsOpen until it is marked
    /// read.
    /// </summary>
    public async Task<ApiResponse<SubscriptionDto>> Cancel(Guid id)
    {
        var s = await _db.Subscriptions.FindAsync(id);
        if (s == null) return ApiResponse<SubscriptionDto>.Fail("Not found", 404);
        if (s.Status == SubscriptionStatus.Cancelled)
            return ApiResponse<SubscriptionDto>.Fail(
                "الاشتراك ملغى بالفعل / Subscription is already cancelled.", 409);

        // The gym's ActivePlanId is not changed by cancellation.
        s.Status = SubscriptionStatus.Cancelled;
        s.SuspensionReason = null;

        _db.SyncQueueItems.Add(new SyncQueueItem
        {
            GymId = s.GymId,
            Resource = "plan",
            Operation = "upsert",
            TargetId = s.PlanId,
            PayloadJson = JsonConvert.SerializeObject(new
            {
                subscriptionId = s.Id,
                subscriptionStatus = "Cancelled"
            })
        });

        _db.SuperAdminNotifications.Add(new SuperAdminNotification
        {
            GymId = s.GymId,
            Kind = "subscription.cancelled",
            Title = "Subscription cancelled",
            Body = $"Subscription {s.Id} for gym {s.GymId} has been cancelled.",
            Severity = "critical"
        });

        await _db.SaveChangesAsync();
        await _audit.Log("subscription.cancel", "subscription", id, null, null, s.GymId);
        return await OneSub(id);
    }

    /// <summary>
    /// Re-reads one subscription without tracking and projects it to the DTO. Reading s.Plan.Code
    /// in the projection makes EF join the plan in the same SQL query.
    /// </summary>
    private async Task<ApiResponse<SubscriptionDto>> OneSub(Guid id)
    {
        var s = await _db.Subscriptions.AsNoTracking()
            .Include(x => x.Plan)
            .Where(s => s.Id == id)
            .Select(s => new SubscriptionDto
            {
                Id = s.Id,
                GymId = s.GymId,
                PlanId = s.PlanId,
                PlanCode = s.Plan.Code,
                StartsAt = s.StartsAt,
                EndsAt = s.EndsAt,
                Status = s.Status.ToString(),
                SuspensionReason = s.SuspensionReason,
                Amount = s.Amount,
                Currency = s.Currency,
                IsTrial = s.IsTrial
            })
            .FirstOrDefaultAsync();
        return s == null ? ApiResponse<SubscriptionDto>.Fail("Not found", 404) : ApiResponse<SubscriptionDto>.Success(s);
    }

    // ---------- Activation codes ----------

    public async Task<ApiResponse<ActivationCodeDto>> CreateActivationCode(ActivationCodeCreateDto dto)
    {
        // The gym must exist, and BranchId is taken as given. The code text comes from
        // HashHelper.NewActivationCode. A null ExpiresAt stays null, while a set one is normalized
        // to UTC. CreatedByUserId falls back to Guid.Empty when CurrentUser yields no id.
        var gym = await _db.Gyms.FindAsync(dto.GymId);
        if (gym == null) return ApiResponse<ActivationCodeDto>.Fail("Gym not found", 404);

        var code = new ActivationCode
        {
            GymId = dto.GymId,
            BranchId = dto.BranchId,
            Code = HashHelper.NewActivationCode(),
            ExpiresAt = dto.ExpiresAt is DateTime expiresAt ? Utc(expiresAt) : dto.ExpiresAt,
            AllowRebind = dto.AllowRebind,
            CreatedByUserId = CurrentUser.GetUserId() ?? Guid.Empty
        };
        _db.ActivationCodes.Add(code);
        await _db.SaveChangesAsync();
        // The audit after value includes the code text and its expiry.
        await _audit.Log("activation_code.create", "activation_code", code.Id, null, new { code.Code, code.ExpiresAt }, dto.GymId);

        return ApiResponse<ActivationCodeDto>.Success(MapCode(code), "Created", 201);
    }

    /// <summary>
    /// Includes revoked, used and expired codes, newest first. MapCode is called in the final
    /// projection, which EF Core evaluates on the client after fetching each row.
    /// </summary>
    public async Task<ApiResponse<List<ActivationCodeDto>>> ListActivationCodes(Guid gymId)
    {
        var list = await _db.ActivationCodes.AsNoTracking()
            .Where(a => a.GymId == gymId)
            .OrderByDescending(a => a.CreatedAt)
            .Select(a => MapCode(a))
            .ToListAsync();
        return ApiResponse<List<ActivationCodeDto>>.Success(list);
    }

    /// <summary>
    /// Sets IsRevoked and nothing else. Revoking a code that is already revoked succeeds again, and
    /// the code's usage fields are unchanged.
    /// </summary>
    public async Task<ApiResponse<ActivationCodeDto>> RevokeActivationCode(Guid id)
    {
        var c = await _db.ActivationCodes.FindAsync(id);
        if (c == null) return ApiResponse<ActivationCodeDto>.Fail("Not found", 404);
        c.IsRevoked = true;
        await _db.SaveChangesAsync();
        await _audit.Log("activation_code.revoke", "activation_code", id, null, null, c.GymId);
        return ApiResponse<ActivationCodeDto>.Success(MapCode(c));
    }

    // A fresh rebind code tied to the installation: activating with it moves the same installation row to a new
    // machine (DeviceService.Activate's rebind case). The installation's current licence tokens stop validating.
    public async Task<ApiResponse<ActivationCodeDto>> ResetForRebind(Guid installationId)
    {
        // Only an installation in Revoked status is refused, with 409; an installation in any
        // other status can be reset.
        var inst = await _db.Installations.FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst == null) return ApiResponse<ActivationCodeDto>.Fail("Installation not found", 404);
        if (inst.Status == InstallationStatus.Revoked)
            return ApiResponse<ActivationCodeDto>.Fail("Installation is revoked", 409);

        // The code is bound in advance to this installation through UsedByInstallationId, allows
        // rebinding and expires seven days from now.
        var code = new ActivationCode
        {
            GymId = inst.GymId,
            BranchId = inst.BranchId,
            Code = HashHelper.NewActivationCode(),
            ExpiresAt = DateTime.UtcNow.AddDays(7),
            AllowRebind = true,
            UsedByInstallationId = inst.Id,
            CreatedByUserId = CurrentUser.GetUserId() ?? Guid.Empty
        };
        _db.ActivationCodes.Add(code);
        // Every unrevoked token of the installation is marked revoked with the same reason, while
        // tokens that were already revoked keep their earlier reason. The code, the token changes
        // and the licence event are all committed by one SaveChangesAsync.
        foreach (var token in await _db.LicenseTokens.Where(t => t.InstallationId == inst.Id && !t.Revoked).ToListAsync())
        {
            token.Revoked = true;
            token.RevokedReason = "Reset for rebind";
        }
        // Detail stores the new code text. ActorUserId takes CurrentUser's id directly and may be
        // null, because no Guid.Empty fallback is applied here as it is for CreatedByUserId.
        _db.LicenseEvents.Add(new LicenseEvent
        {
            InstallationId = inst.Id,
            GymId = inst.GymId,
            EventType = "rebind.reset",
            Detail = "code=" + code.Code,
            ActorUserId = CurrentUser.GetUserId()
        });
        await _db.SaveChangesAsync();
        await _audit.Log("installation.reset_rebind", "installation", inst.Id, null, new { code.Code, code.ExpiresAt }, inst.GymId);
        return ApiResponse<ActivationCodeDto>.Success(MapCode(code), "Created", 201);
    }

    private static ActivationCodeDto MapCode(ActivationCode c) => new()
    {
        Id = c.Id,
        GymId = c.GymId,
        BranchId = c.BranchId,
        Code = c.Code,
        ExpiresAt = c.ExpiresAt,
        IsRevoked = c.IsRevoked,
        UsedByInstallationId = c.UsedByInstallationId,
        UsedAt = c.UsedAt,
        AllowRebind = c.AllowRebind,
        CreatedAt = c.CreatedAt
    };

    // ---------- Installations + dashboard ----------

    public async Task<ApiResponse<List<InstallationDto>>> ListInstallations(Guid? gymId)
    {
        // All installations newest first, or only those of gymId. No deleted-gym filter is applied
        // here, unlike the dashboard's installation counts.
        var q = _db.Installations.AsNoTracking().AsQueryable();
        if (gymId.HasValue) q = q.Where(i => i.GymId == gymId.Value);
        var list = await q
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => MapInstall(i))
            .ToListAsync();
        return ApiResponse<List<InstallationDto>>.Success(list);
    }

    public async Task<ApiResponse<InstallationDto>> GetInstallation(Guid id)
    {
        // MapInstall runs in the final projection after the row is fetched, and a missing id
        // returns 404.
        var i = await _db.Installations.AsNoTracking().Where(x => x.Id == id).Select(x => MapInstall(x)).FirstOrDefaultAsync();
        return i == null ? ApiResponse<InstallationDto>.Fail("Not found", 404) : ApiResponse<InstallationDto>.Success(i);
    }

    /// <summary>
    /// Status is sent as the enum name, and MachineFingerprintHash is passed through as stored.
    /// </summary>
    private static InstallationDto MapInstall(Installation i) => new()
    {
        Id = i.Id,
        GymId = i.GymId,
        BranchId = i.BranchId,
        PlanId = i.PlanId,
        MachineFingerprintHash = i.MachineFingerprintHash,
        AppVersion = i.AppVersion,
        OsInfo = i.OsInfo,
        Hostname = i.Hostname,
        Label = i.Label,
        Status = i.Status.ToString(),
        ActivatedAt = i.ActivatedAt,
        ExpiresAt = i.ExpiresAt,
        LastSeenAt = i.LastSeenAt,
        LastSyncAt = i.LastSyncAt
    };

    /// <summary>
    /// Runs eight count queries, awaiting each before starting the next, since a single DbContext
    /// does not support concurrent operations. All time windows are derived from one captured now.
    /// </summary>
    public async Task<ApiResponse<SuperAdminDashboardDto>> Dashboard()
    {
        var now = DateTime.UtcNow;
        // now.Date keeps the Utc kind, so "today" starts at 00:00 UTC rather than at local
        // midnight.
        var todayStart = now.Date;
        // InstallationsNotSynced30d counts installations that have never synced or whose last sync
        // is older than this.
        var d30 = now.AddDays(-30);
        // Upper bound of the expiring-soon window. An Active subscription that has started and
        // ends 20 days from now counts, while one ending in 40 days, or one that has already
        // ended, does not.
        var in30 = now.AddDays(30);
        var h24 = now.AddHours(-24);

        // Installation and subscription counts only include gyms that have not been deleted.
        var s = new SuperAdminDashboardDto
        {
            GymsTotal = await _db.Gyms.CountAsync(g => !g.IsDeleted),
            GymsActive = await _db.Gyms.CountAsync(g => !g.IsDeleted && g.IsActive),
            InstallationsTotal = await _db.Installations.CountAsync(i => i.Gym != null && !i.Gym.IsDeleted),
            InstallationsOnlineToday = await _db.Installations.CountAsync(i =>
                i.Gym != null && !i.Gym.IsDeleted && i.LastSeenAt != null && i.LastSeenAt >= todayStart),
            InstallationsNotSynced30d = await _db.Installations.CountAsync(i =>
                i.Gym != null && !i.Gym.IsDeleted && (i.LastSyncAt == null || i.LastSyncAt < d30)),
            SubscriptionsExpiringIn30d = await _db.Subscriptions.CountAsync(s =>
                s.Gym != null && !s.Gym.IsDeleted && s.Status == SubscriptionStatus.Active
                    && s.StartsAt <= now && s.EndsAt >= now && s.EndsAt <= in30),
            FailedActivationAttempts24h = await _db.LicenseEvents.CountAsync(e =>
                e.EventType == "activate.failed" && e.OccurredAt >= h24),
            RiskAlertsOpen = await _db.SuperAdminNotifications.CountAsync(n => !n.IsRead && n.Severity == "critical")
        };

        return ApiResponse<SuperAdminDashboardDto>.Success(s);
    }

    /// <summary>
    /// Filters by gym when one is given. The status filter applies only when the string parses
    /// case-insensitively to a PaymentRequestStatus name or number: "approved" matches Approved,
    /// while an unknown string such as "foo" adds no status filter and returns every status.
    /// </summary>
    public async Task<ApiResponse<List<AdminPaymentRequestDto>>> ListAllPaymentRequests(Guid? gymId, string? status)
    {
        var query = _db.PaymentRequests.AsNoTracking().Include(p => p.Gym).Where(p => !p.IsDeleted);
        if (gymId.HasValue) query = query.Where(p => p.GymId == gymId.Value);
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<PaymentRequestStatus>(status, true, out var parsedStatus))
            query = query.Where(p => p.Status == parsedStatus);

        var list = await query.OrderByDescending(p => p.CreatedAt).Select(p => new AdminPaymentRequestDto
        {
            Id = p.Id,
            GymId = p.GymId,
            GymName = p.Gym != null ? p.Gym.Name : string.Empty,
            InvoiceId = p.InvoiceId,
            Amount = p.Amount,
            Currency = p.Currency,
            Method = p.Method,
            ReferenceNumber = p.ReferenceNumber,
            ProofUrl = p.ProofUrl,
            ProofFileName = p.ProofFileName,
            Notes = p.Notes,
            Status = p.Status.ToString(),
            ReviewNotes = p.ReviewNotes,
            ReviewedByUserId = p.ReviewedByUserId,
            CreatedAt = p.CreatedAt,
            ReviewedAt = p.ReviewedAt,
            PaymentSource = p.PaymentSource
        }).ToListAsync();

        return ApiResponse<List<AdminPaymentRequestDto>>.Success(list);
    }

    /// <summary>
    /// Approves or rejects based on a boolean. The current status is not checked, so a later call
    /// overwrites the earlier decision and adds another owner notification. No invoice or
    /// subscription is changed here. The notification title includes the amount and currency, and
    /// the reviewer notes become its body.
    /// </summary>
    public async Task<ApiResponse<AdminPaymentRequestDto>> ReviewPaymentRequest(Guid id, PaymentRequestReviewDto dto)
    {
        var pr = await _db.PaymentRequests.Include(x => x.Gym).FirstOrDefaultAsync(x => x.Id == id);
        if (pr == null) return ApiResponse<AdminPaymentRequestDto>.Fail("Payment request not found", 404);

        pr.Status = dto.Approve ? PaymentRequestStatus.Approved : PaymentRequestStatus.Rejected;
        pr.ReviewNotes = dto.Notes;
        // Guid.Empty is stored when no current user id is available.
        pr.ReviewedByUserId = CurrentUser.GetUserId() ?? Guid.Empty;
        pr.ReviewedAt = DateTime.UtcNow;
        pr.UpdatedAt = DateTime.UtcNow;

        _db.OwnerNotifications.Add(new OwnerNotification
        {
            GymId = pr.GymId,
            Kind = dto.Approve ? "payment_request.approved" : "payment_request.rejected",
            Title = dto.Approve
                ? $"تم قبول إثبات الدفع ({pr.Amount} {pr.Currency})"
                : $"تم رفض إثبات الدفع ({pr.Amount} {pr.Currency})",
            Body = dto.Notes,
            Severity = dto.Approve ? "success" : "warning"
        });

        await _db.SaveChangesAsync();
        await _audit.Log(dto.Approve ? "payment_request.approve" : "payment_request.reject",
            "payment_request", id, null, dto, pr.GymId);

        // Built from the tracked entity after saving, so it reflects the new status and review
        // fields. GymName is empty when the gym did not load.
        return ApiResponse<AdminPaymentRequestDto>.Success(new AdminPaymentRequestDto
        {
            Id = pr.Id,
            GymId = pr.GymId,
            GymName = pr.Gym?.Name ?? string.Empty,
            InvoiceId = pr.InvoiceId,
            Amount = pr.Amount,
            Currency = pr.Currency,
            Method = pr.Method,
            ReferenceNumber = pr.ReferenceNumber,
            ProofUrl = pr.ProofUrl,
            ProofFileName = pr.ProofFileName,
            Notes = pr.Notes,
            Status = pr.Status.ToString(),
            ReviewNotes = pr.ReviewNotes,
            ReviewedByUserId = pr.ReviewedByUserId,
            CreatedAt = pr.CreatedAt,
            ReviewedAt = pr.ReviewedAt,
            PaymentSource = pr.PaymentSource
        });
    }
}
