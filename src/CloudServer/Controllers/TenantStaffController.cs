/*
 * Serves HTTP endpoints that list, show, invite, edit, re-role and disable the user accounts of
 * the caller's gym, and filters each lookup by the inherited GymId. Each endpoint that writes
 * opens a database transaction, makes its change through the auth service or UserManager, writes
 * an audit entry and commits only after that entry is logged. The edit, role and revoke endpoints
 * also take PostgreSQL advisory locks keyed on the gym, so those writes within one gym run one at
 * a time. An early return leaves the transaction uncommitted, and disposing it rolls it back.
 */
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Filters;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

// TenantStaffController — gym staff (front-desk, trainers) with owner-level
// access. Invite reuses the owner-invite flow (a gym owner may only invite
// gym-scoped roles); revoke soft-disables the account.
namespace CloudServer.Controllers;

/// <summary>
/// Callers need the SuperAdmin or GymOwner role plus the gym_owner tenant scope. GymId, Db and
/// CurrentUser come from TenantBaseController.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/staff")]
[Authorize(Roles = "SuperAdmin,GymOwner")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantStaffController : TenantBaseController
{
    private readonly IAuthService _auth;
    private readonly UserManager<CloudUser> _userManager;
    private readonly IAuditService _audit;

    public TenantStaffController(CloudDb db, IAuthService auth,
        UserManager<CloudUser> userManager, IAuditService audit) : base(db)
    {
        _auth = auth;
        _userManager = userManager;
        _audit = audit;
    }

    // One null-safe dto for get responses; Role defaulted so no null
    // leaks into the JSON.
    private static object ToStaffDto(CloudUser u, string? role) => new
    {
        id = u.Id,
        email = u.Email,
        fullName = u.FullName,
        phoneNumber = u.PhoneNumber,
        branchId = u.BranchId,
        createdAt = u.CreatedAt,
        role = role ?? string.Empty
    };

    [HttpGet]
    public async Task<IActionResult> List()
    {
        var gymId = GymId;
        var users = await Db.Users
            .Where(u => u.GymId == gymId)
            .OrderBy(u => u.FullName)
            .ToListAsync();

        var result = new List<object>(users.Count);
        foreach (var u in users)
        {
            // This looks up roles once per user. Under the single-role model only the first role
            // is shown, and a user with no role shows an empty string.
            var roles = await _userManager.GetRolesAsync(u);
            // A user counts as active only when IsActive is set and no lockout is in force. For
            // example, IsActive true with LockoutEnabled true and LockoutEnd an hour ahead gives
            // false, while a LockoutEnd in the past gives true.
            result.Add(new
            {
                id = u.Id,
                email = u.Email,
                fullName = u.FullName,
                phoneNumber = u.PhoneNumber,
                branchId = u.BranchId,
                createdAt = u.CreatedAt,
                role = roles.FirstOrDefault() ?? string.Empty,
                isActive = u.IsActive && (!u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= DateTimeOffset.UtcNow)
            });
        }
        return Ok(ApiResponse<object>.Success(result));
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Because the query filters on GymId as well as id, another gym's user gives the same 404
        // as a missing one.
        var u = await Db.Users.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (u == null) return NotFound(ApiResponse<object>.Fail("Staff member not found", 404));
        var roles = await _userManager.GetRolesAsync(u);
        // Unlike the rows from List, this shape carries no isActive field.
        return Ok(ApiResponse<object>.Success(ToStaffDto(u, roles.FirstOrDefault())));
    }

    [HttpPost("invite")]
    public async Task<IActionResult> Invite([FromBody] CreateOwnerUserRequest dto)
    {
        // Atomic mutation + audit; the response carries the service's own
        // status code without dereferencing Data.
        if (!CloudRoles.GymScoped.Contains(dto.Role))
            return BadRequest(ApiResponse<object>.Fail("دور الموظف غير صالح", 400));

        // The role is checked before any transaction opens. A result outside 2xx is never
        // committed, and its status code and body are still passed back unchanged.
        await using var transaction = await Db.Database.BeginTransactionAsync();
        var result = await _auth.CreateOwnerUser(GymId, dto);
        if (result.StatusCode is >= 200 and < 300)
        {
            await _audit.Log("staff.invite", "user", result.Data?.Id,
                null, new { dto.Email, dto.FullName, dto.Role }, GymId);
            await transaction.CommitAsync();
        }
        return StatusCode(result.StatusCode, result);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, UpdateStaffProfileRequest dto)
    {
        if (string.IsNullOrWhiteSpace(dto.FullName))
            return BadRequest(ApiResponse<object>.Fail("اسم الموظف مطلوب", 400));

        // Both locks are scoped to the transaction, so they hold until commit or dispose. The
        // branch check below relies on the branches lock to keep the chosen branch active until
        // the save.
        await using var tx = await Db.Database.BeginTransactionAsync();
        // Serialize against concurrent branch-lifecycle updates and staff
        // mutations; this prevents a branch from becoming unavailable after validation.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"staff:" + GymId}))");
        var u = await Db.Users.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (u is null) return NotFound(ApiResponse<object>.Fail("الموظف غير موجود", 404));
        // A null BranchId skips this check, and the save below then clears the user's branch.
        if (dto.BranchId.HasValue && !await Db.GymBranches.AnyAsync(b =>
                b.Id == dto.BranchId.Value && b.GymId == GymId && b.IsActive && !b.IsDeleted))
            return BadRequest(ApiResponse<object>.Fail("اختر فرعاً نشطاً تابعاً للصالة", 400));

        var email = dto.Email.Trim();
        var existing = await _userManager.FindByEmailAsync(email);
        // A match on the same user is allowed, so resubmitting an unchanged email causes no
        // conflict.
        if (existing is not null && existing.Id != id)
            return Conflict(ApiResponse<object>.Fail("البريد مستخدم لحساب آخر", 409));

        // The values are captured before any field changes so that they can serve as the audit's
        // before state.
        var before = new { u.FullName, u.Email, u.PhoneNumber, u.BranchId };
        u.FullName = dto.FullName.Trim();
        u.Email = email;
        // UserName is kept equal to the email, so the login name follows email changes.
        u.UserName = email;
        // A blank or whitespace-only phone number is stored as null, not as an empty string.
        u.PhoneNumber = string.IsNullOrWhiteSpace(dto.PhoneNumber) ? null : dto.PhoneNumber.Trim();
        u.BranchId = dto.BranchId;
        var saveResult = await _userManager.UpdateAsync(u);
        if (!saveResult.Succeeded)
            return BadRequest(ApiResponse<object>.Fail("تعذر حفظ بيانات الموظف؛ راجع البريد والحقول", 400));

        await _audit.Log("staff.update", "user", id, before,
            new { u.FullName, u.Email, u.PhoneNumber, u.BranchId }, GymId);
        await tx.CommitAsync();
        return Ok(ApiResponse<object>.Success(new
        {
            id = u.Id, fullName = u.FullName, email = u.Email, phoneNumber = u.PhoneNumber,
            u.BranchId
        }));
    }

    [HttpPut("{id:guid}/role")]
    public async Task<IActionResult> UpdateRole(Guid id, [FromBody] UpdateStaffRoleRequest dto)
    {
        var userId = CurrentUser.GetUserId();
        if (userId == id)
            return BadRequest(ApiResponse<object>.Fail("لا يمكن تغيير دور حسابك الحالي", 400));
        if (!CloudRoles.GymScoped.Contains(dto.Role))
            return BadRequest(ApiResponse<object>.Fail("دور الموظف غير صالح", 400));

        // Role update + audit in one tx; roles replaced (not appended) to
        // match the UI's single-role model.
        await using var transaction = await Db.Database.BeginTransactionAsync();
        // Serialize against concurrent staff mutations in the same gym.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"staff:" + GymId}))");
        var u = await Db.Users.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (u == null)
            return NotFound(ApiResponse<object>.Fail("Staff member not found", 404));

        // With the single-role model, the first role is treated as the old role for the audit.
        var current = await _userManager.GetRolesAsync(u);
        var oldRole = current.FirstOrDefault();
        // If the user already holds the requested role, no role is added or removed, even when
        // other roles are also held, and the audit still records the call.
        if (!current.Contains(dto.Role))
        {
            // The new role is added before the others are removed, so a failed add returns while
            // the old roles are still in place.
            var add = await _userManager.AddToRoleAsync(u, dto.Role);
            if (!add.Succeeded)
                return BadRequest(ApiResponse<object>.Fail("تعذر تعيين الدور", 400));
            // Example: current roles A and B with requested role C. C is added, then A and B are
            // removed, and the audit records A as the old role.
            var others = current.Where(r => r != dto.Role).ToList();
            if (others.Count > 0)
            {
                var remove = await _userManager.RemoveFromRolesAsync(u, others);
                if (!remove.Succeeded)
                    return BadRequest(ApiResponse<object>.Fail("تعذر تحديث الدور", 400));
            }
        }

        await _audit.Log("staff.role_update", "user", id,
            new { role = oldRole }, new { role = dto.Role }, GymId);
        await transaction.CommitAsync();
        return Ok(ApiResponse<object>.Success(new { id, role = dto.Role }, "Role updated"));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Revoke(Guid id)
    {
        var userId = CurrentUser.GetUserId();
        // The id is compared only when a user id is resolved.
        if (userId.HasValue && userId.Value == id)
            return BadRequest(ApiResponse<object>.Fail("Cannot revoke your own access", 400));

        // Soft-disable + audit in one tx.
        await using var transaction = await Db.Database.BeginTransactionAsync();
        // Serialize against concurrent staff mutations in the same gym.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"staff:" + GymId}))");
        var u = await Db.Users.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId);
        if (u == null)
            return NotFound(ApiResponse<object>.Fail("Staff member not found", 404));

        // Revoking an account that is already disabled still succeeds, and its audit shows
        // isActive going from false to false.
        var wasActive = u.IsActive;
        // Only the IsActive flag changes. Roles and lockout stay untouched, and List then reports
        // the account as inactive.
        u.IsActive = false;
        var saveResult = await _userManager.UpdateAsync(u);
        if (!saveResult.Succeeded)
            return BadRequest(ApiResponse<object>.Fail("تعذر إيقاف الموظف", 400));
        await _audit.Log("staff.revoke", "user", id,
            new { u.Email, u.FullName, isActive = wasActive },
            new { u.Email, u.FullName, isActive = false }, GymId);
        await transaction.CommitAsync();
        return Ok(ApiResponse<object>.Success(new { id = id }, "Staff member revoked"));
    }
}

/// <summary>
/// Under ApiController, a request that fails these annotations gets an automatic 400 before Update
/// runs.
/// </summary>
public record UpdateStaffProfileRequest(
    [Required, MaxLength(200)] string FullName,
    [Required, EmailAddress, MaxLength(254)] string Email,
    [MaxLength(32)] string? PhoneNumber,
    Guid? BranchId);

public class UpdateStaffRoleRequest
{
    /// <summary>
    /// Required rejects null and empty strings, so an omitted Role keeps its empty default and
    /// fails validation.
    /// </summary>
    [Required]
    public string Role { get; set; } = string.Empty;
}
