/*
 * Stages trainer commission entries for training-package payments and soft-deletes them when a
 * payment is voided, both under the same per-gym commerce advisory lock that inventory writes
 * take. Both methods only add or change tracked entities, and neither saves them.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// Single owner of trainer commission accrual/reversal lifecycle.
public static partial class TenantCommissionService
{
    public static async Task Accrue(CloudDb db, TenantPayment p)
    {
        // A payment without a package, a deleted payment, or one in any currency other than IQD
        // accrues nothing.
        if (!p.TrainingPackageId.HasValue || p.IsDeleted || p.Currency != "IQD") return;
        await TenantInventoryService.Lock(db, p.GymId);
        var trainer = await db.TenantTrainingPackages.Where(x => x.GymId == p.GymId && x.Id == p.TrainingPackageId)
            .Select(x => x.TrainerId).SingleOrDefaultAsync();
        if (!trainer.HasValue) return;
        var policy = await db.TenantCommissionPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.GymId == p.GymId && x.TrainerId == trainer && !x.IsDeleted);
        if (policy == null || policy.Percentage <= 0) return;
        // Example: an Amount of 150000 at 12.5% gives 18750.00. A half cent rounds away from zero,
        // so 0.005 becomes 0.01.
        var amount = decimal.Round(p.Amount * policy.Percentage / 100m, 2, MidpointRounding.AwayFromZero);
        // A tiny payment can round down to zero, and no zero-amount entry is written.
        if (amount <= 0) return;
        db.TenantCommissionEntries.Add(new TenantCommissionEntry {
            GymId = p.GymId, BranchId = p.BranchId, TrainerId = trainer.Value, PaymentId = p.Id,
            ReceiptAmount = p.Amount, Percentage = policy.Percentage, PolicyVersion = policy.Version,
            Amount = amount, Currency = p.Currency
        });
    }

    /// <summary>A voided payment's commission: its entries no live settlement has claimed are soft-deleted.</summary>
    public static async Task Reverse(CloudDb db, TenantPayment p)
    {
        await TenantInventoryService.Lock(db, p.GymId);
        var now = DateTime.UtcNow;
        // Entries whose ids ReservedEntries returns for this gym are left untouched, and every
        // entry removed here gets one shared timestamp.
        foreach (var e in await db.TenantCommissionEntries.Where(e => e.GymId == p.GymId && e.PaymentId == p.Id && !e.IsDeleted
                     && !ReservedEntries(db, p.GymId).Contains(e.Id)).ToListAsync())
        {
            e.IsDeleted = true;
            e.DeletedAt = now;
            e.UpdatedAt = now;
        }
    }
}
