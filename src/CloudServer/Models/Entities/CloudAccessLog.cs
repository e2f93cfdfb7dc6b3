/*
 * Holds one gate decision for a gym and installation: optional branch, member and gate, the time,
 * outcome text and an optional reason.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Gate access decision mirrored from a gym installation.</summary>
public class CloudAccessLog : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid InstallationId { get; set; }
    public Guid? MemberId { get; set; }
    public Guid? GateId { get; set; }
    public DateTime At { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? Reason { get; set; }
}
