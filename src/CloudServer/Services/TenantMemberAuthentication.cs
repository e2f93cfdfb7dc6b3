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
    public static string CookieName(IWebHostEnvironment env) => env.IsDevelopment()
        ? "cgym_dev_member_session" : "__Host-cgym_member_session";
    public static string Hash(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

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
        if (!Request.Cookies.TryGetValue(CookieName(env), out var value) || value is not { Length: > 0 and <= 160 })
            return AuthenticateResult.NoResult();
        var hash = Hash(value);
        var row = await db.MemberPortalSessions.IgnoreQueryFilters().AsNoTracking().Where(s =>
                s.TokenHash == hash && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow)
            .Join(db.TenantMembers.IgnoreQueryFilters().AsNoTracking(), s => s.MemberId, m => m.Id,
                (s, m) => new { s, m })
            .Join(db.TenantAccounts.IgnoreQueryFilters().AsNoTracking(), x => x.s.AccountId, a => a.Id,
                (x, a) => new { x.s, x.m, a })
            .Join(db.Gyms.IgnoreQueryFilters().AsNoTracking(), x => x.m.GymId, g => g.Id,
                (x, g) => new { x.s, x.m, x.a, g })
            .Join(db.GymBranches.IgnoreQueryFilters().AsNoTracking(), x => x.m.BranchId, b => b.Id,
                (x, b) => new { x.s, x.m, x.a, x.g, b })
            .Where(x => x.a.GymId == x.m.GymId && x.g.IsActive && !x.g.IsDeleted && x.g.OwnerEmail == x.a.Email &&
                x.b.GymId == x.m.GymId && x.b.IsActive && !x.b.IsDeleted &&
                x.a.Status == TenantAccountStatuses.Active && !x.a.IsDeleted && x.a.MembershipCount == 1 &&
                x.m.Status == TenantMemberStatuses.Linked && !x.m.IsDeleted && x.m.LinkedAccountId == x.a.Id &&
                x.a.CredentialsChangedAt == null && x.s.CredentialsChangedAt == null && x.m.CredentialsChangedAt == null &&
                x.a.TokenVersion == x.s.AccountTokenVersion && x.m.TokenVersion == x.s.MemberTokenVersion)
            .Select(x => new { x.s, x.m, x.a, x.g })
            .SingleOrDefaultAsync(Context.RequestAborted);
        if (row == null) return AuthenticateResult.Fail("Invalid member session.");
        return AuthenticateResult.Success(new(
            Principal(row.a.Id, row.m.GymId, row.m.Id, row.s.Id, row.g.PublicCode), SchemeName));
    }
}
