using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Cloud mirror of a gym member pushed by the desktop sync.</summary>
public class CloudMember : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? InstallationId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public DateTime? BirthDay { get; set; }
    public DateTime? LastSyncAt { get; set; }
}
