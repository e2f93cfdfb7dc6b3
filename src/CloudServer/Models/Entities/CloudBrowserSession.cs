using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A browser (web panel) login session of a cloud user.</summary>
public class CloudBrowserSession : BaseEntity
{
    public Guid UserId { get; set; }
    public Guid? GymId { get; set; }
    public Gym? Gym { get; set; }
    public string? Username { get; set; }
    public string? TokenHash { get; set; }
    public string? DeviceLabel { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
}
