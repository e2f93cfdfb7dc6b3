/*
 * Defines a plan a gym sells: name, price in "IQD" by default, a 30-day default duration, optional
 * class credits, and an IsActive flag that starts true.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A membership plan sold by a tenant gym.</summary>
public class TenantPlan : BaseEntity
{
    public Guid GymId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int DurationDays { get; set; } = 30;
    public decimal Price { get; set; }
    public string Currency { get; set; } = "IQD";
    public int? ClassCredits { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Notes { get; set; }
}
