using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's rewards opt-ins (one row per member).</summary>
public class CloudMemberRewardPreference : BaseEntity
{
    public Guid MemberId { get; set; }
    public bool LeaderboardOptIn { get; set; } = true;
    public bool ActivityRewardsOptIn { get; set; } = true;
}
