/*
 * Authenticates tenant members from an opaque session cookie. The cookie value is hashed with
 * SHA-256 and matched to an unrevoked, unexpired session whose account, member and gym are all
 * live. A match becomes a principal that carries the account, gym, member and session ids. Hash
 * and Principal are static, so they can be called without a handler instance.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CloudServer.Services;

public sealed class TenantMemberAuthentication(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, CloudDb db, IWebHostEnvironment env, IConfiguration cfg)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "TenantMember";
    public new const string Scheme = SchemeName;
    public const string SessionClaim = "member_session";
    /// <summary>
    /// The __Host- prefix makes browsers accept the cookie only when it is Secure, has Path=/ and
    /// sets no Domain. Development uses an unprefixed name, which carries none of those
    /// requirements.
    /// </summary>
    public static string CookieName(IWebHostEnvironment env) => env.IsDevelopment()
        ? "cgym_dev_member_session" : "__Host-cgym_member_session";
    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 token; only this hash is compared with stored
    /// TokenHash values.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Passing SchemeName as the authentication type makes the identity count as authenticated, and
    /// every claim records the given issuer.
    /// </summary>
    public static ClaimsPrincipal Principal(Guid account, Guid gym, Guid member, Guid session, string issuer) => new(new
        ClaimsIdentity(
        [
            new(System.Security.Claims.ClaimTypes.NameIdentifier, account.ToString(), System.Security.Claims.ClaimValueTypes.String, issuer),
            new(System.Security.Claims.ClaimTypes.Role, SchemeName, System.Security.Claims.ClaimValueTypes.String, issuer),
            new("scope", "tenant_member", System.Security.Claims.ClaimValueTypes.String, issuer),
            new("gym_id", gym.ToString(), System.Security.Claims.ClaimValueTypes.String, issuer),
            new("member_id", member.ToString(), System.Security.Claims.ClaimValueTypes.String, issuer),
            new("member_session", session.ToString(), System.Security.Claims.ClaimValueTypes.String, issuer)
        ], SchemeName));

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing, empty or over-160-character cookie yields NoResult rather than Fail, so the
        // request stays anonymous under this scheme.
        if (!Request.Cookies.TryGetValue(CookieName(env), out var value) || value is not { Length: > 0 and <= 160 })
            return AuthenticateResult.NoResult();
        var hash = Hash(value);
        // Global query filters are bypassed here, so deletion, same-gym membership and gym
        // activity are all checked explicitly. A session also stops matching once the account's
        // SecurityVersion differs from the version stored on the session.
        var row = await db.TenantMemberSessions.IgnoreQueryFilters().AsNoTracking().Where(s =>
                s.TokenHash == hash && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow && !s.IsDeleted)
            .Join(db.TenantMemberAccounts.IgnoreQueryFilters().AsNoTracking(), s => s.AccountId, a => a.Id,
                (s, a) => new { s, a })
            .Join(db.TenantMembers.IgnoreQueryFilters().AsNoTracking(), x => x.a.MemberId, m => m.Id,
                (x, m) => new { x.s, x.a, m })
            .Join(db.Gyms.IgnoreQueryFilters().AsNoTracking(), x => x.a.GymId, g => g.Id,
                (x, g) => new { x.s, x.a, x.m, g })
            .Where(x => x.m.GymId == x.a.GymId && !x.m.IsDeleted && x.g.IsActive && !x.g.IsDeleted &&
                x.a.Enabled && !x.a.IsDeleted && x.a.SecurityVersion == x.s.SecurityVersion)
            .Select(x => new { x.s, x.a })
            .SingleOrDefaultAsync(Context.RequestAborted);
        // A cookie that matches no live session fails authentication instead of being ignored.
        if (row == null) return AuthenticateResult.Fail("Invalid member session.");
        // The issuer falls back to the scheme name when Jwt:Issuer is not configured.
        return AuthenticateResult.Success(new(
            Principal(row.a.Id, row.a.GymId, row.a.MemberId, row.s.Id, cfg["Jwt:Issuer"] ?? SchemeName), SchemeName));
    }
}
