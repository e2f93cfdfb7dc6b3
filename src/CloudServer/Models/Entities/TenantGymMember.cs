/*
 * Holds one gym member's record, tied to a gym by GymId and optionally to a branch; FullName and
 * Status are the only non-nullable strings, and Status starts as "Active".
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member of a tenant gym (cloud."TenantGymMembers").</summary>
public class TenantGymMember : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public string? Gender { get; set; }
    public DateTime? BirthDate { get; set; }
    public string? PhotoUrl { get; set; }
    public string Status { get; set; } = "Active";

    /// <summary>
    /// Optional navigation to the gym that GymId names.
    /// </summary>
    public Gym? Gym { get; set; }
}
