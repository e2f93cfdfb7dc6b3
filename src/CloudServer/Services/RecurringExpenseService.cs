/*
 * Catches up overdue recurring-expense rules for one gym by turning each missed due date into a
 * normal expense plus an occurrence row. Generate runs under a tenant replica lock and a
 * PostgreSQL transaction-scoped advisory lock keyed by gym, so concurrent runs for the same gym
 * are serialized. It loads up to 100 due rules, oldest first, and skips any rule whose branch or
 * category is no longer active. Each remaining rule is advanced with Next for up to 12 periods,
 * and the run stops once 50 expenses exist. Occurrence rows keyed by rule and due date prevent
 * duplicate expenses on reruns. HasMoreDue tells callers to call again.
 */
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>Advisory-locked, bounded catch-up engine; it can only create normal expenses for the effective gym.</summary>
public sealed class RecurringExpenseService
{
    private readonly CloudDb _db;
    private readonly DesktopState? _desktop;
    public RecurringExpenseService(CloudDb db, DesktopState? desktop = null) { _db = db; _desktop = desktop; }
    /// <summary>
    /// Monthly example: with AnchorDay 31 and a due date of January 31, the month start is January
    /// 1. Adding one month gives February 1, and the day is clamped to 28 in a non-leap year. From
    /// February 28 the next date is March 31, so the anchor day is restored. IntervalMonths of zero
    /// or less falls back to adding IntervalDays.
    /// </summary>
    internal static DateTime Next(TenantRecurringExpense rule, DateTime due)
    {
        if (rule.IntervalMonths <= 0) return due.AddDays(rule.IntervalDays);
        var target = new DateTime(due.Year, due.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(rule.IntervalMonths);
        return new DateTime(target.Year, target.Month, Math.Min(rule.AnchorDay, DateTime.DaysInMonth(target.Year, target.Month)), 0, 0, 0, DateTimeKind.Utc);
    }
    public async Task<Result> Generate(Guid gym, Guid? actor, CancellationToken ct = default)
    {
        int generated = 0; var blocked = new List<Guid>(); var today = DateTime.UtcNow.Date; await using var replicaLock = await TenantReplicaLock.Acquire(_db, gym, ct);
        if (_desktop is not null && !_desktop.Status(DateTime.UtcNow).CanWrite) throw new OfflineRequestException(StatusCodes.Status423Locked, "استكمل استرداد النسخة قبل توليد المصروفات");
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The lock is released when the transaction commits or rolls back. hashtext maps the
        // per-gym key to an integer lock id.
        await _db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"recurring-expenses:" + gym}))", ct);
        var dueRules = await _db.TenantRecurringExpenses.Where(r => r.GymId == gym && r.IsActive && !r.IsDeleted && r.NextDueAt <= today).OrderBy(r => r.NextDueAt).ThenBy(r => r.Id).Take(100).ToListAsync(ct);
        foreach (var rule in dueRules)
        {
            if (generated >= 50) break;
            // && binds tighter than ||. A rule is blocked if its branch is set but not active, or
            // its category is set but not active. A blocked rule keeps its NextDueAt, so it stays
            // due.
            if (rule.BranchId is not null && !await _db.GymBranches.AnyAsync(b => b.GymId == gym && b.Id == rule.BranchId && b.IsActive && !b.IsDeleted, ct) || (rule.CategoryId is not null && !await _db.TenantExpenseCategories.AnyAsync(c => c.GymId == gym && c.Id == rule.CategoryId && c.IsActive && !c.IsDeleted, ct))) { blocked.Add(rule.Id); continue; }
            for (var count = 0; rule.NextDueAt <= today && count < 12 && generated < 50; count++)
            {
                var due = rule.NextDueAt;
                // An existing occurrence means this date was already generated. The rule still
                // advances, but no second expense is created.
                if (!await _db.TenantRecurringExpenseOccurrences.AnyAsync(o => o.GymId == gym && o.RuleId == rule.Id && o.DueAt == due, ct))
                {
                    // Example reference: REC- followed by the first 12 hex digits of the rule id,
                    // then the due date, such as 20250131.
                    var expense = new TenantExpense { GymId = gym, BranchId = rule.BranchId, CategoryId = rule.CategoryId, Amount = rule.Amount, Date = due, PaymentMethod = rule.PaymentMethod, Description = rule.Description, Notes = "مصروف دوري؛ موعد الاستحقاق " + due.ToString("yyyy-MM-dd"), ReferenceNumber = "REC-" + rule.Id.ToString("N")[..12] + "-" + due.ToString("yyyyMMdd"), CreatedById = actor ?? rule.CreatedBy };
                    _db.TenantExpenses.Add(expense);
                    _db.TenantRecurringExpenseOccurrences.Add(new TenantRecurringExpenseOccurrence { GymId = gym, RuleId = rule.Id, DueAt = due, ExpenseId = expense.Id });
                    generated++;
                }
                rule.NextDueAt = Next(rule, due); rule.Version++; rule.UpdatedAt = DateTime.UtcNow;
            }
        }
        if (generated > 0) _db.AuditLogs.Add(new AuditLog { GymId = gym, ActorUserId = actor, ActorScope = actor is null ? "system" : "gym_owner", Action = "expense.recurring-generate", Target = "recurring-expenses", AfterJson = JsonSerializer.Serialize(new { generated }) });
        await _db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        // Runs after commit. It counts blocked rules and rules stopped by the 12-period or
        // 50-expense caps, so it can stay true until those are resolved.
        var hasMore = await _db.TenantRecurringExpenses.AnyAsync(r => r.GymId == gym && !r.IsDeleted && r.IsActive && r.NextDueAt <= today, ct);
        return new Result(generated, blocked, hasMore);
    }
    public record Result(int Generated, List<Guid> BlockedRules, bool HasMoreDue);
}
