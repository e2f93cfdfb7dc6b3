/*
 * Adds four entity sets to CloudDb and maps workout programs, training packages and commission
 * claims. Gym links cascade on delete, while links to members, trainers, memberships and
 * commission entries restrict, so a referenced row cannot be deleted first.
 */
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CloudServer.Data;

// The parts of the left-out CloudDb copies (CloudDb.AlternateModel.cs, CloudDb.AuditedSave.cs, Data/CloudDb.OlderCopy.cs) that no built part holds.
public partial class CloudDb
{
    public DbSet<CloudMemberSubscription> CloudMemberSubscriptions => Set<CloudMemberSubscription>();
    public DbSet<TenantScanIntent> TenantScanIntents => Set<TenantScanIntent>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountItem> StockCountItems => Set<StockCountItem>();

    private void ConfigureTenantWorkoutProgram(EntityTypeBuilder<TenantWorkoutProgram> e)
    {
        e.HasOne<Gym>().WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne<TenantGymMember>().WithMany().HasForeignKey(p => p.MemberId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne<TenantTrainer>().WithMany().HasForeignKey(p => p.TrainerId).OnDelete(DeleteBehavior.Restrict);
        // jsonb is a PostgreSQL column type, so the program days are stored as JSON in that
        // column.
        e.Property(p => p.DaysJson).HasColumnType("jsonb");
        e.HasIndex(p => new { p.GymId, p.MemberId });
        // A second row with the same idempotency key in one gym fails on insert.
        e.HasIndex(p => new { p.GymId, p.IdempotencyKey }).IsUnique();
        // The filter covers only active, non-deleted rows, so a member has at most one active
        // program per gym; inactive or deleted programs can pile up freely.
        e.HasIndex(p => new { p.GymId, p.MemberId, p.IsActive })
            .IsUnique()
            .HasFilter("\"IsActive\" AND NOT \"IsDeleted\"");
    }

    private void ConfigureTenantTrainingPackage(EntityTypeBuilder<TenantTrainingPackage> e)
    {
        e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        e.HasOne<TenantTrainer>().WithMany().HasForeignKey(x => x.TrainerId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne<TenantGymMember>().WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne<TenantMembership>().WithMany().HasForeignKey(x => x.MembershipId).OnDelete(DeleteBehavior.Restrict);
        e.HasIndex(x => new { x.GymId, x.MemberId });
        e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
        // Price and AmountPaid are stored as decimal(18,2), two places after the point.
        e.Property(x => x.Price).HasPrecision(18, 2);
        e.Property(x => x.AmountPaid).HasPrecision(18, 2);
    }

    private static void ConfigureCommissionClaim(EntityTypeBuilder<TenantCommissionClaim> e)
    {
        // The composite key lets one entry appear at most once within a given settlement.
        e.HasKey(p => new { p.SettlementId, p.EntryId });
        e.HasOne<TenantCommissionSettlement>().WithMany()
            .HasForeignKey(p => p.SettlementId).OnDelete(DeleteBehavior.Cascade);
        // Restrict keeps a claimed entry from being deleted, while deleting a settlement removes
        // its claims.
        e.HasOne<TenantCommissionEntry>().WithMany()
            .HasForeignKey(p => p.EntryId).OnDelete(DeleteBehavior.Restrict);
    }
}
