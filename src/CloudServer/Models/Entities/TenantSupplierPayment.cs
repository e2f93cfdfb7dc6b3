using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A payment against a purchase, backed by a (pending or approved) expense.</summary>
public class TenantSupplierPayment : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid BranchId { get; set; }
    public Guid PurchaseId { get; set; }
    public Guid? ExpenseId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
    public Guid OperatorId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
