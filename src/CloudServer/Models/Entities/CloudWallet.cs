/*
 * Credit amounts are whole numbers held in long fields. The entity does not tie the balance to its
 * paid and free parts, so code that moves credits must keep these totals consistent.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's prepaid credit wallet (one per member).</summary>
public class CloudWallet : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid GymId { get; set; }
    public long BalanceCredits { get; set; }
    public long PaidCredits { get; set; }
    public long FreeCredits { get; set; }
    public DateTime? FreeCreditsExpiresAt { get; set; }
    public long LifetimeEarnedCredits { get; set; }
    public long LifetimeSpentCredits { get; set; }
    /// <summary>
    /// New wallets use the IQD currency code unless another is assigned.
    /// </summary>
    public string Currency { get; set; } = "IQD";
    public DateTime? LastActivityAt { get; set; }
}
