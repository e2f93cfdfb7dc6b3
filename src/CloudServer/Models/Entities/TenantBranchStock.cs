using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>On-hand quantity of one product at one branch.</summary>
public class TenantBranchStock : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public int Quantity { get; set; }
    public int Version { get; set; }
}
