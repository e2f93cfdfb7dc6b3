namespace CloudServer.Models.Entities;

/// <summary>A branch a "Selected"-access membership may enter; keyed by (MembershipId, BranchId).</summary>
public class TenantMembershipAccessBranch
{
    public Guid MembershipId { get; set; }
    public Guid BranchId { get; set; }
    public Guid GymId { get; set; }

    public Gym? Gym { get; set; }
}
