using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A feature granted to a gym staff user by the owner.</summary>
public class UserFeaturePermission : BaseEntity
{
    public Guid UserId { get; set; }
    public CloudUser? User { get; set; }
    public Guid GymId { get; set; }
    public string Feature { get; set; } = string.Empty;
    public DateTime GrantedAt { get; set; } = DateTime.UtcNow;
    public Guid? GrantedByUserId { get; set; }
}
