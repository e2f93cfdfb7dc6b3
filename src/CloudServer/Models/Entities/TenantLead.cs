/*
 * Records a prospective member of one gym; Source and Status are plain integer codes, and
 * ConvertedMemberId with ConvertedAt track the lead's conversion.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A sales lead (prospective member) of a tenant gym.</summary>
public class TenantLead : BaseEntity
{
    public Guid GymId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public int Source { get; set; }
    public int Status { get; set; }
    public Guid? AssignedToId { get; set; }
    public string? Notes { get; set; }
    public DateTime? FollowUpDate { get; set; }
    /// <summary>
    /// Both conversion fields are nullable, so a lead can exist with neither of them set.
    /// </summary>
    public Guid? ConvertedMemberId { get; set; }
    public DateTime? ConvertedAt { get; set; }
}
