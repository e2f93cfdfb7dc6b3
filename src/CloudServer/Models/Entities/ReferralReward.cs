/*
 * Links a referrer and a referee, each with their own gym id, through the code string used. Status
 * starts Joined. FirstVisitAt and both transaction ids are nullable, and the two credit fields
 * hold what each side received.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A referral of one member by another and the bonuses it paid.</summary>
public class ReferralReward : BaseEntity
{
    public Guid ReferrerId { get; set; }
    public Guid ReferrerGymId { get; set; }
    public Guid RefereeMemberId { get; set; }
    public Guid RefereeGymId { get; set; }
    public string ReferralCode { get; set; } = string.Empty;
    public ReferralStatus Status { get; set; } = ReferralStatus.Joined;
    public DateTime? FirstVisitAt { get; set; }
    public long ReferrerCreditsAwarded { get; set; }
    public long RefereeCreditsAwarded { get; set; }
    public Guid? ReferrerTransactionId { get; set; }
    public Guid? RefereeTransactionId { get; set; }
}
