using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// Single owner of trainer commission accrual/reversal lifecycle.
public static partial class TenantCommissionService
{
    public static async Task Accrue(CloudDb db, TenantPayment p)
    {
        if (!p.TrainingPackageId.HasValue || p.IsDeleted || p.Currency != "IQD") return;
        await TenantInventoryService.Lock(db, p.GymId);
        var trainer = await db.TenantTrainingPackages.Where(x => x.GymId == p.GymId && x.Id == p.TrainingPackageId)
            .Select(x => x.TrainerId).SingleOrDefaultAsync();
        if (!trainer.HasValue) return;
        var policy = await db.TenantCommissionPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.GymId == p.GymId && x.TrainerId == trainer && !x.IsDeleted);
        if (policy == null || policy.Percentage <= 0) return;
        var amount = decimal.Round(p.Amount * policy.Percentage / 100m, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0) return;
        db.TenantCommissionEntries.Add(new TenantCommissionEntry {
            GymId = p.GymId, BranchId = p.BranchId, TrainerId = trainer.Value, PaymentId = p.Id,
            ReceiptAmount = p.Amount, Percentage = policy.Percentage, PolicyVersion = policy.Version,
            Amount = amount, Currency = p.Currency
        });
    }
}
