namespace CloudServer.Models.Entities;

/// <summary>Links a commission entry to the settlement that pays it (key: SettlementId + EntryId).</summary>
public class TenantCommissionClaim
{
    public Guid GymId { get; set; }
    public Guid SettlementId { get; set; }
    public Guid EntryId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
