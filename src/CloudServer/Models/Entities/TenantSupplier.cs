/*
 * Holds a supplier of a gym with contact details, an IsActive flag that starts true, a Version
 * counter and a CreationHash string.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A supplier; BranchId null means tenant-wide (owner-created).</summary>
public class TenantSupplier : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public bool IsActive { get; set; } = true;
    public int Version { get; set; }
    public string CreationHash { get; set; } = string.Empty;
}
