using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A trainer of a gym, optionally linked to a staff user account.</summary>
public class TenantTrainer : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? UserId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Specialty { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}
