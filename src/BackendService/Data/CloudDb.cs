/*
 * Sets up the EF Core mappings for maintenance events, recurring expenses and their occurrences,
 * support tickets and messages, and commission entries. It sets indexes, string lengths, decimal
 * precision, foreign keys with delete behavior, and global query filters. Every filter lets all
 * rows through when OperatorBranch is null. Otherwise a row is kept only if its branch matches,
 * either through its own BranchId or, for rows without one, through an Any subquery on the parent
 * table that matches Id, GymId and BranchId.
 */
using System;
using System.Linq;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CloudServer.Data;

public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    private void ConfigureMaintenanceEvent(EntityTypeBuilder<TenantMaintenanceEvent> e)
    {
        e.HasIndex(x => new { x.GymId, x.EquipmentId, x.CreatedAt });
        e.Property(x => x.ResultStatus).HasMaxLength(32);
        e.Property(x => x.Notes).HasMaxLength(2000);
        e.Property(x => x.RequestHash).HasMaxLength(64);
        // Precision 18 with scale 2 stores amounts to two decimal places.
        e.Property(x => x.Cost).HasPrecision(18, 2);
        // Deleting the equipment deletes its events, but deleting the linked expense only sets
        // ExpenseId to null, so the event stays.
        e.HasOne<TenantEquipment>().WithMany().HasForeignKey(x => x.EquipmentId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne<TenantExpense>().WithMany().HasForeignKey(x => x.ExpenseId).OnDelete(DeleteBehavior.SetNull);
        // Events have no branch of their own, so their visibility follows the branch of their
        // equipment. The GymId match also drops equipment that belongs to another gym.
        e.HasQueryFilter(x => (OperatorBranch == null) || this.TenantEquipment.Any(a => a.Id == x.EquipmentId && a.GymId == x.GymId && a.BranchId == this.OperatorBranch));
    }

    private void ConfigureRecurringExpense(EntityTypeBuilder<TenantRecurringExpense> e)
    {
        e.HasIndex(x => new { x.GymId, x.NextDueAt });
        e.Property(x => x.Description).HasMaxLength(400);
        e.Property(x => x.CreationHash).HasMaxLength(64);
        e.Property(x => x.Amount).HasPrecision(18, 2);
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);   // EXP-BRANCH-1
    }

    private void ConfigureRecurringExpenseOccurrence(EntityTypeBuilder<TenantRecurringExpenseOccurrence> e)
    {
        // A rule can have only one occurrence per due date within a gym, so inserting the same
        // GymId, RuleId and DueAt twice fails on save.
        e.HasIndex(x => new { x.GymId, x.RuleId, x.DueAt }).IsUnique(true);              // EXP-RECUR-4
        e.HasOne<TenantRecurringExpense>().WithMany().HasForeignKey(x => x.RuleId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne<TenantExpense>().WithMany().HasForeignKey(x => x.ExpenseId).OnDelete(DeleteBehavior.SetNull);
        e.HasQueryFilter(x => (OperatorBranch == null) || this.TenantRecurringExpenses.Any(r => r.Id == x.RuleId && r.GymId == x.GymId && r.BranchId == this.OperatorBranch));
    }

    private void ConfigureSupportTicket(EntityTypeBuilder<TenantSupportTicket> e)
    {
        e.HasIndex(x => new { x.GymId, x.BranchId, x.CreatedAt });
        e.Property(x => x.Subject).HasMaxLength(200);
        e.Property(x => x.Category).HasMaxLength(32);
        e.Property(x => x.Priority).HasMaxLength(16);
        e.Property(x => x.Status).HasMaxLength(32);
        e.Property(x => x.CreationHash).HasMaxLength(64);
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);   // SUP-BRANCH-1
    }

    private void ConfigureSupportMessage(EntityTypeBuilder<TenantSupportMessage> e)
    {
        e.HasIndex(x => new { x.GymId, x.TicketId, x.CreatedAt });
        e.Property(x => x.Body).HasMaxLength(4000);
        e.Property(x => x.RequestHash).HasMaxLength(64);
        e.HasOne<TenantSupportTicket>().WithMany().HasForeignKey(x => x.TicketId).OnDelete(DeleteBehavior.Cascade);
        e.HasQueryFilter(x => (OperatorBranch == null) || this.TenantSupportTickets.Any(t => t.Id == x.TicketId && t.GymId == x.GymId && t.BranchId == this.OperatorBranch));
    }

    private void ConfigureCommissionEntry(EntityTypeBuilder<TenantCommissionEntry> e)
    {
        // A payment can have only one entry per Kind.
        e.HasIndex(p => new { p.PaymentId, p.Kind }).IsUnique();            // COMM-1
        e.HasIndex(p => new { p.GymId, p.TrainerId, p.BranchId, p.CreatedAt });
        e.HasOne<TenantTrainer>().WithMany().HasForeignKey(p => p.TrainerId).OnDelete(DeleteBehavior.SetNull);
        e.HasOne<TenantPayment>().WithMany().HasForeignKey(p => p.PaymentId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a branch sets BranchId to null, and such rows then pass the filter below only
        // when OperatorBranch is also null.
        e.HasOne<GymBranch>().WithMany().HasForeignKey(p => p.BranchId).OnDelete(DeleteBehavior.SetNull);
        e.Property(p => p.Amount).HasPrecision(18, 2);
        e.Property(p => p.ReceiptAmount).HasPrecision(18, 2);
        // Scale 2 within precision 5 allows values up to 999.99.
        e.Property(p => p.Percentage).HasPrecision(5, 2);
        e.Property(p => p.Currency).HasMaxLength(8);
        e.Property(p => p.Kind).HasMaxLength(32);
        e.HasQueryFilter(p => OperatorBranch == null || p.BranchId == OperatorBranch);   // COMM-BRANCH-1
    }
}
