/*
 * Holds one gym's credit figures for the span from PeriodStart to PeriodEnd, split into gross,
 * commission and net credit fields. Status starts Pending. PaidAt and PaidByUserId are nullable
 * for payouts not yet marked paid.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Monthly credit payout owed to a host gym.</summary>
public class GymPayout : BaseEntity
{
    public Guid GymId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public long CreditsConsumed { get; set; }
    public int EntryCount { get; set; }
    /// <summary>
    /// Stored as an int, so only whole percentages can be represented.
    /// </summary>
    public int HostPayoutPercent { get; set; }
    public long GrossCredits { get; set; }
    public long CommissionCredits { get; set; }
    public long NetCredits { get; set; }
    public PayoutStatus Status { get; set; } = PayoutStatus.Pending;
    public DateTime? PaidAt { get; set; }
    public string? PaidByUserId { get; set; }
    public string? Notes { get; set; }
}
