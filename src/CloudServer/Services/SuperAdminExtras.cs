/*
 * Serves a super-admin console over gym staff accounts, audit logs, license events, installation
 * validation history, device inventory and per-user feature permissions. Reads go straight to
 * `CloudDb` without change tracking and are projected into DTOs. Writes to accounts and roles go
 * through ASP.NET Core Identity's `UserManager`, and each account change is recorded with
 * `IAuditService`. Every method wraps its result in `ApiResponse`, with HTTP-style codes on
 * failure: 404 for a missing user, 400 for bad input, and 422 for an unsuitable permission target.
 */
using CloudServer.Data;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>
/// Operations console backing (gym staff accounts, audit viewer, license
/// event timeline, validation history, device inventory, feature permissions).
/// </summary>
public class SuperAdminExtras : ISuperAdminExtras
{
    /// <summary>
    /// Used for direct queries, the transaction and advisory locks in `UpdateOwnerUser`, and the
    /// permission rewrite.
    /// </summary>
    private readonly CloudDb _db;
    /// <summary>
    /// Identity manager used to load, update and re-role accounts, so its validation runs on every
    /// account write.
    /// </summary>
    private readonly UserManager<CloudUser> _users;
    private readonly IAuditService _audit;

    public SuperAdminExtras(CloudDb db, UserManager<CloudUser> users, IAuditService audit)
    {
        _db = db;
        _users = users;
        _audit = audit;
    }

    /// <summary>
    /// Returns gym-owner-scope users sorted by full name, optionally limited to one gym. Roles come
    /// from a second query that joins every user-role row to its role name and groups the rows by
    /// user. When a user has several roles, only the first row in the group is kept. A missing role
    /// or null role name shows as "Viewer", and a null gym shows as `Guid.Empty`.
    /// </summary>
    public async Task<ApiResponse<List<OwnerUserDto>>> ListOwnerUsers(Guid? gymId)
    {
        var users = _db.Users.AsNoTracking()
            .Where(u => u.Scope == "gym_owner");
        if (gymId.HasValue)
            users = users.Where(u => u.GymId == gymId.Value);
        var userList = await users.OrderBy(u => u.FullName).ToListAsync();

        var pairs = await _db.UserRoles.AsNoTracking()
            .Join(_db.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id,
                (ur, r) => new { ur.UserId, RoleName = r.Name })
            .ToListAsync();
        var roleByUser = pairs.GroupBy(x => x.UserId)
            .ToDictionary(g => g.Key, g => g.First().RoleName ?? "Viewer");

        var dtos = userList.Select(u => new OwnerUserDto
        {
            Id = u.Id,
            Email = u.Email ?? string.Empty,
            FullName = u.FullName,
            PhoneNumber = u.PhoneNumber,
            Role = roleByUser.GetValueOrDefault(u.Id, "Viewer"),
            GymId = u.GymId ?? Guid.Empty,
            BranchId = u.BranchId,
            IsActive = u.IsActive,
            CreatedAt = u.CreatedAt,
        }).ToList();
        return ApiResponse<List<OwnerUserDto>>.Success(dtos);
    }

