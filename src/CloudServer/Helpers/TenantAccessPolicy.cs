using System.Security.Claims;
using CloudServer.Models.Entities;

namespace CloudServer.Helpers;

/// <summary>Which tenant roles see money: the same roles the revenue report and the payments/receipts
/// endpoints admit.</summary>
public static class TenantAccessPolicy
{
    /// <summary>Revenue, expenses and net figures (reports).</summary>
    public static bool CanViewFinance(ClaimsPrincipal user) =>
        user.IsInRole(CloudRoles.SuperAdmin) || user.IsInRole(CloudRoles.GymOwner)
        || user.IsInRole(CloudRoles.BranchManager) || user.IsInRole(CloudRoles.Accountant);

    /// <summary>Amounts paid and owed, payments and their receipts (the front desk takes payments too).</summary>
    public static bool CanReadReceipts(ClaimsPrincipal user) =>
        CanViewFinance(user) || user.IsInRole(CloudRoles.Reception);
}
