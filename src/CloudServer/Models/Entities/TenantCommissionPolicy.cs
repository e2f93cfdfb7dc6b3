using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Commission percentage of a trainer in a gym (versioned for optimistic concurrency).</summary>
public class TenantCommissionPolicy : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid TrainerId { get; set; }
    public Guid? BranchId { get; set; }
    public GymBranch? Branch { get; set; }
    public Guid? UserId { get; set; }
    public CloudUser? User { get; set; }
    public decimal Percentage { get; set; }
    public int Version { get; set; }
}
