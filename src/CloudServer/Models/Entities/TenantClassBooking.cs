/*
 * Links a member to a session, optionally through a membership. Status is a string defaulting to
 * Confirmed, and the cancel and attendance times are nullable.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's booking of a class session.</summary>
public class TenantClassBooking : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid SessionId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? MembershipId { get; set; }
    public string Status { get; set; } = "Confirmed";
    public DateTime? CancelledAt { get; set; }
    public DateTime? AttendedAtUtc { get; set; }
}
