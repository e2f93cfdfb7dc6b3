/*
 * Records one package purchase: member, wallet, the price paid and the credits added, held on the
 * row as well as reachable through Package. Payment details go with a status that starts as
 * Pending. Completion time, failure reason and wallet transaction stay null until set.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's purchase of a credit package.</summary>
public class CloudCreditPurchase : BaseEntity
{
    public Guid PackageId { get; set; }
    public CloudCreditPackage Package { get; set; } = null!;
    public Guid MemberId { get; set; }
    public Guid WalletId { get; set; }
    public decimal PriceIqd { get; set; }
    public long CreditsAdded { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string? PaymentReference { get; set; }
    public PurchaseStatus Status { get; set; } = PurchaseStatus.Pending;
    public DateTime? CompletedAt { get; set; }
    public string? FailureReason { get; set; }
    public Guid? WalletTransactionId { get; set; }
}
