/*
 * Runs cookie-based browser sessions: Login and Migrate both require a fixed browser header and an
 * allowed origin, then pass into Issue. Issue records a session row, revokes older sessions beyond
 * a per-user cap, signs a JWT carrying the security stamp and session id into a cookie, and
 * returns account metadata with an antiforgery request token. Session rebuilds that metadata for
 * an existing cookie, Sessions lists the caller's live sessions, and Check passes through the auth
 * service's GetMe result. Issue's database work runs in one transaction that is committed only
 * after the cookie, audit entry and CSRF token are prepared.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CloudServer.Controllers;

/// Cookie auth for cGym only. Never send/store the raw JWT in browser storage.
[ApiController]
[Route("cloud-api/auth/browser")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class BrowserSessionController(CloudDb db, IAuthService auth,
    UserManager<CloudUser> users, IAntiforgery antiforgery, IConfiguration cfg,
    IWebHostEnvironment env, IAuditService audit) : ControllerBase
{
    private readonly CloudDb _db = db;
    private readonly IAuthService _auth = auth;
    private readonly UserManager<CloudUser> _users = users;
    private readonly IAntiforgery _antiforgery = antiforgery;
    private readonly IConfiguration _cfg = cfg;
    private readonly IWebHostEnvironment _env = env;
    private readonly IAuditService _audit = audit;

    [HttpPost("login")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Login(LoginRequest req)
    {
        // The header must equal "1" and the origin must pass AllowedOrigin before any credential
        // check; otherwise the request gets 400 and the auth service is never called.
        if (Request.Headers["X-CGYM-Browser"] != "1" ||
            !BrowserSessionSecurity.AllowedOrigin(Request, _cfg, _env))
            return BadRequest(new { message = "يجب تسجيل الدخول من واجهة cGym المعتمدة" });
        var result = await _auth.Login(req);
        // A failed login passes the auth service's status code and body through unchanged.
        if (!result.IsSuccess)
            return StatusCode(result.StatusCode, result);
        var data = result.Data!;
        var user = await _users.FindByIdAsync(data.UserId.ToString());
        // A successful login whose user id no longer resolves to an account gets 401 instead of a
        // cookie.
        return user is null ? Unauthorized() : await Issue(data, user);
    }

    [Authorize]
    [HttpPost("migrate")]
    public async Task<IActionResult> Migrate()
    {
        if (Request.Headers["X-CGYM-Browser"] != "1" ||
            !BrowserSessionSecurity.AllowedOrigin(Request, _cfg, _env))
            return BadRequest();
        var user = await _users.FindByIdAsync(CurrentUser.GetUserId()!.Value.ToString());
        // An inactive or locked-out account gets 401 rather than a fresh cookie.
        if (user is null || !user.IsActive || await _users.IsLockedOutAsync(user))
            return Unauthorized();
        var roleValues = await _users.GetRolesAsync(user);
        // Only the first role is carried into the cookie; a user with no roles becomes "Viewer".
        var data = new LoginResponse
        {
            UserId = user.Id, Email = user.Email ?? "", FullName = user.FullName,
            Role = roleValues.FirstOrDefault() ?? "Viewer", Scope = user.Scope,
            GymId = user.GymId, BranchId = user.BranchId
        };
        return await Issue(data, user);
    }

    /// Issues the cookie and returns the response-body CSRF token.
    /// Shared by /login and /migrate from a legacy bearer token.
    private async Task<IActionResult> Issue(LoginResponse data, CloudUser user)
    {
        // A just-created user can be hydrated without a security stamp.
        // Seed the stamp BEFORE embedding it, or the new cookie would be
        // dead-on-arrival.
        if (string.IsNullOrWhiteSpace(user.SecurityStamp))
            await _users.UpdateSecurityStampAsync(user);
        // The device label is the User-Agent cut to at most 160 characters: a 200-character agent
        // keeps its first 160, and a missing header gives an empty label.
        var session = new CloudBrowserSession
        {
            UserId = user.Id,
            ExpiresAt = DateTime.UtcNow.AddDays(1),
            DeviceLabel = Request.Headers.UserAgent.ToString()[
                ..Math.Min(160, Request.Headers.UserAgent.ToString().Length)]
        };
        // pg_advisory_xact_lock is released when this transaction ends, so the lock covers the
        // count, the revocations, the insert and the audit entry.
        await using var tx = await _db.Database.BeginTransactionAsync();
        // Serialise per account so two concurrent logins can't both find fewer
        // than the cap and then overshoot it when they insert.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"sessions:" + user.Id.ToString()}))");
        // The list is ordered newest first so that Skip(9) leaves the nine most recent sessions
        // untouched.
        var active = await _db.BrowserSessions.Where(s => s.UserId == user.Id &&
            s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
            .OrderByDescending(s => s.CreatedAt).ToListAsync();
        // For example, 12 active sessions means the 3 oldest are revoked; 9 remain, and with the
        // new row that makes 10.
        foreach (var old in active.Skip(9))
            old.RevokedAt = DateTime.UtcNow; // max 10 devices
        _db.BrowserSessions.Add(session);
        // The new row and the revocations are saved before the token that embeds session.Id is
        // built.
        await _db.SaveChangesAsync();
        // Sign with the same secret resolution used for bearer tokens.
        var secret = Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET") ??
            _cfg["Jwt:SecretKey"];
        // The security stamp and session id go into the token, and Session later reads the session
        // id back through the browser_session claim.
        var token = JwtTokenHelper.Generate(
            user.Id, data.Role, user.Scope, user.GymId, user.BranchId,
            _cfg["Jwt:Issuer"], 1, secret, user.SecurityStamp, session.Id);
        Response.Cookies.Append(BrowserSessionSecurity.CookieName(_env), token,
            BrowserSessionSecurity.Options(_env));
        // Authentication already ran for this request, before the cookie was
        // minted. Populate the current user for the rest of this request.
        HttpContext.User = new System.Security.Claims.ClaimsPrincipal(
            new System.Security.Claims.ClaimsIdentity([
                new System.Security.Claims.Claim(
                    System.Security.Claims.ClaimTypes.NameIdentifier,
                    user.Id.ToString(), System.Security.Claims.ClaimValueTypes.String,
                    _cfg["Jwt:Issuer"]),
                new System.Security.Claims.Claim(
                    System.Security.Claims.ClaimTypes.Role, data.Role,
                    System.Security.Claims.ClaimValueTypes.String, _cfg["Jwt:Issuer"]),
                new System.Security.Claims.Claim("scope", user.Scope,
                    System.Security.Claims.ClaimValueTypes.String, _cfg["Jwt:Issuer"])
            ], "browser"));
        // The body's Token field is set to Metadata(data) rather than the signed JWT, which is
        // written only to the cookie.
        data.ExpiresAt = session.ExpiresAt;
        data.Token = BrowserSessionSecurity.Metadata(data);
        // GetAndStoreTokens also writes the antiforgery cookie; the request token is returned in
        // the body for the client to send back.
        var csrf = _antiforgery.GetAndStoreTokens(HttpContext).RequestToken!;
        await _audit.Log("session.login", "browser-session", session.Id, null,
            new { expiresAt = session.ExpiresAt }, user.GymId);
        // Nothing is committed until the audit entry has been written, so a failure before this
        // point rolls back both the insert and the revocations.
        await tx.CommitAsync();
        return Ok(ApiResponse<object?>.Success(new
        {
            data.Token, data.UserId, data.Email, data.FullName, data.Role,
            data.Scope, data.GymId, data.BranchId, data.ExpiresAt, csrfToken = csrf
        }));
    }

    [Authorize]
    [HttpGet("session")]
    public async Task<IActionResult> Session()
    {
        // A caller without a parseable browser_session claim, such as a plain bearer token, gets
        // 401.
        if (!Guid.TryParse(User.FindFirstValue("browser_session"),
            out var sid)) return Unauthorized();
        var userId = CurrentUser.GetUserId()!.Value;
        var user = await _users.FindByIdAsync(userId.ToString());
        if (user is null) return Unauthorized();
        // The query matches on id, owner and not-revoked but not on expiry, and SingleAsync
        // requires exactly one matching row.
        var expires = await _db.BrowserSessions.Where(s => s.Id == sid &&
            s.UserId == user.Id && s.RevokedAt == null)
            .Select(s => s.ExpiresAt).SingleAsync();
        // The role comes from the current claims rather than being reloaded from the user's roles.
        var data = new LoginResponse
        {
            UserId = user.Id, Email = user.Email ?? "", FullName = user.FullName,
            Role = CurrentUser.GetRole(), Scope = user.Scope,
            GymId = user.GymId, BranchId = user.BranchId, ExpiresAt = expires
        };
        return Ok(ApiResponse<object?>.Success(new
        {
            Token = BrowserSessionSecurity.Metadata(data), data.UserId, data.Email,
            data.FullName, data.Role, data.Scope, data.GymId, data.BranchId, data.ExpiresAt,
            csrfToken = _antiforgery.GetAndStoreTokens(HttpContext).RequestToken
        }));
    }

    [Authorize]
    [HttpPost("check")]
    public Task<IActionResult> Check() => MeCheck();

    /// <summary>
    /// Returns GetMe's result as 200 on success; otherwise it uses the status code the result
    /// carries.
    /// </summary>
    private async Task<IActionResult> MeCheck()
    {
        var result = await _auth.GetMe();
        return result.IsSuccess ? Ok(result) : StatusCode(result.StatusCode, result);
    }

    [Authorize]
    [HttpGet("sessions")]
    public async Task<IActionResult> Sessions()
    {
        var actor = CurrentUser.GetUserId();
        var current = User.FindFirstValue("browser_session");
        // Only the caller's unrevoked, unexpired sessions are listed, newest ten first. Current is
        // true for the row whose id matches the browser_session claim, and if that claim is
        // missing no row is marked current.
        var rows = await _db.BrowserSessions.AsNoTracking()
            .Where(s => s.UserId == actor && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
            .OrderByDescending(s => s.CreatedAt).Take(10)
            .Select(s => new { s.Id, s.DeviceLabel, s.CreatedAt, s.ExpiresAt,
                Current = s.Id.ToString() == current }).ToListAsync();
        return Ok(rows);
    }
}
