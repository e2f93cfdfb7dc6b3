using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A notification shown to a gym's owner (optionally scoped to one branch).</summary>
public class OwnerNotification : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string Severity { get; set; } = "info";
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
}
