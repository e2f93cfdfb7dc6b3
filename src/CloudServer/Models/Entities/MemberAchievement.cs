using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An achievement a member unlocked (one per member and type).</summary>
public class MemberAchievement : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid HomeGymId { get; set; }
    public AchievementType Type { get; set; }
    public DateTime UnlockedAt { get; set; } = DateTime.UtcNow;
    public long CreditsAwarded { get; set; }
    public Guid? WalletTransactionId { get; set; }
}
