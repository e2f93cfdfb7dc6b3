using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Check-in / check-out row mirrored from a gym or written by network access.</summary>
public class CloudAttendanceLog : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid InstallationId { get; set; }
    public Guid? MemberId { get; set; }
    public DateTime At { get; set; }
    public string? Direction { get; set; }
    public string? Source { get; set; }
    public string? IdempotencyKey { get; set; }
    public Guid? CloudMemberId { get; set; }
    public DateTime? CheckInTime { get; set; }
}
