/*
 * Configures the EF Core model for the tenant-side entities of this Identity-based context by
 * setting table names under the shared `_schema`, string lengths, decimal precision, indexes and
 * foreign keys. Each private method receives the builder for one entity type and only adds
 * settings to it. Settlements and owner notifications get query filters that read the context's
 * `OperatorBranch`; EF Core evaluates such members per context instance, so each context applies
 * its own branch. Most composite indexes lead with `GymId`, matching lookups scoped to a single
 * gym.
 */
using System;
using CloudServer.Models.Entities;
using CloudServer.Models.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql;
using NpgsqlTypes;

namespace CloudServer.Data
{
    public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
    {
        /// <summary>
        /// Settlements link to an expense, a trainer and a branch through shadow relationships,
        /// with no navigation properties on either side.
        /// </summary>
        private void ConfigureCommissionSettlement(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantCommissionSettlement> e)
        {
            // Each expense can be settled at most once.
            e.HasIndex(p => p.ExpenseId).IsUnique();
            // Restrict means deleting an expense, trainer or branch that a settlement still
            // references fails, rather than cascading or nulling the key.
            e.HasOne<TenantExpense>().WithMany().HasForeignKey(p => p.ExpenseId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantTrainer>().WithMany().HasForeignKey(p => p.TrainerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(p => p.BranchId).OnDelete(DeleteBehavior.Restrict);
            // Precision 18 with scale 2 stores at most 16 integer digits and two decimals, for
            // example 1234567890123456.78.
            e.Property(p => p.Amount).HasPrecision(18, 2);
            e.Property(p => p.Currency).HasMaxLength(8);
            e.Property(p => p.RequestHash).HasMaxLength(64);
            // When `OperatorBranch` is null, every settlement is visible. Otherwise only rows
            // whose `BranchId` equals it are returned. Queries that call `IgnoreQueryFilters` skip
            // this filter.
            e.HasQueryFilter(p => OperatorBranch == null || p.BranchId == OperatorBranch);
        }

        private void ConfigureOwnerNotification(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<OwnerNotification> e)
        {
            // Both indexes start with `GymId`, so unread-notification lists and per-branch feeds
            // within one gym, ordered by `CreatedAt`, can each use an index.
            e.HasIndex(x => new { x.GymId, x.IsRead, x.CreatedAt });
            e.HasIndex(x => new { x.GymId, x.BranchId, x.CreatedAt });
            // A notification with a null `BranchId` counts as gym-wide and passes the filter for
            // every operator branch.
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
        }

        private void ConfigureSystemSetting(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<CloudSystemSetting> e)
        {
            e.ToTable("CloudSystemSettings", _schema);
            // Setting keys are unique across the whole table, not per gym, so one key has exactly
            // one row.
            e.HasIndex(s => s.Key).IsUnique();
            e.Property(s => s.Key).HasMaxLength(128);
        }

        private void ConfigureGymMember(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantGymMember> e)
        {
            // Member rows are soft-deleted through `IsDeleted` instead of being removed.
            e.ToTable("TenantGymMembers", _schema);
            // Filtered indexes: these match the queries' `IsDeleted == false` predicate exactly so the
            // planner uses them, and they carry no soft-deleted rows.
            e.HasIndex(m => new { m.GymId, m.CreatedAt, m.Id }).HasFilter(@"NOT ""IsDeleted""").HasDatabaseName("IX_TenantGymMembers_GymId_CreatedAt_Id_Active");
            // The explicit database names keep these two filtered indexes stable, independent of
            // EF's generated naming.
            e.HasIndex(m => new { m.GymId, m.FullName, m.Id }).HasFilter(@"NOT ""IsDeleted""").HasDatabaseName("IX_TenantGymMembers_GymId_FullName_Id_Active");
            e.HasOne<GymBranch>().WithMany().HasForeignKey(m => m.BranchId).OnDelete(DeleteBehavior.Restrict);
            // These indexes are unfiltered and include soft-deleted members.
            e.HasIndex(m => new { m.GymId, m.BranchId });
            e.HasIndex(m => new { m.GymId, m.IsDeleted });
            e.HasIndex(m => new { m.GymId, m.PhoneNumber });
            e.HasIndex(m => new { m.GymId, m.Status });
            e.Property(m => m.Status).HasMaxLength(32);
            e.Property(m => m.Gender).HasMaxLength(16);
            e.Property(m => m.FullName).HasMaxLength(256);
            e.Property(m => m.PhoneNumber).HasMaxLength(32);
            e.Property(m => m.Email).HasMaxLength(256);
        }

        private void ConfigureLead(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantLead> e)
        {
            e.ToTable("TenantLeads", _schema);
            // `IsDeleted` comes before `CreatedAt`, so an equality test on the flag still leaves
            // `CreatedAt` usable for range or ordering.
            e.HasIndex(l => new { l.GymId, l.IsDeleted, l.CreatedAt });
            e.HasIndex(l => new { l.GymId, l.Status, l.FollowUpDate });
            e.Property(l => l.FullName).HasMaxLength(256);
            e.Property(l => l.PhoneNumber).HasMaxLength(32);
            e.Property(l => l.Email).HasMaxLength(256);
            e.Property(l => l.Notes).HasMaxLength(4000);
        }

        private void ConfigureLeadActivity(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantLeadActivity> e)
        {
            e.ToTable("TenantLeadActivities", _schema);
            // This supports listing one lead's non-deleted activities within a gym.
            e.HasIndex(a => new { a.GymId, a.LeadId, a.IsDeleted });
            e.Property(a => a.Notes).HasMaxLength(4000);
        }

        private void ConfigurePlan(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantPlan> e)
        {
            e.ToTable("TenantPlans", _schema);
            e.HasIndex(p => new { p.GymId, p.IsDeleted });
            e.Property(p => p.Name).HasMaxLength(256);
            e.Property(p => p.Currency).HasMaxLength(8);
            // Explicit `numeric(18,2)` gives the same storage as `HasPrecision(18, 2)` used for
            // settlements.
            e.Property(p => p.Price).HasColumnType("numeric(18,2)");
        }

        private void ConfigureMembership(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantMembership> e)
        {
            e.ToTable("TenantMemberships", _schema);
            // Per-(gym, idempotency-key) uniqueness, filtered to rows that carry a key.
            e.Property(m => m.IdempotencyKey).HasMaxLength(96);
            e.Property(m => m.RequestHash).HasMaxLength(64);
            // Example: two memberships in one gym with a null key are both allowed, but a second
            // membership with the same non-null key in that gym violates the index, and the save
            // fails.
            e.HasIndex(m => new { m.GymId, m.IdempotencyKey })
                .IsUnique()
                .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // Covering EndDate lets the per-member active-membership lookup run as an index-only scan.
            // Filtered to live rows.
            e.HasIndex(m => new { m.GymId, m.MemberId });
            e.HasIndex(m => new { m.GymId, m.MemberId, m.Status, m.EndDate }).HasFilter("\"IsDeleted\" = FALSE");
            e.HasIndex(m => new { m.GymId, m.Status });
            e.HasIndex(m => new { m.GymId, m.EndDate });
            e.Property(m => m.Status).HasMaxLength(32);
            e.Property(m => m.Currency).HasMaxLength(8);
            e.Property(m => m.TotalAmount).HasColumnType("numeric(18,2)");
            e.Property(m => m.AmountPaid).HasColumnType("numeric(18,2)");
        }

        private void ConfigurePayment(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantPayment> e)
        {
            e.ToTable("TenantPayments", _schema);
            e.HasIndex(p => new { p.GymId, p.MemberId });
            e.HasIndex(p => new { p.GymId, p.PaidAt });
            // Receipt numbers must be unique within a gym, while two gyms may reuse the same
            // number. A duplicate is rejected by the database when changes are saved.
            e.HasIndex(p => new { p.GymId, p.ReceiptNumber }).IsUnique();
            e.Property(p => p.Currency).HasMaxLength(8);
            e.Property(p => p.Method).HasMaxLength(32);
            e.Property(p => p.Amount).HasColumnType("numeric(18,2)");
        }

        private void ConfigureAttendanceLog(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantAttendanceLog> e)
        {
            e.ToTable("TenantAttendanceLogs", _schema);
            e.HasIndex(a => new { a.GymId, a.CheckedInAt });
            e.HasIndex(a => new { a.GymId, a.MemberId });
            e.Property(a => a.Source).HasMaxLength(32);
        }

        private void ConfigureGateEvent(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantGateEvent> e)
        {
            e.ToTable("TenantGateEvents", _schema);
            e.Property(x => x.EventId).HasMaxLength(128);
            e.Property(x => x.SiteCode).HasMaxLength(128);
            e.Property(x => x.ExternalMemberId).HasMaxLength(128);
            e.Property(x => x.Type).HasMaxLength(32);
            e.Property(x => x.DeviceName).HasMaxLength(256);
            // A gate event already stored for the same gym, site and event id cannot be inserted
            // again, so replays of one event are rejected.
            e.HasIndex(x => new { x.GymId, x.SiteCode, x.EventId }).IsUnique();
            e.HasIndex(x => new { x.GymId, x.EventTime });
        }

        private void ConfigureGateCheckpoint(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantGateCheckpoint> e)
        {
            e.ToTable("TenantGateCheckpoints", _schema);
            e.Property(x => x.AccountKey).HasMaxLength(64);
            // Each gym has at most one checkpoint row per account key.
            e.HasIndex(x => new { x.GymId, x.AccountKey }).IsUnique();
        }

        private void ConfigureClassSession(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantClassSession> e)
        {
            e.ToTable("TenantClassSessions", _schema);
            // As with settlements, a branch or trainer that a session references cannot be deleted
            // while the session exists.
            e.HasOne<GymBranch>().WithMany().HasForeignKey(s => s.BranchId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantTrainer>().WithMany().HasForeignKey(s => s.TrainerId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(s => new { s.GymId, s.BranchId });
            e.HasIndex(s => new { s.GymId, s.TrainerId, s.StartsAt });
            e.HasIndex(s => new { s.GymId, s.StartsAt });
            e.HasIndex(s => new { s.GymId, s.IsCancelled });
            e.Property(s => s.Title).HasMaxLength(256);
            e.Property(s => s.TrainerName).HasMaxLength(256);
            e.Property(s => s.Location).HasMaxLength(256);
        }

        private void ConfigureClassBooking(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantClassBooking> e)
        {
            e.ToTable("TenantClassBookings", _schema);
            // A member can book a given session only once. This index is keyed by session rather
            // than gym, so the rule applies globally.
            e.HasIndex(b2 => new { b2.SessionId, b2.MemberId }).IsUnique();
            e.HasIndex(b2 => new { b2.GymId, b2.MemberId });
            e.Property(b2 => b2.Status).HasMaxLength(32);
        }

        private void ConfigureSettings(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantSettings> e)
        {
            e.ToTable("TenantSettings", _schema);
            // Each gym has at most one settings row.
            e.HasIndex(s => s.GymId).IsUnique();
        }

        private void ConfigureReceiptCounter(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TenantReceiptCounter> e)
        {
            e.ToTable("TenantReceiptCounters", _schema);
            // `GymId` is the primary key itself, so the table holds exactly one counter row per
            // gym and needs no separate id column.
            e.HasKey(c => c.GymId);
        }

    }
}
