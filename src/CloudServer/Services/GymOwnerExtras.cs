/*
 * Serves the gym portal's reads and writes against the cloud database, with every query and change
 * restricted to the caller's gym from CurrentUser, and, for attendance, access and device
 * listings, to the caller's branch when one is set. The listing methods build no-tracking queries,
 * sort newest first, cap the row count and project straight into DTOs. UpdateOwnerUser runs inside
 * a database transaction that takes two per-gym advisory locks, reloads the user, checks the
 * last-owner rule, writes profile fields, replaces the role set, audits, then commits.
 * DeleteOwnerUser is a soft delete that shares the last-owner check through
 * LastActiveOwnerRefusal.
 */
using System.Collections.Generic;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

// Houses the gym-portal additions:
//   * capped + filtered audit / attendance / access / license-event listings
//   * member-user lifecycle (edit profile, deactivate)
//   * per-installation device registry
// Every method is gym- (and where applicable branch-) scoped through CurrentUser, so the
// gym portal can only ever see its own rows.
public class GymOwnerExtras : IGymOwnerExtras
{
    /// <summary>
    /// UserManager handles user lookup, updates and roles, while CloudDb is used directly for log
    /// tables, branches, devices, the transaction and the advisory locks.
    /// </summary>
    private readonly CloudDb _db;
    private readonly UserManager<CloudUser> _users;
    private readonly IAuditService _audit;

    public GymOwnerExtras(CloudDb db, UserManager<CloudUser> users, IAuditService audit)
    {
        _db = db;
        _users = users;
        _audit = audit;
    }

    /// <summary>
    /// Read on each use rather than cached, so inside EF queries it is evaluated when the query
    /// runs and sent as a parameter; a caller without a gym claim gets InvalidOperationException
    /// instead of an unfiltered query.
    /// </summary>
    private Guid GymId => CurrentUser.GetGymId() ?? throw new InvalidOperationException("Missing gym scope");

    // The gym's last active GymOwner may be neither demoted nor deactivated.
    private async Task<ApiResponse<bool>?> LastActiveOwnerRefusal(Guid? gymId) =>
        (await _users.GetUsersInRoleAsync("GymOwner")).Count(u => u.GymId == gymId && u.IsActive) <= 1
            ? ApiResponse<bool>.Fail("Cannot deactivate the last GymOwner. The gym must always have at least one active owner.", 409)
            : null;

    public async Task<ApiResponse<List<AttendanceLogDto>>> ListAttendance(DateTime? since, int? take)
    {
        // Without since, the window is the last 30 days in UTC.
        var cutoff = since ?? DateTime.UtcNow.AddDays(-30);
        var q = _db.CloudAttendanceLogs.AsNoTracking()
            .Where(a => a.GymId == GymId && a.At >= cutoff);
        // A branch-scoped caller is narrowed further; a caller with no branch id sees every branch
        // of the gym.
        var branch = CurrentUser.GetBranchId();
        if (branch != null) q = q.Where(a => a.BranchId == branch);

        // The limit defaults to 500 and is clamped to 5000, e.g. take 8000 returns at most 5000
        // rows and a null take returns at most 500.
        var rows = await q.OrderByDescending(a => a.At).Take(Math.Min(take ?? 500, 5000))
            .Select(a => new AttendanceLogDto
            {
                Id = a.Id, GymId = a.GymId, BranchId = a.BranchId, MemberId = a.MemberId,
                At = a.At, Direction = a.Direction, Source = a.Source,
            }).ToListAsync();
        return ApiResponse<List<AttendanceLogDto>>.Success(rows, null, 200);
    }

    public async Task<ApiResponse<List<AccessLogDto>>> ListAccess(DateTime? since, int? take)
    {
        // Same 30-day default window, branch narrowing and 500/5000 limits as ListAttendance,
        // applied to gate access records.
        var cutoff = since ?? DateTime.UtcNow.AddDays(-30);
        var q = _db.CloudAccessLogs.AsNoTracking()
            .Where(a => a.GymId == GymId && a.At >= cutoff);
        var branch = CurrentUser.GetBranchId();
        if (branch != null) q = q.Where(a => a.BranchId == branch);

        var rows = await q.OrderByDescending(a => a.At).Take(Math.Min(take ?? 500, 5000))
            .Select(a => new AccessLogDto
            {
                Id = a.Id, GymId = a.GymId, BranchId = a.BranchId, MemberId = a.MemberId,
                GateId = a.GateId, At = a.At, Outcome = a.Outcome, Reason = a.Reason,
            }).ToListAsync();
        return ApiResponse<List<AccessLogDto>>.Success(rows, null, 200);
    }

