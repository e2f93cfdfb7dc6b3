/*
 * Turns tracked changes to cash payments, sales, refunds and expenses into signed cash deltas,
 * then books each delta as a movement on the acting user's open cash shift in the same save.
 * Deltas are applied per gym under an advisory lock, grouped by currency and branch, after a
 * balance check. Gyms without cash control enabled get no movements.
 */
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace CloudServer.Data;

public partial class CloudDb
{
    public async Task<int> SaveChangesWithCashControlAsync(CancellationToken cancellationToken = default)
    {
        ChangeTracker.DetectChanges();
        List<CashDelta> deltas = [];
        foreach (var entry in ChangeTracker.Entries().ToArray())
        {
            if (entry.State is not EntityState.Added and not EntityState.Modified || entry.Entity is not BaseEntity entity)
                continue;
            bool wasCreated = entry.State == EntityState.Added;
            // A modified entry whose original IsDeleted was true counts as already deleted, so
            // edits to a soft-deleted payment or expense add no delta.
            bool wasDeleted = !wasCreated && (bool)entry.OriginalValues["IsDeleted"];
            // The version ties a movement's hashed key to one state of its source: "create" for
            // inserts, otherwise UpdatedAt ticks, or a random GUID when UpdatedAt is null.
            string version = wasCreated ? "create" : entity.UpdatedAt?.Ticks.ToString() ?? Guid.NewGuid().ToString("N");
            switch (entry.Entity)
            {
                case TenantPayment payment when payment.Method == "Cash":
                    if (wasCreated && !payment.IsDeleted)
                        deltas.Add(new(payment.GymId, payment.BranchId, payment.Currency, payment.Amount, "receipt", payment.Id, version));
                    else if (!wasDeleted && payment.IsDeleted)
                        deltas.Add(new(payment.GymId, payment.BranchId, payment.Currency, -payment.Amount, "receipt-void", payment.Id, version));
                    break;
                case TenantSale sale when wasCreated && !sale.IsDeleted:
                    // Net cash kept is cash tendered minus change due; cash payments of 50,000 and
                    // 30,000 with 5,000 change give 75,000, always booked in IQD.
                    var cash = sale.Payments.Where(p => p.Method == TenantPaymentMethod.Cash).Sum(p => p.Amount) - sale.ChangeDue;
                    if (cash != 0) deltas.Add(new(sale.GymId, sale.BranchId, "IQD", cash, "sale", sale.Id, version));
                    break;
                case TenantSaleRefund refund when wasCreated && refund.PaymentMethod == TenantPaymentMethod.Cash:
                    deltas.Add(new(refund.GymId, refund.BranchId, "IQD", -refund.Amount, "refund", refund.Id, version));
                    break;
                case TenantExpense expense:
                {
                    // Expenses are outflows, so the delta is old counted amount minus new; an
                    // approved cash expense edited from 100 to 80 gives +20, one newly approved at
                    // 100 gives -100.
                    var previous = !wasCreated && !wasDeleted && (int)entry.OriginalValues["ApprovalStatus"] == 1 && (int)entry.OriginalValues["PaymentMethod"] == 0
                        ? (decimal)entry.OriginalValues["Amount"]
                        : 0;
                    var current = !expense.IsDeleted && expense.ApprovalStatus == 1 && expense.PaymentMethod == TenantPaymentMethod.Cash ? expense.Amount : 0;
                    if (previous != current)
                        deltas.Add(new(expense.GymId, expense.BranchId, expense.Currency, previous - current, current == 0 ? "expense-void" : "expense", expense.Id, version));
                    break;
                }
            }
        }
        deltas = deltas.Where(x => x.Amount != 0).ToList();
        // With no deltas left, or on a non-relational provider where the PostgreSQL lock cannot
        // run, a plain save happens.
        if (deltas.Count == 0 || !Database.IsRelational()) return await base.SaveChangesAsync(cancellationToken);

        // A transaction is opened only when none is ambient; otherwise the caller's transaction
        // holds the locks and decides the commit.
        var transaction = Database.CurrentTransaction is null ? await Database.BeginTransactionAsync(cancellationToken) : null;
        Exception? failure = null;
        int saved = 0;
        try
        {
            var actor = CurrentUser.GetUserId();
            foreach (var gym in deltas.Select(x => x.Gym).Distinct().OrderBy(x => x))
            {
                // The transaction-scoped lock serializes cash saves per gym until commit or
                // rollback; sorted gym order keeps lock order the same across callers.
                await Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"cash:" + gym}))", cancellationToken);
                if (!await TenantSettings.AnyAsync(s => s.GymId == gym && !s.IsDeleted && s.CashControlEnabled, cancellationToken))
                    continue;
                if (actor is null)
                    throw new CashShiftRequiredException("تحتاج الحركة النقدية إلى موظف مسجل ووردية مفتوحة");
                foreach (var group in deltas.Where(x => x.Gym == gym).GroupBy(x => new { x.Currency, x.Branch }))
                {
                    var shift = await TenantCashShifts.SingleOrDefaultAsync(s => s.GymId == gym && s.OperatorId == actor && s.Currency == group.Key.Currency && s.BranchId == group.Key.Branch && s.Status == "Open", cancellationToken);
                    if (shift is null) throw new CashShiftRequiredException($"افتح وردية صندوق بعملة {group.Key.Currency} للفرع الصحيح قبل تسجيل الحركة النقدية");
                    // Opening 1,000 with movements totalling -200 and a pending group of -900
                    // gives -100, rejected before any row is added.
                    decimal balance = shift.OpeningAmount + await TenantCashMovements.Where(m => m.ShiftId == shift.Id).SumAsync(m => m.Amount, cancellationToken);
                    if (balance + group.Sum(x => x.Amount) < 0) throw new CashShiftRequiredException("رصيد الصندوق لا يغطي الصرف؛ راجع النقد المتوفر أو أضف تغذية موثقة");
                    foreach (var item in group)
                    {
                        // Same kind, source id and version always hash to the same hex key.
                        string keyMaterial = item.Kind + ":" + item.Source + ":" + item.Version;
                        TenantCashMovements.Add(new() { GymId = gym, BranchId = item.Branch, ShiftId = shift.Id, ActorId = actor.Value, Currency = item.Currency, Amount = item.Amount, Kind = item.Kind, SourceId = item.Source, SourceKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial))) });
                    }
                }
            }
            saved = await base.SaveChangesAsync(cancellationToken);
            if (transaction != null) await transaction.CommitAsync(cancellationToken);
        }
        catch (Exception ex) { failure = ex; }
        // Disposing an uncommitted transaction rolls it back; the exception is then rethrown with
        // its original stack trace.
        if (transaction != null) await transaction.DisposeAsync();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return saved;
    }
}

/// <summary>
/// Raised for a missing actor, no matching open shift, or a balance that would go negative.
/// </summary>
public sealed class CashShiftRequiredException(string message) : Exception(message);
