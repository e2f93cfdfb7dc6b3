using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Per-gym switch for occupancy-driven (auto) peak pricing.</summary>
public class AutoPeakPricingConfig : BaseEntity
{
    public Guid GymId { get; set; }
    public bool IsEnabled { get; set; }
    public int OccupancyThreshold { get; set; }
    public decimal PriceMultiplier { get; set; }
}
