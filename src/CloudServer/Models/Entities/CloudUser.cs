/*
 * Extends the Identity user with a Guid key. It adds a name, free-text Scope and Role, an optional
 * gym and branch, and both an IsActive flag and an AccountStatus. It also carries timestamps, an
 * IsDeleted flag and a feature permission collection that starts empty.
 */
using CloudServer.Models.Enums;
using Microsoft.AspNetCore.Identity;

namespace CloudServer.Models.Entities;

/// <summary>A cloud login account (super admin, gym owner or gym staff).</summary>
public class CloudUser : IdentityUser<Guid>
{
    public string FullName { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string? Role { get; set; }
    public Guid? GymId { get; set; }
    public Guid? BranchId { get; set; }
    public bool IsActive { get; set; } = true;
    public AccountStatus AccountStatus { get; set; } = AccountStatus.Active;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }

    public ICollection<UserFeaturePermission> FeaturePermissions { get; set; } = new List<UserFeaturePermission>();
}
