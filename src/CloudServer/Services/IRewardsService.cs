namespace CloudServer.Services;

/// <summary>Member rewards run after a visit: first-visit referrals and achievements.</summary>
public interface IRewardsService
{
    Task ProcessFirstVisitReferralsAsync(Guid memberId, Guid homeGymId, CancellationToken ct = default);
    Task EvaluateAchievementsAsync(Guid memberId, Guid homeGymId, CancellationToken ct = default);
}
