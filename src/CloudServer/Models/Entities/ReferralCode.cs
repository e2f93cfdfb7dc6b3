using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's personal referral code (one per member).</summary>
public class ReferralCode : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid HomeGymId { get; set; }
    public string Code { get; set; } = string.Empty;
    public int TimesUsed { get; set; }
    public int TimesConverted { get; set; }
}
