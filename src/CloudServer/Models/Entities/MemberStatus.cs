namespace CloudServer.Models.Entities;

/// <summary>A tenant member's status, stored by name in TenantGymMember.Status and TenantMembership.Status.</summary>
public enum MemberStatus
{
    Active = 0,
}
