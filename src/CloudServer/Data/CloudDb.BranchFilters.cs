/*
 * Restricts branch-scoped tenant data to the operator's branch, and ties that data to branches and
 * members through foreign keys and indexes. Six overloads give payments, sales, refunds, expenses,
 * cash shifts and cash movements the same filter, foreign key and index, keyed on their own
 * BranchId. Follow-ups and consents have no BranchId, so their filters look up the owning member's
 * branch instead.
 */
namespace CloudServer.Data;

using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    private void ConfigureBranch(EntityTypeBuilder<TenantPayment> e)
    {
        // OperatorBranch is read from this context each time a query runs. With it set to B1, a
        // row with BranchId B2 is hidden; with it null, both rows are returned.
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        // Restrict makes deleting a GymBranch fail while any of these rows still reference it,
        // rather than removing them as well.
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        // Leading with GymId serves queries that filter by gym alone as well as by gym and branch.
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }
    private void ConfigureBranch(EntityTypeBuilder<TenantSale> e)
    {
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }
    private void ConfigureBranch(EntityTypeBuilder<TenantSaleRefund> e)
    {
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }
    private void ConfigureBranch(EntityTypeBuilder<TenantExpense> e)
    {
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }
    private void ConfigureBranch(EntityTypeBuilder<TenantCashShift> e)
    {
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }
    private void ConfigureBranch(EntityTypeBuilder<TenantCashMovement> e)
    {
        e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.BranchId });
    }

    private void ConfigureTenantMemberFollowUp(EntityTypeBuilder<TenantMemberFollowUp> e)
    {
        // Supports reading one member's follow-ups in CreatedAt order.
        e.HasIndex(x => new { x.GymId, x.MemberId, x.CreatedAt });
        e.Property(x => x.Cohort).HasMaxLength(32);
        e.Property(x => x.Outcome).HasMaxLength(32);
        e.Property(x => x.Notes).HasMaxLength(2000);
        e.Property(x => x.RequestHash).HasMaxLength(64);
        e.HasOne<TenantGymMember>().WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
        // The member must match on both Id and GymId, so a member from another gym with the same
        // Id cannot expose a follow-up.
        e.HasQueryFilter(x => OperatorBranch == null ||
            TenantMembers.Any(m => m.Id == x.MemberId && m.GymId == x.GymId && m.BranchId == OperatorBranch));
    }

    private void ConfigureTenantCommunicationConsent(EntityTypeBuilder<TenantCommunicationConsent> e)
    {
        e.Property(x => x.PhoneSnapshot).HasMaxLength(32);
        // Allows at most one consent row per member within a gym.
        e.HasIndex(x => new { x.GymId, x.MemberId }).IsUnique();
        e.Property(x => x.Evidence).HasMaxLength(1000);
        e.HasOne<TenantGymMember>().WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
        e.HasQueryFilter(x => OperatorBranch == null ||
            TenantMembers.Any(m => m.Id == x.MemberId && m.GymId == x.GymId && m.BranchId == OperatorBranch));
    }
}
