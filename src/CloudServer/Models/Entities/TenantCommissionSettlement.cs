using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A payout of a trainer's open commission entries, booked as an expense.</summary>
public class TenantCommissionSettlement : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid TrainerId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
    public Guid ExpenseId { get; set; }
    public Guid OperatorId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
