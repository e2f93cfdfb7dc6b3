using System.Security.Claims;
using CloudServer.Models.Entities;

namespace CloudServer.Helpers;

/// <summary>Which tenant staff may see money: the roles the finance and receipt endpoints admit.</summary>
public static class TenantAccessPolicy
{
    /// <summary>Revenue, expenses and amounts due: the roles of the revenue report.</summary>
    public static bool CanViewFinance(ClaimsPrincipal user) =>
        user.IsInRole(CloudRoles.SuperAdmin) || user.IsInRole(CloudRoles.GymOwner)
        || user.IsInRole(CloudRoles.BranchManager) || user.IsInRole(CloudRoles.Accountant);

    /// <summary>Receipts and balances at the counter: the roles of the payments endpoints.</summary>
    public static bool CanReadReceipts(ClaimsPrincipal user) =>
        CanViewFinance(user) || user.IsInRole(CloudRoles.Reception);
}
