/*
 * Records an operator's stock operation on a product from one branch, with an optional target
 * branch, a quantity, a kind string and links to the operation it reverses or that reversed it.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A stock adjustment, transfer or transfer reversal requested by an operator.</summary>
public class TenantStockOperation : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid ProductId { get; set; }
    public Guid FromBranchId { get; set; }
    public Guid? ToBranchId { get; set; }
    public int Quantity { get; set; }
    public string Kind { get; set; } = string.Empty;
    public Guid? ReversalOfId { get; set; }
    public Guid? ReversedById { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public Guid OperatorId { get; set; }
}
