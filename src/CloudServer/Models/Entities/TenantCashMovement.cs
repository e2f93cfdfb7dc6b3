using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A signed cash movement within a shift (receipt, sale, refund, expense, adjustment...).</summary>
public class TenantCashMovement : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid ShiftId { get; set; }
    public Guid ActorId { get; set; }
    public string Currency { get; set; } = "IQD";
    public decimal Amount { get; set; }
    public string Kind { get; set; } = string.Empty;
    public Guid? SourceId { get; set; }
    public string SourceKey { get; set; } = string.Empty;
    public string? Notes { get; set; }
}
