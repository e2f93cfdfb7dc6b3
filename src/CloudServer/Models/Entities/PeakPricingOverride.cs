using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An active (or past) surge-price override raised by the occupancy monitor.</summary>
public class PeakPricingOverride : BaseEntity
{
    public Guid GymId { get; set; }
    public bool IsActive { get; set; }
    public DateTime ActivatedAt { get; set; }
    public DateTime? DeactivatedAt { get; set; }
    public decimal Multiplier { get; set; }
    public int OccupancyAtActivation { get; set; }
    public int ThresholdSnapshot { get; set; }
}
