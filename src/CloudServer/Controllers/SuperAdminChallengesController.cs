/*
 * Lets SuperAdmin users manage challenges, the reward configuration and the monthly leaderboard by
 * forwarding each call to IRewardsService. List and read endpoints wrap the service data in
 * ApiResponse with 200. Write endpoints return the service's own result object and take the HTTP
 * status from it, using 201 for a successful create and 200 for a successful update or delete. The
 * controller keeps no state of its own beyond the injected service.
 */
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

/// <summary>
/// SuperAdmin management of challenges, reward points (config), and the monthly leaderboard.
/// </summary>
[ApiController]
[Route("cloud-api/super-admin")]
[Authorize(Roles = "SuperAdmin")]
[TenantScope("super_admin")]
[SwaggerGroup("super-admin")]
public class SuperAdminChallengesController : ControllerBase
{
    private readonly IRewardsService _rewards;

    /// <summary>
    /// The rewards service is the only dependency, and every action delegates its logic and
    /// persistence to it.
    /// </summary>
    public SuperAdminChallengesController(IRewardsService rewards) => _rewards = rewards;

    // ── Challenges ──────────────────────────────────────────────────────────

    [HttpGet("challenges")]
    public async Task<IActionResult> ListChallenges(CancellationToken ct)
    {
        // The admin list call is used here, and its items are passed through unchanged inside a
        // success envelope.
        var items = await _rewards.ListChallengesAdminAsync(ct);
        return Ok(ApiResponse<object>.Success(items));
    }

    [HttpPost("challenges")]
    public async Task<IActionResult> CreateChallenge([FromBody] ChallengeWriteDto dto, CancellationToken ct)
    {
        var r = await _rewards.CreateChallengeAsync(dto, ct);
        // On success the service result itself is the 201 body. On failure its StatusCode, such as
        // a validation or not-found code, becomes the HTTP status, so the service decides the
        // error code.
        return r.IsSuccess ? StatusCode(201, r) : StatusCode(r.StatusCode, r);
    }

    [HttpPut("challenges/{id:guid}")]
    public async Task<IActionResult> UpdateChallenge(Guid id, [FromBody] ChallengeWriteDto dto, CancellationToken ct)
    {
        var r = await _rewards.UpdateChallengeAsync(id, dto, ct);
        // Update and delete follow the same pattern but answer 200 on success. The route's guid
        // constraint means a malformed id never reaches the service.
        return r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
    }

    [HttpDelete("challenges/{id:guid}")]
    public async Task<IActionResult> DeleteChallenge(Guid id, CancellationToken ct)
    {
        var r = await _rewards.DeleteChallengeAsync(id, ct);
        return r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
    }

    [HttpGet("challenges/{id:guid}/participants")]
    public async Task<IActionResult> ChallengeParticipants(Guid id, CancellationToken ct)
    {
        // Participants are always wrapped as a success, so whatever the service returns for an
        // unknown challenge id is passed through with 200.
        var rows = await _rewards.ListChallengeParticipantsAsync(id, ct);
        return Ok(ApiResponse<object>.Success(rows));
    }

    // ── Reward config ───────────────────────────────────────────────────────

    [HttpGet("config/rewards")]
    public async Task<IActionResult> GetRewardConfig(CancellationToken ct)
    {
        var cfg = await _rewards.GetRewardConfigAsync(ct);
        return Ok(ApiResponse<object>.Success(cfg));
    }

    [HttpPut("config/rewards")]
    public async Task<IActionResult> UpdateRewardConfig([FromBody] RewardConfigWriteDto dto, CancellationToken ct)
    {
        // After writing, the config is read back from the service, so the response shows the
        // stored values rather than echoing the request body.
        await _rewards.UpdateRewardConfigAsync(dto, ct);
        var cfg = await _rewards.GetRewardConfigAsync(ct);
        return Ok(ApiResponse<object>.Success(cfg, "Reward config updated"));
    }

    // ── Leaderboard (global across gyms) ────────────────────────────────────

    [HttpGet("leaderboard/monthly")]
    public async Task<IActionResult> MonthlyLeaderboard(CancellationToken ct)
    {
        var lb = await _rewards.GetMonthlyLeaderboardAsync(Guid.Empty, ct);
        return Ok(ApiResponse<object>.Success(lb));
    }
}
