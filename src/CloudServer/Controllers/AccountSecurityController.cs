using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

// Self-service account security. Every mutating action requires
// re-authentication (the caller's current password) and is audited.
[ApiController]
[Route("cloud-api/auth/security")]
[Authorize]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class AccountSecurityController : ControllerBase
{
    private readonly CloudDb _db;
    private readonly UserManager<CloudUser> _users;
    private readonly IAuditService _audit;
    private readonly IConfiguration _cfg;
    private readonly IWebHostEnvironment _env;

    public AccountSecurityController(
        CloudDb db, UserManager<CloudUser> users, IAuditService audit,
        IConfiguration cfg, IWebHostEnvironment env)
    {
        _db = db; _users = users; _audit = audit; _cfg = cfg; _env = env;
    }

    [HttpGet]
    public async Task<IActionResult> Status()
    {
        // Authorize ensures a user id claim is present. A null result means the account row no
        // longer exists.
        var user = await _users.FindByIdAsync(CurrentUser.GetUserId()!.Value.ToString());
        if (user is null) return Unauthorized();
        var remaining = await _users.CountRecoveryCodesAsync(user);
        return Ok(new { TwoFactorEnabled = user.TwoFactorEnabled, RecoveryCodesRemaining = remaining });
    }

    /// <summary>
    /// Inactive, locked-out and wrong-password cases all return null, so callers answer each of
    /// them with the same BadRequest.
    /// </summary>
    private async Task<CloudUser?> Confirm(string password)
    {
        var user = await _users.FindByIdAsync(CurrentUser.GetUserId()!.Value.ToString());
        return user is { IsActive: true } && !await _users.IsLockedOutAsync(user) &&
               await _users.CheckPasswordAsync(user, password)
            ? user : null;
    }

    // Per-user serialisation of every MFA transition: two concurrent confirms
    // (two tabs / double-submit) must resolve to exactly one winner. Postgres
    // advisory LOCK (not try_) per user id, held until the surrounding
    // transaction commits/rolls back.
    private Task Lock(Guid actor) => _db.Database.ExecuteSqlInterpolatedAsync(
        $"SELECT pg_advisory_xact_lock(hashtext({"mfa:" + actor}))");

    // Every MFA transition: the password confirmed, then the step on the
    // reloaded user under Lock, committed when it answers 200.
    private async Task<IActionResult> Transition(string password, Func<CloudUser, Task<IActionResult>> step)
    {
        var user = await Confirm(password);
        if (user is null) return BadRequest(new { Message = "تحقق من كلمة المرور" });
        // The transaction must begin before Lock, because pg_advisory_xact_lock is released when
        // the transaction ends. Outside a transaction it would be released straight after its own
        // statement.
        await using var tx = await _db.Database.BeginTransactionAsync();
        await Lock(user.Id);
        // Reloading after the lock lets a second concurrent request see what the first one
        // committed. For example, enable then gets Conflict instead of enabling twice.
        await _db.Entry(user).ReloadAsync();
        var result = await step(user);
        // Only Ok(value) commits. Conflict, BadRequest or a bare Ok() leave the transaction
        // uncommitted, and disposal rolls it back.
        if (result is OkObjectResult) await tx.CommitAsync();
        return result;
    }

    // A new authenticator key for the app to be set up with. The security
    // stamp is kept, so this session can confirm it (enable).
    [HttpPost("authenticator")]
    [EnableRateLimiting("login")]
    public Task<IActionResult> Authenticator(PasswordConfirmDto dto) => Transition(dto.Password, async user =>
    {
        var key = _users.GenerateNewAuthenticatorKey();
        // The store is used directly instead of ResetAuthenticatorKeyAsync, which would also renew
        // the security stamp. The cast throws if the registered store lacks
        // IUserAuthenticatorKeyStore.
        var store = (IUserAuthenticatorKeyStore<CloudUser>)HttpContext.RequestServices.GetRequiredService<IUserStore<CloudUser>>();
        await store.SetAuthenticatorKeyAsync(user, key, HttpContext.RequestAborted);
        // Persists the key written through the store.
        await _users.UpdateAsync(user);
        await _audit.Log("security.mfa-authenticator-reset", "user", user.Id);
        return Ok(new { AuthenticatorKey = key });
    });

    // Turning 2FA on requires the password AND a code of the authenticator
    // key; the new stamp ends every session, this one too.
    [HttpPost("enable")]
    [EnableRateLimiting("login")]
    public Task<IActionResult> Enable(FactorConfirmDto dto) => Transition(dto.Password, async user =>
    {
        if (user.TwoFactorEnabled)
            return Conflict(new { Message = "التحقق بخطوتين مفعّل بالفعل" });
        // Spaces and hyphens are removed, so "123 456" and "123-456" verify like "123456".
        if (!await _users.VerifyTwoFactorTokenAsync(user,
                TokenOptions.DefaultAuthenticatorProvider,
                dto.Code.Replace(" ", "").Replace("-", "")))
            return BadRequest(new { Message = "أدخل رمز تطبيق التحقق الحالي" });
        await _users.SetTwoFactorEnabledAsync(user, true);
        // Issues 10 new recovery codes, which replace any earlier set. Status reports how many
        // remain.
        var codes = await _users.GenerateNewTwoFactorRecoveryCodesAsync(user, 10);
        await _audit.Log("security.mfa-enable", "user", user.Id);
        return Ok(new { RecoveryCodes = codes, SessionsRevoked = true });
    });

    // Renewing recovery codes requires the password AND the current
    // authenticator code; an account without 2FA enabled is rejected.
    [HttpPost("recovery-codes")]
    [EnableRateLimiting("login")]
    public Task<IActionResult> RecoveryCodes(FactorConfirmDto dto) => Transition(dto.Password, async user =>
    {
        // Having 2FA off and entering a wrong code get the same reply.
        if (!user.TwoFactorEnabled ||
            !await _users.VerifyTwoFactorTokenAsync(user,
                TokenOptions.DefaultAuthenticatorProvider,
                dto.Code.Replace(" ", "").Replace("-", "")))
            return BadRequest(new { Message = "أدخل رمز تطبيق التحقق الحالي" });
        var codes = await _users.GenerateNewTwoFactorRecoveryCodesAsync(user, 10);
        await _audit.Log("security.mfa-recovery-renew", "user", user.Id);
        return Ok(new { RecoveryCodes = codes, SessionsRevoked = false });
    });
}

// Password confirmation body.
public record PasswordConfirmDto([Required][MaxLength(256)] string Password);

// Password plus the account's current authenticator code.
public record FactorConfirmDto([Required][MaxLength(256)] string Password, [Required][MaxLength(32)] string Code);
