using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A login session of a member portal account.</summary>
public class TenantMemberSession : BaseEntity
{
    public Guid AccountId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public Guid SecurityVersion { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}
