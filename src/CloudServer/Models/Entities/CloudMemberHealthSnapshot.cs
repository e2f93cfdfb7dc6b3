using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's weekly step count and the activity reward it earned.</summary>
public class CloudMemberHealthSnapshot : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid HomeGymId { get; set; }
    public DateTime WeekStartDate { get; set; }
    public long StepCount { get; set; }
    public string? Source { get; set; }
    public bool RewardApplied { get; set; }
    public long CreditsAwarded { get; set; }
    public Guid? WalletTransactionId { get; set; }
}
