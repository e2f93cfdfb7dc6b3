/*
 * Records an amount on a date, in a currency defaulting to IQD, with an optional category and
 * branch. PaymentMethod and ApprovalStatus are plain ints, so a new expense holds zero for both,
 * which the enums name Cash and PendingOwner. The approval fields are nullable until a decision is
 * recorded.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym expense; PaymentMethod is a TenantPaymentMethod code, ApprovalStatus 0 pending / 1 approved / 2 rejected.</summary>
public class TenantExpense : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? CategoryId { get; set; }
    public TenantExpenseCategory? Category { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
    public DateTime Date { get; set; }
    public int PaymentMethod { get; set; }
    public string? SourceKind { get; set; }
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public string? AttachmentUrl { get; set; }
    public string? ReferenceNumber { get; set; }
    public int ApprovalStatus { get; set; }
    public Guid? ApprovedById { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public string? ApprovalNote { get; set; }
    public Guid? CreatedById { get; set; }
}
