using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Money refunded on a sale return; PaymentMethod is a TenantPaymentMethod code.</summary>
public class TenantSaleRefund : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid SaleId { get; set; }
    public decimal Amount { get; set; }
    public int PaymentMethod { get; set; }
}
