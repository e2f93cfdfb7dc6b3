/*
 * Stores the base cost, the rule name and a decimal multiplier beside the final long cost. The
 * wallet transaction id is kept as a string, not a Guid.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>How a home-access charge was priced.</summary>
public class PricingAuditLog : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public long BaseCost { get; set; }
    public string RuleName { get; set; } = string.Empty;
    public decimal Multiplier { get; set; }
    public long FinalCost { get; set; }
    public string? WalletTransactionId { get; set; }
    public DateTime AccessAt { get; set; }
}
