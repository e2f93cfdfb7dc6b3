/*
 * Stores an audit row with free-text EventType and Detail. The gym, installation and actor ids are
 * all nullable, and OccurredAt defaults to the UTC time at construction.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A licensing event (activation, validation, rebind, failure...).</summary>
public class LicenseEvent : BaseEntity
{
    public Guid? GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? InstallationId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public Guid? ActorUserId { get; set; }
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
}
