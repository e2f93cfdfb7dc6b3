/*
 * Pairs a member and a wallet with a credit count and a decimal amount, and stores PaymentMethod
 * as a free string. Status starts Pending. The review notes, review time and resulting transaction
 * id are nullable.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's cash/card recharge awaiting review.</summary>
public class RechargeRequest : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid WalletId { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public long Credits { get; set; }
    public decimal AmountIqd { get; set; }
    public RechargeStatus Status { get; set; } = RechargeStatus.Pending;
    public string? Reference { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? ReviewNotes { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public Guid? WalletTransactionId { get; set; }
}
