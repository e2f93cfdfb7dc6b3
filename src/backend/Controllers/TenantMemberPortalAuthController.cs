using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using CloudServer.Data;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/member-portal/auth")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class TenantMemberPortalAuthController(CloudDb db, IAntiforgery antiforgery, IConfiguration cfg, IWebHostEnvironment env, IAuditService audit) : ControllerBase
{
    static readonly PasswordHasher<TenantMemberAccount> Hasher = new();
    bool ValidBrowser() => Request.Headers["X-CGYM-Browser"] == "1" && BrowserSessionSecurity.AllowedOrigin(Request, cfg, env);
    [HttpPost("login"), EnableRateLimiting("login")]
    public async Task<IActionResult> Login(MemberPortalLoginDto dto)
    {
        if (!ValidBrowser()) return BadRequest();
        var a = await db.TenantMemberAccounts.SingleOrDefaultAsync(x => x.LoginCode == dto.LoginCode && !x.IsDeleted);
        if (a == null) return Unauthorized(new { message = "بيانات الدخول غير صحيحة أو الحساب متوقف" });
        await using var tx = await db.Database.BeginTransactionAsync();
        await Lock(a.Id);
        // Reloads after the lock so the checks below see values committed by a request that held
        // the lock first.
        await db.Entry(a).ReloadAsync();
        // Returning here disposes the transaction uncommitted, which releases the lock. The
        // message matches the unknown-code case, so the response does not reveal the cause.
        if (!a.Enabled || a.PasswordHash == null || a.LockedUntil > DateTime.UtcNow || !await Usable(a)) return Unauthorized(new { message = "بيانات الدخول غير صحيحة أو الحساب متوقف" });
        var r = Hasher.VerifyHashedPassword(a, a.PasswordHash, dto.Password);
        if (r == PasswordVerificationResult.Failed)
        {
            a.FailedAttempts++;
            // The fifth failure locks the account for 15 minutes and resets the counter, so the
            // next window allows five more attempts.
            if (a.FailedAttempts >= 5) { a.LockedUntil = DateTime.UtcNow.AddMinutes(15); a.FailedAttempts = 0; }
            await db.SaveChangesAsync(); await tx.CommitAsync();
            return Unauthorized(new { message = "بيانات الدخول غير صحيحة أو الحساب متوقف" });
        }
        if (r == PasswordVerificationResult.SuccessRehashNeeded) a.PasswordHash = Hasher.HashPassword(a, dto.Password);
        var result = await Issue(a);
        await tx.CommitAsync();
        return result;
    }
    [HttpPost("activate"), EnableRateLimiting("login")]
    public async Task<IActionResult> Activate(MemberPortalActivateDto dto)
    {
        if (!ValidBrowser()) return BadRequest();
        var hash = TenantMemberAuthentication.Hash(dto.Token);
        var a = await db.TenantMemberAccounts.SingleOrDefaultAsync(x => x.InviteHash == hash && !x.IsDeleted);
        if (a == null || a.InviteExpiresAt <= DateTime.UtcNow) return BadRequest();
        await using var tx = await db.Database.BeginTransactionAsync();
        await Lock(a.Id);
        await db.Entry(a).ReloadAsync();
        // The invite is rechecked under the lock because a concurrent activation may already have
        // consumed it.
        if (a.InviteHash != hash || a.InviteExpiresAt <= DateTime.UtcNow || !await Usable(a)) return BadRequest();
        a.PasswordHash = Hasher.HashPassword(a, dto.Password); a.Enabled = true;
        // Clearing the invite fields makes the token single-use. Sessions issued from now on carry
        // the new SecurityVersion.
        a.SecurityVersion = Guid.NewGuid(); a.InviteHash = null; a.InviteCipher = null; a.InviteExpiresAt = null;
        a.FailedAttempts = 0; a.LockedUntil = null;
        // Runs as direct SQL inside the transaction, revoking every earlier session before the new
        // one is issued.
        await db.TenantMemberSessions.Where(s => s.AccountId == a.Id && s.RevokedAt == null).ExecuteUpdateAsync(s => s.SetProperty(x => x.RevokedAt, DateTime.UtcNow));
        var result = await Issue(a);
        await tx.CommitAsync();
        return result;
    }
    /// <summary>
    /// Takes a PostgreSQL advisory lock for this account, held until the transaction commits or
    /// rolls back, so concurrent logins and activations for one account run one at a time. Accounts
    /// whose key strings share a hashtext value also wait on each other.
    /// </summary>
    Task Lock(Guid account) => db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"member-account:" + account}))");
    /// <summary>
    /// Query filters are bypassed for members, so the deletion and gym match are checked explicitly
    /// here.
    /// </summary>
    async Task<bool> Usable(TenantMemberAccount a) => await db.TenantMembers.IgnoreQueryFilters().AnyAsync(m => m.Id == a.MemberId && m.GymId == a.GymId && !m.IsDeleted) && await db.Gyms.AnyAsync(g => g.Id == a.GymId && g.IsActive && !g.IsDeleted);
    async Task<IActionResult> Issue(TenantMemberAccount a)
    {
        var now = DateTime.UtcNow;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var extra = await db.TenantMemberSessions.Where(s => s.AccountId == a.Id && s.RevokedAt == null && s.ExpiresAt > now).OrderByDescending(s => s.CreatedAt).ToListAsync();
        // Keeps the two newest live sessions; with the one added below, at most three stay live.
        // With four live sessions, the oldest two are revoked.
        foreach (var x in extra.Skip(2)) x.RevokedAt = now;
        var session = new TenantMemberSession { AccountId = a.Id, TokenHash = TenantMemberAuthentication.Hash(token), SecurityVersion = a.SecurityVersion, ExpiresAt = now.AddHours(24) };
        db.TenantMemberSessions.Add(session);
        a.FailedAttempts = 0; a.LockedUntil = null; a.LastLoginAt = now;
        await db.SaveChangesAsync();
        Response.Cookies.Append(TenantMemberAuthentication.CookieName(env), token, BrowserSessionSecurity.Options(env));
        // Sets the signed-in user before the antiforgery token is generated, so that token belongs
        // to the new identity.
        HttpContext.User = TenantMemberAuthentication.Principal(a.Id, a.GymId, a.MemberId, session.Id, cfg["Jwt:Issuer"]);
        await audit.Log("member.portal-login", "member", a.MemberId, gymId: a.GymId);
        return Ok(new { login_code = a.LoginCode, expires_at = session.ExpiresAt, anti_forgery_token = antiforgery.GetAndStoreTokens(HttpContext).RequestToken });
    }
    [Authorize(AuthenticationSchemes = TenantMemberAuthentication.Scheme), HttpGet("session")]
    public async Task<IActionResult> Session()
    {
        var id = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var sid = Guid.Parse(User.FindFirstValue(TenantMemberAuthentication.SessionClaim)!);
        var a = await db.TenantMemberAccounts.SingleAsync(a => a.Id == id);
        var expires = await db.TenantMemberSessions.Where(s => s.Id == sid && s.AccountId == id).Select(s => s.ExpiresAt).SingleAsync();
        return Ok(new { login_code = a.LoginCode, expires_at = expires, anti_forgery_token = antiforgery.GetAndStoreTokens(HttpContext).RequestToken });
    }
    [Authorize(AuthenticationSchemes = TenantMemberAuthentication.Scheme), HttpPost("logout")]
    public async Task<IActionResult> Logout()
    {
        var sid = Guid.Parse(User.FindFirstValue(TenantMemberAuthentication.SessionClaim)!);
        await db.TenantMemberSessions.Where(s => s.Id == sid).ExecuteUpdateAsync(s => s.SetProperty(x => x.RevokedAt, DateTime.UtcNow));
        Response.Cookies.Delete(TenantMemberAuthentication.CookieName(env), BrowserSessionSecurity.Options(env)); return NoContent();
    }
}
public record MemberPortalLoginDto([Required, RegularExpression("^[0-9]{8}$")] string LoginCode, [Required, MinLength(8), MaxLength(128)] string Password);
public record MemberPortalActivateDto([Required, RegularExpression("^[A-F0-9]{64}$")] string Token, [Required, MinLength(8), MaxLength(128)] string Password);
