/*
 * Issues cloud JWTs for gym members and returns the signed-in member's profile. Exchange takes a
 * local gym session token and forwards it to the configured gym server, which must confirm it and
 * name the member. The member must already exist in the cloud database and must not be banned or
 * suspended before a one-day token is minted. The development token path skips the gym server, can
 * create a stub member, and mints a seven-day token. Both paths read the signing secret from the
 * environment first and then from configuration.
 */
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Member authentication for the cloud — distinct from /cloud-api/auth (which
/// is for gym owners). Includes:
///   POST /cloud-api/member/auth/exchange    — swaps a local member session
///                                              token for a cloud member token.
///   POST /cloud-api/member/auth/dev-token   — dev-only credentials-free token
///                                              by member id.
///   GET  /cloud-api/member/auth/me          — returns the authenticated
///                                              member's profile.
/// </summary>
[ApiController]
[Route("cloud-api/member/auth")]
[SwaggerGroup("gym-owner")]
public class MemberAuthController : ControllerBase
{
    private readonly CloudDb _db;
    private readonly IConfiguration _cfg;
    private readonly IWebHostEnvironment _env;
    private readonly IHttpClientFactory _httpClients;

    public MemberAuthController(CloudDb db, IConfiguration cfg, IWebHostEnvironment env, IHttpClientFactory httpClients)
    {
        _db = db;
        _cfg = cfg;
        _env = env;
        _httpClients = httpClients;
    }

    /// <summary>
    /// Exchange a member's local session JWT for the cloud JWT needed by the
    /// Cloud Network tab. This does not log the member into the gym through
    /// cloud; it only turns an already-authenticated gym session into a member
    /// JWT for APIs on this service.
    /// </summary>
    [HttpPost("exchange")]
    [AllowAnonymous]
    public async Task<IActionResult> Exchange(CancellationToken ct)
    {
        var supplied = Request.Headers.Authorization.ToString();
        // The header is copied unchanged to the gym server, so only a Bearer token is accepted
        // here.
        if (!supplied.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return Unauthorized(ApiResponse<object>.Fail("Local member token required", 401));

        // When no gym server address is configured, the answer is 503 rather than 401, since the
        // caller's token was never checked.
        var gymServerBase = _cfg["GYM_SERVER_URL"];
        if (string.IsNullOrWhiteSpace(gymServerBase))
            return StatusCode(503, ApiResponse<object>.Fail("Member exchange is not configured", 503));

        try
        {
            // The gym server decides whether the token is valid; this service never validates the
            // local token itself.
            using var request = new HttpRequestMessage(HttpMethod.Get, gymServerBase.TrimEnd('/') + "/api/Auth/cloud-identity");
            if (!System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(supplied, out var auth))
                return Unauthorized(ApiResponse<object>.Fail("Invalid local member token", 401));
            request.Headers.Authorization = auth;
            using var client = _httpClients.CreateClient();
            // Five seconds bounds how long the caller waits; when it expires, HttpClient throws
            // TaskCanceledException, which the filtered catch below maps to 503.
            client.Timeout = TimeSpan.FromSeconds(5);
            using var response = await client.SendAsync(request, ct);
            // Any non-success status from the gym server, including its own errors, is reported to
            // the caller as an invalid session.
            if (!response.IsSuccessStatusCode)
                return Unauthorized(ApiResponse<object>.Fail("Invalid local member session", 401));

            var raw = await response.Content.ReadAsStringAsync(ct);
            using var identity = JsonDocument.Parse(raw);
            var idEl = identity.RootElement;
            // GetProperty throws if the id field is absent and GetGuid throws if it is not a GUID;
            // neither exception is caught by the handlers below.
            var memberId = idEl.GetProperty("id").GetGuid();
            var member = await _db.CloudMembers.AsNoTracking()
                .FirstOrDefaultAsync(m => m.Id == memberId && !m.IsDeleted, ct);
            // 409 means the session is real but the member's row has not reached the cloud yet, so
            // retrying after sync can succeed.
            if (member is null)
                return Conflict(ApiResponse<object>.Fail("Member has not synced to cloud yet", 409));
            // Status is compared without regard to case; any other value, including null, is let
            // through.
            if (string.Equals(member.Status, "Banned", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(member.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
                return Forbid();

            // The environment variable wins over the Jwt:SecretKey setting; with neither set, the
            // request fails with an exception instead of minting an unsigned token.
            var jwtSecret = Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET")
                         ?? _cfg["Jwt:SecretKey"]
                         ?? throw new InvalidOperationException("JWT secret missing.");
            var issuer = _cfg["Jwt:Issuer"] ?? throw new InvalidOperationException("JWT issuer missing.");
            var cloudToken = JwtTokenHelper.GenerateMember(member.Id, member.GymId, issuer, days: 1, secret: jwtSecret);

            return Ok(ApiResponse<MemberTokenResponse>.Success(new MemberTokenResponse
            {
                Token = cloudToken,
                MemberId = member.Id,
                HomeGymId = member.GymId,
                ExpiresAt = DateTime.UtcNow.AddDays(1),
            }));
        }
        catch (HttpRequestException)
        {
            return StatusCode(503, ApiResponse<object>.Fail("GymServer is unavailable", 503));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return StatusCode(503, ApiResponse<object>.Fail("GymServer timed out", 503));
        }
    }

    /// <summary>
    /// Dev-only token mint for a member by id. Looks the member up in our DB
    /// — if they don't exist (no sync yet) and auto-provisioning is requested,
    /// a stub member is created so dev loops don't have to wait for the sync.
    /// Disabled outside development unless explicitly enabled.
    /// </summary>
    [HttpPost("dev-token")]
    [AllowAnonymous]
    public async Task<IActionResult> DevToken([FromBody] DevTokenRequest req, CancellationToken ct)
    {
        // Both conditions must hold, a development host and the flag set to exactly the lowercase
        // string "true"; otherwise the endpoint answers 404, as if it did not exist.
        if (!_env.IsDevelopment() || Environment.GetEnvironmentVariable("CLOUD_DEV_TOKEN_ENABLED") != "true")
            return NotFound(ApiResponse<object>.Fail("Not found", 404));

        if (req.MemberId == Guid.Empty)
            return BadRequest(ApiResponse<object>.Fail("MemberId is required", 400));

        // First, look up real member. If missing, a homeGymId is given and
        // autoProvision is set, create a stub member (dev convenience).
        var member = await _db.CloudMembers.FirstOrDefaultAsync(m => m.Id == req.MemberId, ct);
        // For an existing member the token's home gym comes from the stored row, and any HomeGymId
        // in the request is ignored.
        Guid homeGymId;
        if (member is not null)
        {
            homeGymId = member.GymId;
        }
        else
        {
            // The gym id is checked before the autoProvision flag, so a request missing both gets
            // the gym id message.
            if (req.HomeGymId is null || req.HomeGymId == Guid.Empty)
                return NotFound(ApiResponse<object>.Fail(
                    "Member not found in cloud and no homeGymId supplied for provisioning", 404));
            if (!req.AutoProvision)
                return NotFound(ApiResponse<object>.Fail(
                    "Member not yet synced to cloud — pass autoProvision=true to create a stub", 404));

            // The stub carries only an id, a gym and a name, with LastSyncAt left null, and is
            // saved before the token is minted so later lookups by id find it.
            member = new CloudMember
            {
                Id              = req.MemberId,
                GymId           = req.HomeGymId.Value,
                FullName        = string.IsNullOrWhiteSpace(req.FullName) ? "Unsynced Member" : req.FullName,
                LastSyncAt      = null,
            };
            _db.CloudMembers.Add(member);
            await _db.SaveChangesAsync(ct);
            homeGymId = member.GymId;
        }

        var jwtSecret = Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET")
                     ?? _cfg["Jwt:SecretKey"]
                     ?? throw new InvalidOperationException("JWT secret missing.");
        var issuer    = _cfg["Jwt:Issuer"] ?? throw new InvalidOperationException("Jwt:Issuer missing.");

        // Seven days here against one day in Exchange; ExpiresAt below is computed from the clock
        // rather than read from the token.
        var token = JwtTokenHelper.GenerateMember(member.Id, homeGymId, issuer, days: 7, secret: jwtSecret);

        return Ok(ApiResponse<MemberTokenResponse>.Success(new MemberTokenResponse
        {
            Token      = token,
            MemberId   = member.Id,
            HomeGymId  = homeGymId,
            ExpiresAt  = DateTime.UtcNow.AddDays(7),
        }));
    }

    [HttpGet("me")]
    [Authorize(Roles = "Member")]
    [TenantScope("member")]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // The null-forgiving operator relies on the role and tenant filters to guarantee a member
        // id; if none is present, reading Value throws.
        var memberId = CurrentUser.GetMemberId()!.Value;
        var member = await _db.CloudMembers.FirstOrDefaultAsync(m => m.Id == memberId, ct);
        if (member is null) return NotFound(ApiResponse<object>.Fail("Member not found", 404));

        return Ok(ApiResponse<object>.Success(new
        {
            id          = member.Id,
            fullName    = member.FullName,
            phoneNumber = member.PhoneNumber,
            email       = member.Email,
            gymId       = member.GymId,
            branchId    = member.BranchId,
            scope       = "member",
        }));
    }

    /// <summary>
    /// Body of the development token request; AutoProvision defaults to false, so a stub is created
    /// only when the client asks for one.
    /// </summary>
    public class DevTokenRequest
    {
        public Guid MemberId { get; set; }
        public Guid? HomeGymId { get; set; }
        public bool AutoProvision { get; set; }
        public string? FullName { get; set; }
    }

    public class MemberTokenResponse
    {
        public string Token { get; set; } = string.Empty;
        public Guid MemberId { get; set; }
        public Guid HomeGymId { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// Neither action sets Scope or Role, so every response carries these defaults.
        /// </summary>
        public string Scope { get; set; } = "member";
        public string Role { get; set; } = "Member";
    }
}
