/*
 * Status is a string starting at Open, not an enum, so status checks depend on exact spelling.
 * OpeningAmount is required, while the counted and expected amounts are nullable for shifts not
 * yet counted. The approval time and approver stay null until set. IdempotencyKey is required text
 * defaulting to empty.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A cashier's till shift per currency and branch: Open, PendingApproval, Approved.</summary>
public class TenantCashShift : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid OperatorId { get; set; }
    public string Currency { get; set; } = "IQD";
    public string Status { get; set; } = "Open";
    public decimal OpeningAmount { get; set; }
    public decimal? CountedAmount { get; set; }
    public decimal? ExpectedAmount { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public Guid? ApprovedById { get; set; }
    public string? Notes { get; set; }
    public string? ApprovalNote { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
}
