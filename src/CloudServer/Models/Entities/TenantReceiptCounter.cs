namespace CloudServer.Models.Entities;

/// <summary>Last issued receipt number per gym (keyed by GymId).</summary>
public class TenantReceiptCounter
{
    public Guid GymId { get; set; }
    public long LastReceiptNumber { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