    /// <summary>
    /// Unlike the list, this lookup does not filter on scope, so any user id resolves. The role is
    /// the first joined role name, or "Viewer" when there is none.
    /// </summary>
    public async Task<ApiResponse<OwnerUserDto>> GetOwnerUser(Guid id)
    {
        var u = await _db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (u is null)
            return ApiResponse<OwnerUserDto>.Fail("User not found", 404);
        var role = await _db.UserRoles.AsNoTracking()
            .Where(ur => ur.UserId == id)
            .Join(_db.Roles.AsNoTracking(), ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .FirstOrDefaultAsync();
        return ApiResponse<OwnerUserDto>.Success(new OwnerUserDto
        {
            Id = u.Id,
            Email = u.Email ?? string.Empty,
            FullName = u.FullName,
            PhoneNumber = u.PhoneNumber,
            Role = role ?? "Viewer",
            GymId = u.GymId ?? Guid.Empty,
            BranchId = u.BranchId,
            IsActive = u.IsActive,
            CreatedAt = u.CreatedAt,
        });
    }

    public async Task<ApiResponse<bool>> UpdateOwnerUser(Guid id, OwnerUserUpdateDto dto)
    {
        // The role is checked against `CloudRoles.GymScoped` before any database work, so an
        // unsupported role fails with 400 without opening a transaction.
        if (!CloudRoles.GymScoped.Contains(dto.Role))
            return ApiResponse<bool>.Fail($"Role '{dto.Role}' is not gym-scoped", 400);

        // Any return before `CommitAsync` leaves this transaction uncommitted. It is rolled back
        // when disposed, so nothing done through it is kept.
        await using var tx = await _db.Database.BeginTransactionAsync();

        var user = await _users.FindByIdAsync(id.ToString());
        if (user is null)
            return ApiResponse<bool>.Fail("User not found", 404);
        if (user.Scope != "gym_owner" || user.GymId is null)
            return ApiResponse<bool>.Fail("Gym staff account required", 400);

        // `pg_advisory_xact_lock` blocks until the lock is free and holds it until the transaction
        // ends. The key is a hash of "branches:" plus the gym id, so only callers using the same
        // gym contend.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + user.GymId.Value}))");
        // A second lock covers the gym's staff. Both locks are always taken in the same order,
        // branches then staff, so two concurrent calls of this method for the same gym cannot each
        // hold one lock while waiting on the other.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"staff:" + user.GymId.Value}))");

        // Re-read under locks to avoid racing concurrent changes.
        await _db.Entry(user).ReloadAsync();

        // A null branch id skips this check and clears the branch assignment further down. A
        // non-null id must name a branch of the user's own gym that is active and not deleted, or
        // the call fails with 400.
        if (dto.BranchId is not null)
        {
            var branchOk = await _db.GymBranches.AnyAsync(b =>
                b.Id == dto.BranchId &&
                b.GymId == user.GymId &&
                b.IsActive && !b.IsDeleted);
            if (!branchOk)
                return ApiResponse<bool>.Fail("اختر فرعًا فعالًا تابعًا للنادي", 400);
        }

        user.FullName = dto.FullName;
        user.PhoneNumber = dto.PhoneNumber;
        user.BranchId = dto.BranchId;
        user.IsActive = dto.IsActive;
        var res = await _users.UpdateAsync(user);
        if (!res.Succeeded)
            return ApiResponse<bool>.Fail(string.Join("; ", res.Errors.Select(e => e.Description)), 400);

        // Roles are replaced, not merged. All current roles are removed and `dto.Role` is added,
        // leaving the user with exactly one role. If adding fails, the early return leaves the
        // removal uncommitted.
        var currentRoles = await _users.GetRolesAsync(user);
        if (currentRoles.Count > 0)
        {
            var removed = await _users.RemoveFromRolesAsync(user, currentRoles);
            if (!removed.Succeeded)
                return ApiResponse<bool>.Fail("تعذر تحديث الدور", 400);
        }
        var added = await _users.AddToRoleAsync(user, dto.Role);
        if (!added.Succeeded)
            return ApiResponse<bool>.Fail("تعذر تعيين الدور", 400);
        // The audit entry is written before the commit, inside the same request. The before-state
        // is passed as null and the after-state is the incoming DTO.
        await _audit.Log("admin.owner_user.update", "user", id, null, dto, user.GymId);
        await tx.CommitAsync();
        return ApiResponse<bool>.Success(true);
    }

    public async Task<ApiResponse<bool>> DeleteOwnerUser(Guid id)
    {
        // Soft delete: the account is kept and only marked inactive, so it still appears in the
        // listings with `IsActive` false. No scope check is made here, and no transaction or lock
        // is used.
        var user = await _users.FindByIdAsync(id.ToString());
        if (user is null)
            return ApiResponse<bool>.Fail("User not found", 404);
        user.IsActive = false;
        var res = await _users.UpdateAsync(user);
        if (!res.Succeeded)
            return ApiResponse<bool>.Fail(string.Join("; ", res.Errors.Select(e => e.Description)), 400);
        await _audit.Log("admin.owner_user.delete", "user", id, null, null, user.GymId);
        return ApiResponse<bool>.Success(true);
    }

    public async Task<ApiResponse<List<AuditLogDto>>> ListAuditLogs(Guid? gymId, int? take)
    {
        var q = _db.AuditLogs.AsNoTracking().AsQueryable();
        if (gymId.HasValue)
            q = q.Where(a => a.GymId == gymId.Value);
        // The row cap defaults to 200 and is capped at 1000. For example, null gives 200, 50 gives
        // 50 and 5000 gives 1000. Rows come newest first.
        var logs = await q.OrderByDescending(a => a.CreatedAt).Take(Math.Min(take ?? 200, 1000))
            .Select(a => new AuditLogDto
            {
                Id = a.Id,
                ActorUserId = a.ActorUserId,
                ActorScope = a.ActorScope,
                GymId = a.GymId,
                Action = a.Action,
                Target = a.Target,
                TargetId = a.TargetId,
                Ip = a.Ip,
                CreatedAt = a.CreatedAt,
                BeforeJson = a.BeforeJson,
                AfterJson = a.AfterJson,
            }).ToListAsync();
        return ApiResponse<List<AuditLogDto>>.Success(logs);
    }

    /// <summary>
    /// Both filters are optional and combine with AND. Passing both keeps only events matching that
    /// gym and that installation.
    /// </summary>
    public async Task<ApiResponse<List<LicenseEventDto>>> ListLicenseEvents(Guid? gymId, Guid? installationId, int? take)
    {
        var q = _db.LicenseEvents.AsNoTracking().AsQueryable();
        if (gymId.HasValue)
            q = q.Where(e => e.GymId == gymId.Value);
        if (installationId.HasValue)
            q = q.Where(e => e.InstallationId == installationId.Value);
        // Uses the same 200 default and 1000 cap as the audit log, ordered by `OccurredAt`
        // descending.
        var events = await q.OrderByDescending(e => e.OccurredAt).Take(Math.Min(take ?? 200, 1000))
            .Select(e => new LicenseEventDto
            {
                Id = e.Id,
                InstallationId = e.InstallationId,
                GymId = e.GymId,
                EventType = e.EventType,
                Detail = e.Detail,
                ActorUserId = e.ActorUserId,
                OccurredAt = e.OccurredAt,
            }).ToListAsync();
        return ApiResponse<List<LicenseEventDto>>.Success(events);
    }

    /// <summary>
    /// The installation id is required here, so history is always for one installation. It is
    /// newest first, with the same 200/1000 limits.
    /// </summary>
    public async Task<ApiResponse<List<ValidationHistoryDto>>> ListValidations(Guid installationId, int? take)
    {
        var rows = await _db.InstallationValidations.AsNoTracking()
            .Where(v => v.InstallationId == installationId)
            .OrderByDescending(v => v.ValidatedAt).Take(Math.Min(take ?? 200, 1000))
            .Select(v => new ValidationHistoryDto
            {
                Id = v.Id,
                InstallationId = v.InstallationId,
                ValidatedAt = v.ValidatedAt,
                ClientIp = v.ClientIp,
                ClientClock = v.ClientClock,
                Outcome = v.Outcome,
            }).ToListAsync();
        return ApiResponse<List<ValidationHistoryDto>>.Success(rows);
    }

    public async Task<ApiResponse<List<InstallationDeviceDto>>> ListDevices(
        Guid? gymId, Guid? installationId)
    {
        var q = _db.InstallationDevices.AsNoTracking()
            .Include(d => d.Installation)
            .AsQueryable();
        // The gym filter goes through the device's installation, since the gym id is read from
        // `d.Installation`.
        if (gymId.HasValue) q = q.Where(d => d.Installation.GymId == gymId.Value);
        if (installationId.HasValue)
            q = q.Where(d => d.InstallationId == installationId.Value);
        // There is no caller-supplied limit. At most 2000 devices return, ordered by most recent
        // heartbeat first.
        var devices = await q.OrderByDescending(d => d.LastHeartbeatAt)
            .Take(2000)
            .Select(d => new InstallationDeviceDto
            {
                Id = d.Id,
                InstallationId = d.InstallationId,
                DeviceType = d.DeviceType,
                DeviceId = d.DeviceId,
                Label = d.Label,
                FirmwareVersion = d.FirmwareVersion,
                IsOnline = d.IsOnline,
                Status = d.Status,
                LastHeartbeatAt = d.LastHeartbeatAt,
            }).ToListAsync();
        return ApiResponse<List<InstallationDeviceDto>>.Success(devices);
    }

    public async Task<ApiResponse<List<AdminUserFeaturePermissionDto>>>
        GetOwnerUserPermissions(Guid userId)
    {
        var user = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId);
        if (user is null) return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail("User not found", 404);
        // Checks run in order: a missing user gives 404, a scope other than gym_owner gives 422,
        // and a missing or empty gym id gives 422. The same sequence guards
        // `SetOwnerUserPermissions`.
        if (user.Scope != "gym_owner")
            return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail(
                "Target user is not a gym-owner-scope user", 422);
        if (user.GymId is null || user.GymId == Guid.Empty)
            return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail(
                "Target user has no gym assignment", 422);

        // Returns only the stored rows for the user, sorted by feature name. An empty list means
        // the user has no granted features.
        var perms = await _db.UserFeaturePermissions.AsNoTracking()
            .Where(p => p.UserId == userId)
            .Select(p => new AdminUserFeaturePermissionDto
            {
                Id = p.Id,
                UserId = p.UserId,
                GymId = p.GymId,
                Feature = p.Feature,
                GrantedAt = p.GrantedAt,
                GrantedByUserId = p.GrantedByUserId,
            })
            .OrderBy(p => p.Feature)
            .ToListAsync();
        return ApiResponse<List<AdminUserFeaturePermissionDto>>.Success(perms);
    }