    public async Task<ApiResponse<List<LicenseEventDto>>> ListLicenseEvents(int? take)
    {
        // Filtered by gym only, with no date window or branch narrowing; the limit defaults to 200
        // and is clamped to 1000.
        var rows = await _db.LicenseEvents.AsNoTracking()
            .Where(e => e.GymId == GymId)
            .OrderByDescending(e => e.OccurredAt)
            .Take(Math.Min(take ?? 200, 1000))
            .Select(e => new LicenseEventDto
            {
                Id = e.Id, InstallationId = e.InstallationId, GymId = e.GymId, EventType = e.EventType,
                Detail = e.Detail, ActorUserId = e.ActorUserId, OccurredAt = e.OccurredAt,
            }).ToListAsync();
        return ApiResponse<List<LicenseEventDto>>.Success(rows, null, 200);
    }

    public async Task<ApiResponse<List<AuditLogDto>>> ListAuditLogs(int? take)
    {
        // Cap at 1000 and apply GymId filter at the SQL level — Take(N) then filter would
        // silently truncate; inverting gives stable behavior.
        var rows = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.GymId == GymId)
            .OrderByDescending(a => a.CreatedAt)
            .Take(Math.Min(take ?? 200, 1000))
            .Select(a => new AuditLogDto
            {
                Id = a.Id, ActorUserId = a.ActorUserId, ActorScope = a.ActorScope, GymId = a.GymId,
                Action = a.Action, Target = a.Target, TargetId = a.TargetId, Ip = a.Ip,
                CreatedAt = a.CreatedAt, BeforeJson = a.BeforeJson, AfterJson = a.AfterJson,
            }).ToListAsync();
        return ApiResponse<List<AuditLogDto>>.Success(rows, null, 200);
    }

    public async Task<ApiResponse<bool>> UpdateOwnerUser(Guid id, OwnerUserUpdateDto dto)
    {
        // Only gym-scoped roles may be assigned from the gym portal.
        if (!CloudRoles.GymScoped.Contains(dto.Role))
            return ApiResponse<bool>.Fail($"Role '{dto.Role}' is not gym-scoped", 400);

        // The transaction must exist before the advisory locks, since transaction-level locks are
        // held only until it ends; every early return disposes it uncommitted, which rolls it back
        // and frees the locks.
        await using var transaction = await _db.Database.BeginTransactionAsync();

        var user = await _users.FindByIdAsync(id.ToString());
        // A user from another gym gets the same 404 as an unknown id, so the response does not
        // reveal whether an id exists in another tenant.
        if (user is null || user.GymId != GymId)
            return ApiResponse<bool>.Fail("User not found", 404);
        if (user.Scope != "gym_owner" || user.GymId is null)
            return ApiResponse<bool>.Fail("Gym staff account required", 400);

        // PostgreSQL transaction advisory locks release on commit/rollback.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + user.GymId.Value}))");
        // Each lock call blocks until no other transaction holds the same per-gym key, so
        // concurrent staff edits in one gym run one after another. The interpolated key is sent as
        // a parameter rather than spliced into the SQL text.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"staff:" + user.GymId.Value}))");
        // The user was loaded before the locks were taken, so it is reloaded to see any change
        // committed while waiting, such as another request deactivating this owner.
        await _db.Entry(user).ReloadAsync();

        // The branch must belong to the member's own gym (avoid cross-tenant id smuggling).
        if (dto.BranchId.HasValue && !await _db.GymBranches.AnyAsync(b =>
                b.Id == dto.BranchId && b.GymId == user.GymId && b.IsActive && !b.IsDeleted))
            return ApiResponse<bool>.Fail("اختر فرعًا فعالًا تابعًا للنادي", 400);

        // Prevent demoting or deactivating the last active GymOwner of the gym.
        var existingRoles = await _users.GetRolesAsync(user);
        // The refusal applies only when an active GymOwner would lose the role or be deactivated.
        // Example: the gym has one active GymOwner and the request sets IsActive false; the count
        // of active owners is 1, which is <= 1, so 409 is returned before anything is written.
        if (user.IsActive && existingRoles.Contains("GymOwner") && (dto.Role != "GymOwner" || !dto.IsActive)
            && await LastActiveOwnerRefusal(user.GymId) is { } lastOwner)
            return lastOwner;

        user.FullName = dto.FullName;
        user.PhoneNumber = dto.PhoneNumber;
        user.BranchId = dto.BranchId;
        user.IsActive = dto.IsActive;

        // Profile fields are saved before the role change; a failure returns the Identity error
        // descriptions joined with semicolons.
        var update = await _users.UpdateAsync(user);
        if (!update.Succeeded)
            return ApiResponse<bool>.Fail(string.Join("; ", update.Errors.Select(e => e.Description)), 400);

        // Roles are replaced rather than merged: all current roles are removed, then dto.Role is
        // added, so on success the user holds exactly that one role.
        var current = await _users.GetRolesAsync(user);
        if (current.Count > 0)
        {
            var removed = await _users.RemoveFromRolesAsync(user, current);
            if (!removed.Succeeded) return ApiResponse<bool>.Fail("تعذر تحديث الدور", 400);
        }

        var added = await _users.AddToRoleAsync(user, dto.Role);
        if (!added.Succeeded) return ApiResponse<bool>.Fail("تعذر تعيين الدور", 400);

        // The audit entry records the request body as the after-state and is written before the
        // commit.
        await _audit.Log("owner_user.update", "user", id, after: dto);
        await transaction.CommitAsync();
        return ApiResponse<bool>.Success(true, null, 200);
    }

    public async Task<ApiResponse<bool>> DeleteOwnerUser(Guid id)
    {
        // Prevent self-delete
        var callerId = CurrentUser.GetUserId();
        // Callers cannot deactivate their own account, whatever their role.
        if (callerId == id)
            return ApiResponse<bool>.Fail("Cannot delete yourself", 400);

        var user = await _users.FindByIdAsync(id.ToString());
        if (user is null || user.GymId != GymId)
            return ApiResponse<bool>.Fail("User not found", 404);

        // Prevent deactivating the last active GymOwner of the gym.
        var roles = await _users.GetRolesAsync(user);
        // GymId here equals the user's gym because of the check above, so the count covers the
        // same gym as the target.
        if (roles.Contains("GymOwner") && await LastActiveOwnerRefusal(GymId) is { } lastOwner)
            return lastOwner;

        // Soft delete: mark inactive.
        user.IsActive = false;
        // The account is kept with IsActive false rather than removed, and UpdateOwnerUser can set
        // IsActive back to true.
        var update = await _users.UpdateAsync(user);
        if (!update.Succeeded)
            return ApiResponse<bool>.Fail(string.Join("; ", update.Errors.Select(e => e.Description)), 400);
        await _audit.Log("owner_user.delete", "user", id);
        return ApiResponse<bool>.Success(true, null, 200);
    }

    // Device list joins the parent installation so a branch admin only sees their gate
    // readers.
    public async Task<ApiResponse<List<InstallationDeviceDto>>> ListMyDevices(Guid? installationId)
    {
        // Scoping goes through the parent installation's GymId and BranchId; an optional
        // installationId narrows the list to one installation.
        var q = _db.InstallationDevices.AsNoTracking().Include(d => d.Installation)
            .Where(d => d.Installation.GymId == GymId);
        if (installationId.HasValue) q = q.Where(d => d.InstallationId == installationId.Value);
        var branch = CurrentUser.GetBranchId();
        if (branch != null) q = q.Where(d => d.Installation.BranchId == branch);

        // A fixed cap of 2000 rows with no caller-supplied limit, most recent heartbeat first.
        var rows = await q.OrderByDescending(d => d.LastHeartbeatAt).Take(2000)
            .Select(d => new InstallationDeviceDto
            {
                Id = d.Id, InstallationId = d.InstallationId, DeviceType = d.DeviceType,
                DeviceId = d.DeviceId, Label = d.Label, FirmwareVersion = d.FirmwareVersion,
                IsOnline = d.IsOnline, Status = d.Status, LastHeartbeatAt = d.LastHeartbeatAt,
            })
            .ToListAsync();
        return ApiResponse<List<InstallationDeviceDto>>.Success(rows, null, 200);
    }
}
