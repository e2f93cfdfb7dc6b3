/*
 * Holds a gym's support ticket with its subject and creator; Category, Priority and Status are
 * strings defaulting to "Other", "Normal" and "Open", plus a version and creation hash.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A support ticket a gym opens with the platform.</summary>
public class TenantSupportTicket : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid CreatedBy { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Category { get; set; } = "Other";
    public string Priority { get; set; } = "Normal";
    public string Status { get; set; } = "Open";
    public int Version { get; set; }
    public string CreationHash { get; set; } = string.Empty;
}
