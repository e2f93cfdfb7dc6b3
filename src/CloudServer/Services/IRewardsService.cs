/*
 * Declares the rewards calls for three callers. Hooks run against a member and home gym, the
 * member app reads and acts on its own rewards, and the admin side configures rewards and
 * challenges. The last three methods are periodic jobs that take only a cancellation token, so
 * they cover all members at once.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>Member rewards: achievements, challenges, referrals, the monthly leaderboard, activity and their settings.</summary>
public interface IRewardsService
{
    /// <summary>
    /// These two return a bare Task with no result. Their outcome shows only in the data they
    /// change.
    /// </summary>
    Task ProcessFirstVisitReferralsAsync(Guid memberId, Guid homeGymId, CancellationToken ct = default);
    Task EvaluateAchievementsAsync(Guid memberId, Guid homeGymId, CancellationToken ct = default);

    /// <summary>
    /// Member reads return bare DTOs with no ApiResponse, so they carry no rejection message.
    /// </summary>
    Task<AchievementListDto> GetMemberAchievementsAsync(Guid memberId, CancellationToken ct = default);
    Task<ChallengeListDto> GetMemberChallengesAsync(Guid memberId, CancellationToken ct = default);
    Task<ReferralCodeDto> GetOrCreateReferralCodeAsync(Guid memberId, Guid homeGymId, CancellationToken ct = default);
    /// <summary>
    /// Applying a referral code and reporting health data are wrapped in ApiResponse. This lets
    /// them answer with a refusal instead of a value.
    /// </summary>
    Task<ApiResponse<string>> ApplyReferralCodeAsync(Guid memberId, Guid homeGymId, string code, CancellationToken ct = default);
    Task<ApiResponse<object>> ReportHealthDataAsync(Guid memberId, Guid homeGymId, HealthReportDto dto, CancellationToken ct = default);

    /// <summary>Top members by visits this month; Guid.Empty for no requesting member.</summary>
    Task<LeaderboardDto> GetMonthlyLeaderboardAsync(Guid requestingMemberId, CancellationToken ct = default);

    /// <summary>
    /// The reward settings are read as RewardConfigDto and written back with RewardConfigWriteDto.
    /// </summary>
    Task<RewardConfigDto> GetRewardConfigAsync(CancellationToken ct = default);
    Task UpdateRewardConfigAsync(RewardConfigWriteDto dto, CancellationToken ct = default);

    /// <summary>
    /// Challenge administration goes through these calls: list, create, update, delete and list
    /// participants. Participants come back untyped, as plain objects.
    /// </summary>
    Task<List<ChallengeDto>> ListChallengesAdminAsync(CancellationToken ct = default);
    Task<ApiResponse<ChallengeDto>> CreateChallengeAsync(ChallengeWriteDto dto, CancellationToken ct = default);
    Task<ApiResponse<ChallengeDto>> UpdateChallengeAsync(Guid id, ChallengeWriteDto dto, CancellationToken ct = default);
    Task<ApiResponse<bool>> DeleteChallengeAsync(Guid id, CancellationToken ct = default);
    Task<List<object>> ListChallengeParticipantsAsync(Guid challengeId, CancellationToken ct = default);

    // Background jobs (RewardsSchedulerService).
    Task RunDailyChallengeEvaluationAsync(CancellationToken ct = default);
    /// <summary>
    /// Like the daily pass above, the weekly and monthly passes take no member or gym.
    /// </summary>
    Task RunWeeklyActivityRewardsAsync(CancellationToken ct = default);
    Task RunMonthlyLeaderboardRewardsAsync(CancellationToken ct = default);
}
