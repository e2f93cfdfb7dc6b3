/*
 * Records a member check-in at a gym and an optional branch. CheckedInAt defaults to the UTC time
 * at construction, and Source defaults to the string manual.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member check-in at a tenant gym.</summary>
public class TenantAttendanceLog : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? VisitBranchId { get; set; }
    public DateTime CheckedInAt { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "manual";
    public string? Notes { get; set; }
}
