/*
 * A new session defaults to 60 minutes and 20 places. CurrentBookings is a stored counter, not a
 * live count of bookings, so it must be changed with each booking change to stay accurate against
 * Capacity. IsCancelled starts false.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A scheduled group class of a gym (optionally branch- and trainer-bound).</summary>
public class TenantClassSession : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? TrainerId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? TrainerName { get; set; }
    public DateTime StartsAt { get; set; }
    public int DurationMinutes { get; set; } = 60;
    public int Capacity { get; set; } = 20;
    public int CurrentBookings { get; set; }
    public string? Location { get; set; }
    public bool IsCancelled { get; set; }
    public string? Notes { get; set; }
}
