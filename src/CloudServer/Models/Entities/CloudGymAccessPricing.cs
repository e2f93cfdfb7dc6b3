/*
 * Stores one gym's network pricing: base and optional peak credits per entry, local peak bounds
 * with a timezone, and day pass credits, hours and entries. It also holds a visitor cap and the
 * host payout. A new row defaults to 24-hour passes, network access on, an 80 percent payout and
 * active.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym's credit price for network entry, peak window and day passes (one per gym).</summary>
public class CloudGymAccessPricing : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym Gym { get; set; } = null!;
    public long CreditsPerEntry { get; set; }
    public long? PeakCreditsPerEntry { get; set; }
    public string? PeakStartLocal { get; set; }
    public string? PeakEndLocal { get; set; }
    public string? Timezone { get; set; }
    public long? DayPassCredits { get; set; }
    public int DayPassValidHours { get; set; } = 24;
    public int DayPassEntryCount { get; set; }
    public bool AllowsNetworkAccess { get; set; } = true;
    public int? MaxNetworkVisitorsPerDay { get; set; }
    public int HostPayoutPercent { get; set; } = 80;
    public bool IsActive { get; set; } = true;
}
