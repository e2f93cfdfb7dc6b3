/*
 * Holds one member's subscription to a plan: price, amount paid, currency, dates and status, plus
 * freeze fields, an optional class credit limit and branch access settings.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's subscription to a tenant plan.</summary>
public class TenantMembership : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public Guid PlanId { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountPaid { get; set; }
    public string Currency { get; set; } = "IQD";
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = "Active";
    public int? FreezeRemainingDays { get; set; }
    public DateTime? FrozenAt { get; set; }
    public string? Notes { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? RequestHash { get; set; }
    public int? ClassCreditLimit { get; set; }
    public Guid? AccessHomeBranchId { get; set; }
    /// <summary>
    /// Defaults to "Home"; TenantMembershipAccessBranch rows list the branches for "Selected"
    /// access, and AccessVersion starts at 1.
    /// </summary>
    public string AccessMode { get; set; } = "Home";
    public int AccessVersion { get; set; } = 1;
}
