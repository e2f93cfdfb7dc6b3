/*
 * Builds signed tokens for staff and member callers. Generate and GenerateMember each fill a claim
 * dictionary and pass it to Create. Create sets the issue time and an expiry the given number of
 * days later, both from the current UTC clock, and signs with the secret's UTF-8 bytes. A null
 * secret throws before any token is built.
 */
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CloudServer.Helpers;

/// <summary>Issues the HS256 access tokens the JWT bearer scheme accepts (audience = issuer); claims as <see cref="CurrentUser"/> reads them.</summary>
public static class JwtTokenHelper
{
    public const string StampClaim = "security_stamp";
    public const string BrowserSessionClaim = "browser_session";

    /// <summary>
    /// Optional claims are written only when given. A null gym or branch id, a null or empty stamp,
    /// or a null session leaves that claim out rather than sending an empty value.
    /// </summary>
    public static string Generate(Guid userId, string role, string scope, Guid? gymId, Guid? branchId,
        string? issuer, int days, string? secret, string? securityStamp = null, Guid? browserSession = null)
    {
        var claims = new Dictionary<string, object> { ["sub"] = userId.ToString(), ["role"] = role, ["scope"] = scope };
        if (gymId.HasValue) claims["gym_id"] = gymId.Value.ToString();
        if (branchId.HasValue) claims["branch_id"] = branchId.Value.ToString();
        if (!string.IsNullOrEmpty(securityStamp)) claims[StampClaim] = securityStamp;
        if (browserSession.HasValue) claims[BrowserSessionClaim] = browserSession.Value.ToString();
        return Create(claims, issuer, days, secret);
    }

    /// <summary>
    /// Member tokens carry the member id twice, as sub and member_id, and always set role Member
    /// and scope member.
    /// </summary>
    public static string GenerateMember(Guid memberId, Guid homeGymId, string? issuer, int days, string? secret) =>
        Create(new Dictionary<string, object>
        {
            ["sub"] = memberId.ToString(), ["member_id"] = memberId.ToString(), ["gym_id"] = homeGymId.ToString(),
            ["role"] = "Member", ["scope"] = "member"
        }, issuer, days, secret);

    private static string Create(Dictionary<string, object> claims, string? issuer, int days, string? secret) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer, Audience = issuer, Claims = claims,
            IssuedAt = DateTime.UtcNow, Expires = DateTime.UtcNow.AddDays(days),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret ?? throw new InvalidOperationException("JWT secret missing"))),
                SecurityAlgorithms.HmacSha256)
        });
}
