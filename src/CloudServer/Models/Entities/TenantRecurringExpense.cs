/*
 * Defines a recurring expense of a gym, optionally for a branch and category, with an amount,
 * integer payment method, day and month intervals, an anchor day and the next due time.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A recurring expense rule (every IntervalDays days or IntervalMonths months on AnchorDay).</summary>
public class TenantRecurringExpense : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? CategoryId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int PaymentMethod { get; set; }
    public int IntervalDays { get; set; }
    public int IntervalMonths { get; set; }
    public int AnchorDay { get; set; }
    /// <summary>
    /// Not nullable, so every rule carries a due time.
    /// </summary>
    public DateTime NextDueAt { get; set; }
    public bool IsActive { get; set; } = true;
    public int Version { get; set; }
    public Guid CreatedBy { get; set; }
    public string CreationHash { get; set; } = string.Empty;
}
