/*
 * Ties a gym to a plan and keeps two parallel sets of fields: StartsAt, EndsAt and Status, and the
 * self-service StartDate, EndDate, SubscriptionStatus and IsActive. Status defaults to Active, but
 * SubscriptionStatus defaults to Pending, the enum's zero value. TaxRateBasisPoints counts
 * hundredths of a percent, so 500 means 5%.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym's subscription to a platform plan.</summary>
public class Subscription : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym Gym { get; set; } = null!;
    public Guid PlanId { get; set; }
    public SubscriptionPlan Plan { get; set; } = null!;
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public SubscriptionStatus Status { get; set; } = SubscriptionStatus.Active;
    public string? SuspensionReason { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public bool IsTrial { get; set; }

    // Self-service registration fields.
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public SubscriptionStatus SubscriptionStatus { get; set; }
    public string? BillingCycle { get; set; }
    public bool IsActive { get; set; }
    public bool AutoRenew { get; set; }
    public string? TaxMode { get; set; }
    public int TaxRateBasisPoints { get; set; }
}
