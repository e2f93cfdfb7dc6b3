using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Per-gym switch for branch-level stock, with the branch that received the prior stock.</summary>
public class TenantInventoryConfig : BaseEntity
{
    public Guid GymId { get; set; }
    public bool BranchStockEnabled { get; set; }
    public Guid OpeningBranchId { get; set; }
}
