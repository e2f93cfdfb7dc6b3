/*
 * Serves member-app rewards endpoints: achievements, challenges, referrals, the monthly
 * leaderboard, health reports and reward preferences. Each authenticated endpoint first resolves
 * the member and gym ids through Ctx, and answers 401 with an ApiResponse failure when either id
 * is missing. Achievement, challenge listing, referral, leaderboard and health calls are delegated
 * to IRewardsService. Challenge joining and preferences work directly on the CloudDb context and
 * save there. Successful results are wrapped in ApiResponse envelopes, and failed service results
 * are sent back with the status code they carry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers
{
    /// <summary>
    /// Member-app rewards & gamification HTTP surface (Achievements, Challenges,
    /// Referrals, Leaderboard, Health-Connect).
    ///
    /// All non-anonymous endpoints are scoped to the authenticated CloudMember's
    /// CloudMemberId — extracted from the JWT via <see cref="CurrentUser.GetMemberId"/>.
    ///
    /// The whole class is tagged with the <c>gym-owner</c> SwaggerGroup.
    /// </summary>
    [ApiController]
    [Route("cloud-api/member")]
    [Authorize(Roles = "Member")]
    [TenantScope("member")]
    [SwaggerGroup("gym-owner")]
    public class MemberRewardsController : ControllerBase
    {
        /// <summary>
        /// Rewards logic used by the read endpoints, referral handling, the leaderboard and health
        /// reports.
        /// </summary>
        private readonly IRewardsService _rewards;
        /// <summary>
        /// Database context used directly only by JoinChallenge and the preference endpoints.
        /// </summary>
        private readonly CloudDb _db;

        public MemberRewardsController(IRewardsService rewards, CloudDb db)
        {
            _rewards = rewards;
            _db = db;
        }

        /// <summary>
        /// Returns a value only when both ids are present, so a token with a member id but no gym
        /// id is treated the same as no identity at all.
        /// </summary>
        private (Guid MemberId, Guid GymId)? Ctx()
        {
            var memberId = CurrentUser.GetMemberId();
            var gymId = CurrentUser.GetGymId();
            if (memberId == null || gymId == null) return null;
            return (memberId.Value, gymId.Value);
        }

        // ------------------------------------------------------------ Achievements
        [HttpGet("achievements")]
        public async Task<IActionResult> Achievements(CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            // Only the member id is used here; the gym id from Ctx is ignored.
            var data = await _rewards.GetMemberAchievementsAsync(ctx.Value.MemberId, ct);
            return Ok(ApiResponse<object>.Success(data));
        }

        // ---------------------------------------------------------- Challenges
        [HttpGet("challenges")]
        public async Task<IActionResult> Challenges(CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            var data = await _rewards.GetMemberChallengesAsync(ctx.Value.MemberId, ct);
            return Ok(ApiResponse<object>.Success(data));
        }

        // Joining an active challenge is idempotent: an existing participation is left as is.
        [HttpPost("challenges/{challengeId:guid}/join")]
        public async Task<IActionResult> JoinChallenge(Guid challengeId, CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            // Looks the challenge up by primary key; a missing id yields null rather than an
            // exception.
            var challenge = await _db.Challenges.FindAsync(new object[] { challengeId }, ct);
            // A challenge in any status other than Active gets the same 404 as a missing one, so
            // the caller cannot tell the two cases apart.
            if (challenge == null || challenge.Status != ChallengeStatus.Active)
                return NotFound(ApiResponse<object>.Fail("Challenge not found or not active", 404));

            // Checks for a participation row for this member and challenge before inserting, which
            // is what makes repeated joins return success without adding rows.
            var exists = await _db.ChallengeParticipants.AnyAsync(
                p => p.ChallengeId == challengeId && p.MemberId == ctx.Value.MemberId, ct);
            if (!exists)
            {
                // A new participation starts at progress 0 and InProgress, and records the gym
                // taken from the caller's context as HomeGymId.
                _db.ChallengeParticipants.Add(new ChallengeParticipant
                {
                    ChallengeId = challengeId,
                    MemberId = ctx.Value.MemberId,
                    HomeGymId = ctx.Value.GymId,
                    Progress = 0,
                    Status = ParticipantStatus.InProgress
                });
                // Save runs only when a row was added, so a repeat join makes no database write.
                await _db.SaveChangesAsync(ct);
            }
            // The body is identical for a fresh join and an existing one.
            return Ok(ApiResponse<object>.Success(new { joined = true }));
        }

        // ------------------------------------------------------------ Referrals
        [HttpGet("referrals")]
        public async Task<IActionResult> GetReferrals(CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            // Both ids are passed, and whatever the service returns is sent unchanged as the
            // response data.
            var code = await _rewards.GetOrCreateReferralCodeAsync(ctx.Value.MemberId, ctx.Value.GymId, ct);
            return Ok(ApiResponse<object>.Success(code));
        }

        /// <summary>
        /// Request body for applying a referral code; Code defaults to empty so an omitted field
        /// fails the required check below instead of arriving as null.
        /// </summary>
        public class ApplyReferralRequest
        {
            public string Code { get; set; } = string.Empty;
        }

        [HttpPost("referrals/apply")]
        public async Task<IActionResult> ApplyReferral([FromBody] ApplyReferralRequest req, CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            // Null, empty and whitespace-only codes are rejected with 400 before the service is
            // called.
            if (string.IsNullOrWhiteSpace(req.Code))
                return BadRequest(ApiResponse<object>.Fail("Code is required", 400));
            var result = await _rewards.ApplyReferralCodeAsync(ctx.Value.MemberId, ctx.Value.GymId, req.Code, ct);
            // On success result.Data is exposed as referralId along with the service's message; on
            // failure the service result object itself is serialized with its own status code
            // rather than being rewrapped.
            return result.IsSuccess
                ? Ok(ApiResponse<object>.Success(new { referralId = result.Data }, result.Message))
                : StatusCode(result.StatusCode, result);
        }

        // ----------------------------------------------------- Leaderboard
        // Anonymous access allowed. Two routes: `/cloud-api/member/leaderboard/monthly`
        // and `/cloud-api/leaderboard/monthly`. Without a member identity the
        // leaderboard is requested for an empty member id.
        [HttpGet("leaderboard/monthly")]
        [HttpGet("/cloud-api/leaderboard/monthly")]
        [AllowAnonymous]
        public async Task<IActionResult> MonthlyLeaderboard(CancellationToken ct)
        {
            // Anonymous callers, or tokens without a member id, fall back to Guid.Empty here.
            var memberId = CurrentUser.GetMemberId() ?? Guid.Empty;
            var data = await _rewards.GetMonthlyLeaderboardAsync(memberId, ct);
            return Ok(ApiResponse<object>.Success(data));
        }

        // ------------------------------------------------------ Health
        [HttpPost("health/report")]
        public async Task<IActionResult> ReportHealth([FromBody] HealthReportDto dto, CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            var result = await _rewards.ReportHealthDataAsync(ctx.Value.MemberId, ctx.Value.GymId, dto, ct);
            // Unlike the other endpoints, the service result is returned as is on success instead
            // of being wrapped in a new ApiResponse.
            return result.IsSuccess ? Ok(result) : StatusCode(result.StatusCode, result);
        }

        // ------------------------------------------------ Preferences
        [HttpGet("rewards/preferences")]
        public async Task<IActionResult> GetPreferences(CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            // When the member has no stored preference row, both flags are reported as true.
            var pref = await _db.MemberRewardPreferences.FirstOrDefaultAsync(
                p => p.MemberId == ctx.Value.MemberId, ct);
            return Ok(ApiResponse<object>.Success(new
            {
                leaderboardOptIn = pref?.LeaderboardOptIn ?? true,
                activityRewardsOptIn = pref?.ActivityRewardsOptIn ?? true
            }));
        }

        /// <summary>
        /// Nullable flags let a client change one setting without touching the other; for example,
        /// a body of only leaderboardOptIn false leaves activityRewardsOptIn as stored.
        /// </summary>
        public class UpdatePreferencesRequest
        {
            public bool? LeaderboardOptIn { get; set; }
            public bool? ActivityRewardsOptIn { get; set; }
        }

        [HttpPut("rewards/preferences")]
        public async Task<IActionResult> UpdatePreferences([FromBody] UpdatePreferencesRequest req, CancellationToken ct)
        {
            var ctx = Ctx();
            if (ctx == null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
            var pref = await _db.MemberRewardPreferences.FirstOrDefaultAsync(
                p => p.MemberId == ctx.Value.MemberId, ct);
            if (pref == null)
            {
                // The row is created on the first update, and any flag left out of the request
                // keeps the value the new entity starts with.
                pref = new CloudMemberRewardPreference { MemberId = ctx.Value.MemberId };
                _db.MemberRewardPreferences.Add(pref);
            }
            if (req.LeaderboardOptIn.HasValue) pref.LeaderboardOptIn = req.LeaderboardOptIn.Value;
            if (req.ActivityRewardsOptIn.HasValue) pref.ActivityRewardsOptIn = req.ActivityRewardsOptIn.Value;
            // UpdatedAt is set even when neither flag is supplied, so an empty body still creates
            // or touches the row.
            pref.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
            // Returns the values held after saving, which merge the request with what was already
            // stored.
            return Ok(ApiResponse<object>.Success(new
            {
                leaderboardOptIn = pref.LeaderboardOptIn,
                activityRewardsOptIn = pref.ActivityRewardsOptIn
            }));
        }
    }
}
