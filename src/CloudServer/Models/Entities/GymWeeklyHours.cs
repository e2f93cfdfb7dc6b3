using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Opening hours of a gym for one day of the week (0..6).</summary>
public class GymWeeklyHours : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public int DayOfWeek { get; set; }
    public string? OpenLocal { get; set; }
    public string? CloseLocal { get; set; }
    public bool IsClosed { get; set; }
}
