/*
 * Handles password login with optional second-factor checks and issues a seven-day JWT, resolves
 * the calling user's profile, and creates gym-scoped staff accounts. Login and staff creation each
 * take a PostgreSQL transaction-scoped advisory lock. The lock serializes concurrent MFA attempts
 * for one user, and it serializes concurrent account creation for one gym so the staff-limit count
 * and the insert can't interleave. Failed attempts feed Identity's lockout counter only when
 * lockout is enabled for the user.
 */
using System.Security.Cryptography;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

namespace CloudServer.Services;

public class AuthService : IAuthService
{
    private readonly UserManager<CloudUser> _users;
    private readonly RoleManager<CloudRole> _roles;
    private readonly CloudDb _db;
    private readonly IConfiguration _cfg;

    public AuthService(UserManager<CloudUser> users, RoleManager<CloudRole> roles, CloudDb db, IConfiguration cfg)
    { _users = users; _roles = roles; _db = db; _cfg = cfg; }

    public async Task<ApiResponse<LoginResponse>> Login(LoginRequest req)
    {
        var user = await _users.FindByEmailAsync(req.Email);
        // Unknown, inactive and locked-out users get the same 401 as a wrong password, so the
        // response does not reveal which check failed.
        if (user == null || !user.IsActive || await _users.IsLockedOutAsync(user))
            return ApiResponse<LoginResponse>.Fail("Invalid credentials", 401);

        var ok = await _users.CheckPasswordAsync(user, req.Password);
        if (!ok)
        {
            if (user.LockoutEnabled) await _users.AccessFailedAsync(user);
            return ApiResponse<LoginResponse>.Fail("Invalid credentials", 401);
        }

        if (user.TwoFactorEnabled)
        {
            // If both codes are blank, login stops with "mfa_required" so the client can prompt
            // for a code; the password has already been verified at this point.
            if (string.IsNullOrWhiteSpace(req.TwoFactorCode) && string.IsNullOrWhiteSpace(req.RecoveryCode))
                return ApiResponse<LoginResponse>.Fail("mfa_required", 401);

            await using var factorTx = await _db.Database.BeginTransactionAsync();
            // The advisory lock is held until the transaction ends, so two requests for the same
            // user cannot check or redeem codes at the same time. Reloading after taking the lock
            // reads the stored recovery codes and failure count as they stand once the lock is
            // held.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT pg_advisory_xact_lock(hashtext({"mfa:" + user.Id}))");
            await _db.Entry(user).ReloadAsync();
            var recoveryCode = !string.IsNullOrWhiteSpace(req.RecoveryCode);
            // A recovery code takes precedence when both are sent. Authenticator codes have spaces
            // and hyphens stripped, so "123 456" and "123-456" are both checked as "123456".
            var factorOk = recoveryCode
                ? (await _users.RedeemTwoFactorRecoveryCodeAsync(user, req.RecoveryCode!.Trim())).Succeeded
                : await _users.VerifyTwoFactorTokenAsync(user, TokenOptions.DefaultAuthenticatorProvider,
                    req.TwoFactorCode!.Replace(" ", "").Replace("-", ""));
            if (!factorOk)
            {
                if (user.LockoutEnabled) await _users.AccessFailedAsync(user);
                // The transaction is committed even on failure so the incremented failure count is
                // kept.
                await factorTx.CommitAsync();
                return ApiResponse<LoginResponse>.Fail("mfa_invalid", 401);
            }

            await factorTx.CommitAsync();
        }

        // After full success the failure counter is cleared, but only if it is non-zero, which
        // avoids an extra write.
        if (user.AccessFailedCount > 0) await _users.ResetAccessFailedCountAsync(user);

        var roles = await _users.GetRolesAsync(user);
        // Only the first role is put in the token; a user with no role is treated as "Viewer".
        var role = roles.FirstOrDefault() ?? "Viewer";

        // The environment variable is checked before configuration; if both are missing, login
        // throws instead of signing with no key.
        var jwtSecret = Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET")
            ?? _cfg["Jwt:SecretKey"]
            ?? throw new InvalidOperationException("JWT secret missing. Set CLOUD_JWT_SECRET env var.");
        var issuer = _cfg["Jwt:Issuer"] ?? throw new InvalidOperationException("Jwt:Issuer missing");
        const int days = 7;
        var token = JwtTokenHelper.Generate(user.Id, role, user.Scope, user.GymId, user.BranchId,
            issuer, days, jwtSecret, user.SecurityStamp);

        return ApiResponse<LoginResponse>.Success(new LoginResponse
        {
            Token     = token,
            UserId    = user.Id,
            Email     = user.Email ?? string.Empty,
            FullName  = user.FullName,
            Role      = role,
            Scope     = user.Scope,
            GymId     = user.GymId,
            BranchId  = user.BranchId,
            ExpiresAt = DateTime.UtcNow.AddDays(days)
        }, "Login successful");
    }