    public async Task<ApiResponse<List<AdminUserFeaturePermissionDto>>>
        SetOwnerUserPermissions(Guid userId, AdminSetUserFeaturePermissionsRequest req)
    {
        var user = await _db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == userId);
        if (user is null) return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail("User not found", 404);
        if (user.Scope != "gym_owner")
            return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail(
                "Target user is not a gym-owner-scope user", 422);
        if (user.GymId is null || user.GymId == Guid.Empty)
            return ApiResponse<List<AdminUserFeaturePermissionDto>>.Fail(
                "Target user has no gym assignment", 422);

        // The gym id stored on new permission rows comes from the user record, not from the
        // request.
        var gymId = user.GymId.Value;

        // Replace the user's full permission set with the requested list.
        // We delete-then-insert (no upsert).
        var existing = await _db.UserFeaturePermissions
            .Where(p => p.UserId == userId)
            .ToListAsync();
        _db.UserFeaturePermissions.RemoveRange(existing);

        // Requested features are normalised before insert. Null, empty and whitespace entries are
        // dropped, the rest are trimmed and lowercased, and duplicates are removed. For example,
        // ["  Reports", "reports", " ", "Members"] becomes "reports" and "members". A null or
        // empty `Features` list removes all of the user's permissions.
        var desired = (req.Features ?? new List<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim().ToLowerInvariant())
            .Distinct()
            .Select(f => new UserFeaturePermission
            {
                UserId = userId,
                GymId = gymId,
                Feature = f,
                GrantedAt = DateTime.UtcNow,
            })
            .ToList();

        _db.UserFeaturePermissions.AddRange(desired);
        // Removals and inserts are saved in one `SaveChangesAsync` call, so the old set and the
        // new set are written together.
        await _db.SaveChangesAsync();

        // The response is built from the newly added entities after the save, so any key the save
        // assigns is included. `GrantedByUserId` is never set here, so it keeps its default value.
        var result = desired.Select(p => new AdminUserFeaturePermissionDto
        {
            Id = p.Id,
            UserId = p.UserId,
            GymId = p.GymId,
            Feature = p.Feature,
            GrantedAt = p.GrantedAt,
            GrantedByUserId = p.GrantedByUserId,
        }).ToList();
        return ApiResponse<List<AdminUserFeaturePermissionDto>>.Success(result);
    }
}
