/*
 * Bills a gym, optionally against one subscription, with a decimal amount and a currency string
 * that defaults to empty. IssuedAt defaults to the UTC time at construction and Status to Unpaid.
 * PaidAt is nullable. The session id and PaymentSource fields record payment details.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An invoice issued to a gym for its subscription.</summary>
public class Invoice : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? SubscriptionId { get; set; }
    public Subscription? Subscription { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    public DateTime? PaidAt { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Unpaid;
    public string? Notes { get; set; }
    public string? StripeSessionId { get; set; }
    public string? PaymentSource { get; set; }
}
