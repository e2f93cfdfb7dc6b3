/*
 * Carries the amount, currency, method and proof-file details an owner submitted for a gym,
 * optionally tied to one invoice. SubmittedByUserId is a required Guid. Method is a free string
 * rather than the PaymentMethod enum. Status starts Pending, and the review notes, reviewer id and
 * review time are nullable for requests not yet reviewed.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym owner's proof of payment, reviewed by a super admin.</summary>
public class PaymentRequest : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }
    public Guid SubmittedByUserId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string? ReferenceNumber { get; set; }
    public string? ProofUrl { get; set; }
    public string? ProofFileName { get; set; }
    public string? ProofContentType { get; set; }
    public string? Notes { get; set; }
    public PaymentRequestStatus Status { get; set; } = PaymentRequestStatus.Pending;
    public string? ReviewNotes { get; set; }
    public Guid? ReviewedByUserId { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? PaymentSource { get; set; }
}