    public async Task<ApiResponse<OwnerUserDto>> GetMe()
    {
        var uid = CurrentUser.GetUserId();
        if (uid == null) return ApiResponse<OwnerUserDto>.Fail("Unauthorized", 401);

        var u = await _users.FindByIdAsync(uid.Value.ToString());
        if (u == null) return ApiResponse<OwnerUserDto>.Fail("User not found", 404);

        var roles = await _users.GetRolesAsync(u);
        var role  = roles.FirstOrDefault() ?? "Viewer";
        return ApiResponse<OwnerUserDto>.Success(ToDto(u, role));
    }

    public async Task<ApiResponse<OwnerUserDto>> CreateOwnerUser(Guid gymId, CreateOwnerUserRequest req)
    {
        if (!CloudRoles.GymScoped.Contains(req.Role))
            return ApiResponse<OwnerUserDto>.Fail($"Role '{req.Role}' is not gym-scoped", 400);

        // A transaction is started only if the caller has none. Otherwise this work joins the
        // caller's transaction and leaves the commit and disposal to the caller.
        var transaction = _db.Database.CurrentTransaction == null
            ? await _db.Database.BeginTransactionAsync() : null;
        try
        {
            // Locking on the gym id makes concurrent creations for one gym run one after another,
            // so two requests cannot both pass the staff-limit check below.
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + gymId}))");

            var gymExists = await _db.Gyms.AnyAsync(g => g.Id == gymId && !g.IsDeleted);
            if (!gymExists) return ApiResponse<OwnerUserDto>.Fail("النادي غير موجود", 400);

            if (req.BranchId.HasValue)
            {
                var branchOk = await _db.GymBranches.AnyAsync(b =>
                    b.Id == req.BranchId && b.GymId == gymId && b.IsActive && !b.IsDeleted);
                if (!branchOk) return ApiResponse<OwnerUserDto>.Fail("اختر فرعًا فعالًا تابعًا للنادي", 400);
            }

            // A gym with no active plan, or a plan whose limit is 0, has no staff limit. With a
            // limit of 5 and 5 active users already linked to the gym, the request fails with 409.
            var staffLimit = await _db.Gyms.Where(g => g.Id == gymId)
                .Select(g => g.ActivePlan == null ? 0 : g.ActivePlan.MaxOwnerUsers).SingleAsync();
            if (staffLimit > 0)
            {
                var staffCount = await _db.Users.CountAsync(u => u.GymId == gymId && u.IsActive);
                if (staffCount >= staffLimit)
                    return ApiResponse<OwnerUserDto>.Fail("تم الوصول إلى عدد حسابات الموظفين في ترخيص الصالة", 409);
            }

            var existing = await _users.FindByEmailAsync(req.Email);
            if (existing != null) return ApiResponse<OwnerUserDto>.Fail("Email already in use", 400);

            // Missing roles are created on demand, but only names already accepted by
            // CloudRoles.GymScoped reach this point.
            if (!await _roles.RoleExistsAsync(req.Role))
                await _roles.CreateAsync(new CloudRole { Name = req.Role });

            var user = new CloudUser
            {
                UserName = req.Email, Email = req.Email, FullName = req.FullName,
                PhoneNumber = req.PhoneNumber, Scope = "gym_owner", GymId = gymId,
                BranchId = req.BranchId, IsActive = true
            };
            var create = await _users.CreateAsync(user, req.Password);
            if (!create.Succeeded)
                return ApiResponse<OwnerUserDto>.Fail(string.Join("; ", create.Errors.Select(e => e.Description)), 400);

            var assign = await _users.AddToRoleAsync(user, req.Role);
            if (!assign.Succeeded)
                return ApiResponse<OwnerUserDto>.Fail("تعذر تعيين دور الموظف", 400);
            // Any early return above skips this commit, so disposal in finally rolls back the
            // locked transaction, including a user row created before a failed role assignment.
            if (transaction != null) await transaction.CommitAsync();

            return ApiResponse<OwnerUserDto>.Success(ToDto(user, req.Role), "Created", 201);
        }
        finally
        {
            if (transaction != null) await transaction.DisposeAsync();
        }
    }

    private static OwnerUserDto ToDto(CloudUser u, string role) => new()
    {
        Id = u.Id, Email = u.Email ?? string.Empty, FullName = u.FullName,
        PhoneNumber = u.PhoneNumber, Role = role,
        GymId = u.GymId ?? Guid.Empty, BranchId = u.BranchId,
        IsActive = u.IsActive, CreatedAt = u.CreatedAt,
    };
}
