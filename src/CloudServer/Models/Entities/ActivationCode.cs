/*
 * Records a gym activation code: an optional branch, expiry, a revocation flag and a rebind flag.
 * Use fields record which installation took the code, when and from which IP, and a further field
 * records the creating user.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A one-time code that activates a desktop installation for a gym.</summary>
public class ActivationCode : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? BranchId { get; set; }
    public GymBranch? Branch { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
    public bool AllowRebind { get; set; }
    public Guid? UsedByInstallationId { get; set; }
    public DateTime? UsedAt { get; set; }
    public string? UsedFromIp { get; set; }
    public Guid CreatedByUserId { get; set; }
}
