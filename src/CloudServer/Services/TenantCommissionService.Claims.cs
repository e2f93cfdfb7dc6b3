using CloudServer.Data;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

public static partial class TenantCommissionService
{
    /// <summary>
    /// Commission entries of the gym already claimed by a live settlement: the settlement is not deleted and its expense
    /// is not deleted and still pending or approved (a rejected expense frees its entries).
    /// </summary>
    public static IQueryable<Guid> ReservedEntries(CloudDb db, Guid gymId) =>
        db.TenantCommissionClaims
            .Where(c => db.TenantCommissionSettlements.Any(s => s.Id == c.SettlementId && s.GymId == gymId && !s.IsDeleted
                && db.TenantExpenses.Any(x => x.Id == s.ExpenseId && !x.IsDeleted && (x.ApprovalStatus == 0 || x.ApprovalStatus == 1))))
            .Select(c => c.EntryId);
}
