/*
 * Manages a member's self-service portal account: reading its status, issuing an invite token and
 * disabling it. Invite and Disable each run in one transaction. They take the gym lock, a shared
 * Postgres advisory lock on login codes, and then a per-account advisory lock. They reload the
 * account so the Version check sees committed state. Callers send the Version they last read, and
 * a mismatch returns 409.
 */
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Cryptography;
using static CloudServer.Helpers.CurrentUser;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/members/{memberId:guid}/portal")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
[CloudServer.Filters.TenantScope("gym_owner")]
public sealed class TenantMemberAccountsController : TenantBaseController
{
    IDataProtectionProvider protection;
    IAuditService audit;

    public TenantMemberAccountsController(CloudDb db, IDataProtectionProvider protection, IAuditService audit) : base(db)
    {
        this.protection = protection;
        this.audit = audit;
    }

    /// <summary>
    /// Putting the gym id in the purpose means a cipher protected under one gym cannot be
    /// unprotected by another gym's protector.
    /// </summary>
    IDataProtector Protector => protection.CreateProtector("cGym.MemberInvite", GymId.ToString("N"));

    [HttpGet]
    public async Task<IActionResult> Get(Guid memberId)
    {
        if (!await Db.TenantMembers.AnyAsync(m => m.Id == memberId && m.GymId == GymId && !m.IsDeleted)) return NotFound();
        var account = await Db.TenantMemberAccounts.SingleOrDefaultAsync(a => a.GymId == GymId && a.MemberId == memberId && !a.IsDeleted);
        // With no account, version is 0, which is the value Invite and Disable expect in
        // dto.Version for a member never invited; portalActive turns true only once a password
        // hash exists.
        return Ok(new
        {
            version = account?.Version ?? 0,
            loginCode = account?.LoginCode,
            enabled = account?.Enabled ?? false,
            portalActive = account?.PasswordHash != null,
            inviteExpiresAt = account?.InviteExpiresAt,
            lastLoginAt = account?.LastLoginAt
        });
    }

    [HttpPost("invite")]
    public async Task<IActionResult> Invite(Guid memberId, MemberInviteDto dto)
    {
        // RequestId is the key that lets a retried invite be recognised and answered with the same
        // token.
        if (dto.RequestId == Guid.Empty) return BadRequest();
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(Db, GymId);
        // This lock is not gym-scoped, because the login-code uniqueness check below searches
        // accounts of every gym.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"member-login-codes"}))");
        if (!await Db.TenantMembers.AnyAsync(m => m.Id == memberId && m.GymId == GymId && !m.IsDeleted)) return NotFound();
        var account = await Db.TenantMemberAccounts.SingleOrDefaultAsync(a => a.GymId == GymId && a.MemberId == memberId && !a.IsDeleted);
        if (account != null)
        {
            await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"member-account:" + account.Id}))");
            // Reloading after the lock replaces values read before it with the latest committed
            // row.
            await Db.Entry(account).ReloadAsync();
        }
        // A retry returns the stored token, decrypted, but only for the same actor while the
        // cipher is still present and unexpired; after Disable clears the cipher, the retry gets
        // 409. A null account never matches, since null differs from any Guid.
        if (account?.InviteRequestId == dto.RequestId)
        {
            if (account.InviteActorId != GetUserId() || account.InviteCipher == null || account.InviteExpiresAt <= DateTime.UtcNow)
                return Conflict(new { message = "رابط الدعوة مستخدم أو منتهٍ؛ ابدأ دعوة جديدة" });
            return Ok(new { loginCode = account.LoginCode, version = account.Version, inviteExpiresAt = account.InviteExpiresAt, inviteToken = Protector.Unprotect(account.InviteCipher), replay = true });
        }
        // This check follows the replay branch so that a retry whose first attempt already raised
        // Version still gets its original answer.
        if ((account?.Version ?? 0) != dto.Version) return Conflict(new { message = "تغير حساب المشترك؛ حدّث الصفحة" });
        if (account == null)
        {
            string code;
            // The code has eight digits, from 10000000 to 99999999, because the upper bound is
            // exclusive. Generation repeats until the code is unused by any account.
            do code = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString(CultureInfo.InvariantCulture);
            while (await Db.TenantMemberAccounts.AnyAsync(x => x.LoginCode == code));
            account = new TenantMemberAccount { GymId = GymId, MemberId = memberId, LoginCode = code, Version = 0 };
            Db.TenantMemberAccounts.Add(account);
        }
        // 32 random bytes give a 64-character hex token. Only its hash and a protected copy are
        // stored.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        account.InviteHash = TenantMemberAuthentication.Hash(token);
        account.InviteCipher = Protector.Protect(token);
        // For example, an invite issued at 10:00 UTC expires at 10:00 UTC the next day, and
        // retries after that get 409.
        account.InviteExpiresAt = DateTime.UtcNow.AddHours(24);
        // A new account goes from Version 0 to 1, so the client's next request must send 1.
        account.InviteRequestId = dto.RequestId; account.InviteActorId = GetUserId(); account.Version++;
        await Db.SaveChangesAsync();
        // same transaction as mutation (invite secret not logged)
        await audit.Log("member.portal-invite", "member", memberId, null,
            new { account.Version, account.InviteExpiresAt }, GymId);
        await tx.CommitAsync();
        return Ok(new { loginCode = account.LoginCode, version = account.Version, inviteExpiresAt = account.InviteExpiresAt, inviteToken = token, replay = false });
    }

    [HttpPost("disable")]
    public async Task<IActionResult> Disable(Guid memberId, MemberDisableDto dto)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(Db, GymId);
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"member-login-codes"}))");
        if (!await Db.TenantMembers.AnyAsync(m => m.Id == memberId && m.GymId == GymId && !m.IsDeleted)) return NotFound();
        var account = await Db.TenantMemberAccounts.SingleOrDefaultAsync(a => a.GymId == GymId && a.MemberId == memberId && !a.IsDeleted);
        if (account != null)
        {
            await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"member-account:" + account.Id}))");
            await Db.Entry(account).ReloadAsync();
        }
        // With no account and dto.Version 0, Disable changes nothing and still returns 204.
        if ((account?.Version ?? 0) != dto.Version)
            return Conflict(new { message = "تغير حساب المشترك؛ حدّث الصفحة" });
        if (account != null)
        {
            // Clearing InviteCipher stops the replay branch of Invite from returning the old
            // token; InviteExpiresAt and InviteRequestId are left as they were.
            account.Enabled = false; account.SessionVersion++; account.InviteHash = null; account.InviteCipher = null; account.Version++;
            await Db.SaveChangesAsync();
            // Revoke runs after the first save and is persisted by a second save in the same
            // transaction, so both changes commit together or not at all.
            MemberPortalSessionHardening.Revoke(Db, memberId, "ADMIN_DISABLED", GymId);
            await Db.SaveChangesAsync();
            await audit.Log("member.portal-disable", "member", memberId, null, new { account.Version }, GymId);
        }
        await tx.CommitAsync();
        return NoContent();
    }
}
