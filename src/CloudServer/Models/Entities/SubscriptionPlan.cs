/*
 * Defines per-plan caps as ints and a feature-flag list held as a JSON string that defaults to an
 * empty array. AnnualPrice is a decimal in Currency, which defaults to USD. IsActive starts true.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A platform subscription plan with its limits and feature flags.</summary>
public class SubscriptionPlan : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int MaxBranches { get; set; }
    public int MaxInstallations { get; set; }
    public int MaxMembers { get; set; }
    public int MaxDevices { get; set; }
    public int MaxOwnerUsers { get; set; }
    public string FeatureFlagsJson { get; set; } = "[]";
    public decimal AnnualPrice { get; set; }
    public string Currency { get; set; } = "USD";
    public bool IsActive { get; set; } = true;
}
