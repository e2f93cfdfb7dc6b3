using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Import cursor of the cAccess event feed per gym and account.</summary>
public class TenantGateCheckpoint : BaseEntity
{
    public Guid GymId { get; set; }
    public string AccountKey { get; set; } = string.Empty;
    public string? Cursor { get; set; }
}
