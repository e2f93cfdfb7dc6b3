/*
 * Builds the Entity Framework Core model for CloudDb after the Identity base model has been
 * mapped. For each entity it sets relationships and their delete behaviour, indexes (many unique,
 * some filtered to a subset of rows) and PostgreSQL column types and length limits. The delete
 * behaviours decide what the database does when a parent row such as a gym, member, wallet or
 * installation is removed: dependent rows are deleted, unlinked, or the delete is refused. Most
 * tables are keyed for lookup by GymId first, and synced tables enforce per-gym uniqueness on a
 * client-supplied LocalUuid so a record sent twice maps to a single row.
 */
using System;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Data
{
    public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
    {

        /// <summary>
        /// EF Core calls this when it first builds the model for the context type and reuses that
        /// model for later instances, so edits here change the schema and migrations rather than
        /// per-request behaviour.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder b)
        {
            // The base call comes first so the Identity tables for users, roles, claims and logins
            // exist; the CloudUser block below then adds to that mapping instead of being
            // overwritten by it.
            base.OnModelCreating(b);

            // The composite index puts GymId and BranchId ahead of MemberId and ValidUntilUtc, so
            // a lookup for one member at one branch can seek on all four columns. Restrict on all
            // three keys means a gym, branch or member that still has grants cannot be deleted.
            b.Entity<TenantMembershipAccessBranch>(e =>
            {
                e.HasIndex(x => new { x.GymId, x.BranchId, x.MemberId, x.ValidUntilUtc });
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.AccessBranch).WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Member).WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
            });

            // Payments keep most of their parents with Restrict, so payment history blocks
            // deleting a member, processor, charge, subscription or currency. Removing a branch
            // only clears BranchId, while deleting the linked sale deletes its payments too.
            b.Entity<TenantPayment>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Member).WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Processor).WithMany().HasForeignKey(x => x.ProcessorId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Charge).WithMany().HasForeignKey(x => x.ChargeId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Subscription).WithMany().HasForeignKey(x => x.SubscriptionId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Currency).WithMany().HasForeignKey(x => x.CurrencyId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Branch).WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(x => x.Sale).WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
                // A record created on one device can be stored only once per gym: resending the
                // same LocalUuid from the same ClientDeviceId fails with a unique violation, while
                // two different devices may use the same LocalUuid.
                e.HasIndex(x => new { x.GymId, x.ClientDeviceId, x.LocalUuid }).IsUnique();
            });

            b.Entity<TenantProductCategory>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                // Categories are unique on LocalUuid within a gym, with no device column, so any
                // device resending the same uuid hits the same row.
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });

            b.Entity<TenantProduct>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                // Deleting a category or the main branch leaves the product in place with a null
                // CategoryId or MainBranchId.
                e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(x => x.MainBranch).WithMany().HasForeignKey(x => x.MainBranchId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });

            b.Entity<TenantSaleRefund>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });

            b.Entity<TenantSale>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Member).WithMany().HasForeignKey(x => x.MemberId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Processor).WithMany().HasForeignKey(x => x.ProcessorId).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(x => x.Branch).WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.SetNull);
                // A sale that points at another sale through OriginalSaleId keeps existing, with
                // the link cleared, when that sale is deleted; shift deletion clears CashShiftId
                // the same way.
                e.HasOne(x => x.OriginalSale).WithMany().HasForeignKey(x => x.OriginalSaleId).OnDelete(DeleteBehavior.SetNull);
                e.HasOne(x => x.CashShift).WithMany().HasForeignKey(x => x.CashShiftId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });

            // Gyms & suscripción
            b.Entity<CloudUser>(e =>
            {
                // The (GymId, Email) index only speeds lookups; it does not make emails unique.
                e.HasIndex(x => new { x.GymId, x.Email });
                e.Property(x => x.Scope).HasMaxLength(32);
            });
            b.Entity<TenantCommissionClaim>(e =>
            {
                // The key is the pair, so one entry can be claimed once per settlement. Deleting a
                // settlement deletes its claims, but an entry that is still claimed cannot be
                // deleted.
                e.HasKey(p => new { p.SettlementId, p.EntryId });
                // Column order 0 places GymId first when the table is created.
                e.Property(x => x.GymId).HasColumnOrder(0);
                e.HasOne<TenantCommissionSettlement>().WithMany()
                    .HasForeignKey(p => p.SettlementId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne<TenantCommissionEntry>().WithMany()
                    .HasForeignKey(p => p.EntryId).OnDelete(DeleteBehavior.Restrict);
            });
            b.Entity<TenantCommissionPolicy>(e =>
            {
                // At most one commission policy per gym, branch and user combination.
                e.HasIndex(x => new { x.GymId, x.BranchId, x.UserId }).IsUnique();
                e.Property(x => x.GymId).HasColumnOrder(0);
                // Deleting a gym or branch removes its policies, but a user with a policy cannot
                // be deleted.
                e.HasOne(x => x.Gym).WithMany(g => g.CommissionPolicies).HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(x => x.Branch).WithMany().HasForeignKey(x => x.BranchId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
            });
            b.Entity<Gym>(e =>
            {
                e.HasIndex(x => x.Name);
                // Removing a plan leaves gyms in place with ActivePlanId cleared.
                e.HasOne(g => g.ActivePlan).WithMany().HasForeignKey(g => g.ActivePlanId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(g => new { g.IsPubliclyListed, g.GenderPolicy });
                e.HasIndex(g => g.City);
                e.Property(g => g.AddressLine).HasMaxLength(512);
                e.Property(g => g.Categories).HasMaxLength(256);
                e.Property(g => g.CoverPhotoUrl).HasMaxLength(1024);
                // ID de gimnasio visible: único pero opcional.
                e.HasIndex(g => g.GymCode).IsUnique().HasFilter("\"GymCode\" IS NOT NULL");
                e.Property(g => g.GymCode).HasMaxLength(16);
                // EF omits the column from an insert when the value is null, so the database
                // default admin is stored.
                e.Property(g => g.RegistrationSource).HasMaxLength(32).HasDefaultValue("admin");
            });
            b.Entity<GymPhoto>(e =>
            {
                e.HasOne(p => p.Gym).WithMany(g => g.Photos).HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(p => new { p.GymId, p.SortOrder });
                e.Property(p => p.Url).HasMaxLength(1024);
            });
            b.Entity<GymWeeklyHours>(e =>
            {
                e.HasOne(h => h.Gym).WithMany(g => g.Hours).HasForeignKey(h => h.GymId).OnDelete(DeleteBehavior.Cascade);
                // One hours row per gym per DayOfWeek. The open and close texts are limited to
                // five characters, so a value like 06:30 fits but one with seconds would be
                // refused by the column.
                e.HasIndex(h => new { h.GymId, h.DayOfWeek }).IsUnique();
                e.Property(h => h.OpenLocal).HasMaxLength(5);
                e.Property(h => h.CloseLocal).HasMaxLength(5);
            });
            b.Entity<GymReview>(e =>
            {
                e.HasOne(r => r.Gym).WithMany().HasForeignKey(r => r.GymId).OnDelete(DeleteBehavior.Cascade);
                // One review per member per gym; a second review from the same member fails on
                // this index.
                e.HasIndex(r => new { r.GymId, r.MemberId }).IsUnique();
                e.HasIndex(r => new { r.GymId, r.CreatedAt });
                e.Property(r => r.Comment).HasMaxLength(1000);
            });
            b.Entity<GymBranch>(e =>
            {
                e.HasOne(x => x.Gym).WithMany(g => g.Branches).HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(x => x.GymId);
            });
            b.Entity<SubscriptionPlan>(e =>
            {
                e.HasIndex(p => p.Code).IsUnique();
                // numeric(18,2) keeps two decimals and up to sixteen integer digits; PostgreSQL
                // rounds extra decimals, so 12.345 is stored as 12.35.
                e.Property(p => p.AnnualPrice).HasColumnType("numeric(18,2)");
            });
            b.Entity<Subscription>(e =>
            {
                e.HasOne(s => s.Gym).WithMany(g => g.Subscriptions).HasForeignKey(s => s.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(s => s.Plan).WithMany().HasForeignKey(s => s.PlanId).OnDelete(DeleteBehavior.Restrict);
                e.HasIndex(s => new { s.GymId, s.Status });
                e.Property(s => s.Amount).HasColumnType("numeric(18,2)");
                // PostgreSQL checks this on every insert and update of a subscription; the ::uuid
                // cast makes the expression provider specific.
                e.HasCheckConstraint("chk_subscriptions_gymid_not_empty",
                    "\"GymId\" != '00000000-0000-0000-0000-000000000000'::uuid");
            });
            b.Entity<Invoice>(e =>
            {
                e.HasOne(i => i.Gym).WithMany().HasForeignKey(i => i.GymId).OnDelete(DeleteBehavior.Cascade);
                // Deleting a subscription keeps its invoices with SubscriptionId cleared, while
                // deleting the gym removes them.
                e.HasOne(i => i.Subscription).WithMany().HasForeignKey(i => i.SubscriptionId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(i => new { i.GymId, i.Status });
                e.Property(i => i.Amount).HasColumnType("numeric(18,2)");
            });
            b.Entity<PaymentRequest>(e =>
            {
                e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(p => p.Invoice).WithMany().HasForeignKey(p => p.InvoiceId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(p => new { p.GymId, p.Status });
                e.Property(p => p.Amount).HasColumnType("numeric(18,2)");
            });
            b.Entity<ActivationCode>(e =>
            {
                // Activation codes are unique across all gyms, not per gym.
                e.HasIndex(a => a.Code).IsUnique();
                e.HasOne(a => a.Gym).WithMany().HasForeignKey(a => a.GymId).OnDelete(DeleteBehavior.Cascade);
            });
            b.Entity<Installation>(e =>
            {
                e.HasOne(i => i.Gym).WithMany(g => g.Installations).HasForeignKey(i => i.GymId).OnDelete(DeleteBehavior.Cascade);
                // The fingerprint index is not unique, so several installations may share the same
                // fingerprint.
                e.HasIndex(i => i.HardwareFingerprint);
            });
            b.Entity<InstallationDevice>(e =>
            {
                e.HasOne(d => d.Installation).WithMany(i => i.Devices).HasForeignKey(d => d.InstallationId).OnDelete(DeleteBehavior.Cascade);
                // DeviceId is unique across every installation, so a device cannot be registered
                // under two installations.
                e.HasIndex(d => d.DeviceId).IsUnique();
            });
            b.Entity<InstallationValidation>(e =>
            {
                e.HasOne(v => v.Installation).WithMany(i => i.Validations).HasForeignKey(v => v.InstallationId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(v => v.InstallationId);
            });
            b.Entity<LicenseToken>(e =>
            {
                e.HasOne(t => t.Gym).WithMany().HasForeignKey(t => t.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(t => t.Installation).WithMany().HasForeignKey(t => t.InstallationId).OnDelete(DeleteBehavior.SetNull);
            });
            b.Entity<LicenseEvent>(e =>
            {
                e.HasOne(ev => ev.Gym).WithMany().HasForeignKey(ev => ev.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(ev => new { ev.GymId, ev.CreatedAt });
            });

            // Miembros
            b.Entity<CloudMember>(e =>
            {
                e.HasOne(m => m.Gym).WithMany(g => g.Members).HasForeignKey(m => m.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(m => new { m.GymId, m.FullName });
            });
            b.Entity<CloudAttendanceLog>(e =>
            {
                e.HasOne(a => a.Gym).WithMany().HasForeignKey(a => a.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(a => a.Member).WithMany(m => m.AttendanceLogs).HasForeignKey(a => a.MemberId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(a => new { a.GymId, a.AttendanceDate });
                // At most one attendance row per member per AttendanceDate; a second record for
                // the same member and date fails.
                e.HasIndex(a => new { a.MemberId, a.AttendanceDate }).IsUnique();
            });
            b.Entity<CloudAccessLog>(e =>
            {
                e.HasOne(a => a.Gym).WithMany().HasForeignKey(a => a.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(a => a.Member).WithMany(m => m.AccessLogs).HasForeignKey(a => a.MemberId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(a => new { a.GymId, a.RecordedAt });
            });

            b.Entity<CloudDeviceLog>(e =>
            {
                e.HasOne(d => d.Gym).WithMany().HasForeignKey(d => d.GymId).OnDelete(DeleteBehavior.Cascade);
                // Device logs survive removal of their device with DeviceId cleared.
                e.HasOne(d => d.Device).WithMany().HasForeignKey(d => d.DeviceId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(d => new { d.GymId, d.Level, d.CreatedAt });
            });

            // Sincronización
            b.Entity<SyncBatch>(e =>
            {
                e.HasOne(b => b.Gym).WithMany(g => g.SyncBatches).HasForeignKey(b => b.GymId).OnDelete(DeleteBehavior.Cascade);
                // Deleting an installation keeps its sync batches, with InstallationId cleared.
                e.HasOne(b => b.Installation).WithMany().HasForeignKey(b => b.InstallationId).OnDelete(DeleteBehavior.SetNull);
            });
            b.Entity<SyncQueueItem>(e =>
            {
                e.HasOne(q => q.Batch).WithMany(b => b.Items).HasForeignKey(q => q.BatchId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(q => q.ClientDeviceId);
                // The same LocalId of an entity from one device can be queued only once per gym,
                // so a resent queue item collides instead of duplicating.
                e.HasIndex(q => new { q.GymId, q.EntityName, q.LocalId, q.ClientDeviceId }).IsUnique();
            });

            b.Entity<SuperAdminNotification>(e =>
            {
                e.HasOne(n => n.Gym).WithMany().HasForeignKey(n => n.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(n => n.CreatedAt);
                e.HasIndex(n => new { n.IsRead, n.CreatedAt });
                e.HasIndex(n => new { n.GymId, n.Type, n.IsRead });
            });

            b.Entity<AuditLog>(e =>
            {
                e.HasIndex(x => x.CreatedAt);
                e.HasIndex(x => new { x.GymId, x.CreatedAt });
                e.HasIndex(x => new { x.UserId, x.CreatedAt });
                e.HasIndex(x => new { x.EntityType, x.EntityId });
            });

            b.Entity<UserFeaturePermission>(e =>
            {
                // The composite key allows one permission row per user per gym; deleting the user
                // deletes the rows.
                e.HasKey(x => new { x.GymId, x.UserId });
                e.HasOne(x => x.User).WithMany(u => u.FeaturePermissions).HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
            });

            b.Entity<CloudWallet>(e =>
            {
                e.HasOne(w => w.Gym).WithMany().HasForeignKey(w => w.GymId).OnDelete(DeleteBehavior.Cascade);
                // One wallet per member per gym.
                e.HasIndex(w => new { w.GymId, w.MemberId }).IsUnique();
                e.Property(w => w.BytBalance).HasColumnType("numeric(18,2)");
                e.Property(w => w.BatBalance).HasColumnType("numeric(18,2)");
                e.Property(w => w.BytLifetimeEarned).HasColumnType("numeric(18,2)");
                e.Property(w => w.BatLifetimeEarned).HasColumnType("numeric(18,2)");
            });
            b.Entity<CloudWalletTransaction>(e =>
            {
                e.HasOne(t => t.Gym).WithMany().HasForeignKey(t => t.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(t => t.Wallet).WithMany(w => w.Transactions).HasForeignKey(t => t.WalletId).OnDelete(DeleteBehavior.Cascade);
                // SourceId is unique across the whole table, so replaying the same source cannot
                // write a second wallet transaction; the insert fails instead.
                e.HasIndex(t => t.SourceId).IsUnique();
                e.HasIndex(t => new { t.GymId, t.WalletId, t.CreatedAt });
                e.Property(t => t.Amount).HasColumnType("numeric(18,2)");
                e.Property(t => t.BytDelta).HasColumnType("numeric(18,2)");
                e.Property(t => t.BatDelta).HasColumnType("numeric(18,2)");
                e.Property(t => t.Amount2).HasColumnType("numeric(18,2)");
                // Currency texts are limited to twelve characters here and in the other credit
                // tables.
                e.Property(t => t.Amount2Currency).HasMaxLength(12);
                e.Property(t => t.BalanceBeforeBat).HasColumnType("numeric(18,2)");
            });

            b.Entity<CloudCreditPackage>(e =>
            {
                e.HasIndex(p => new { p.Currency, p.IsActive });
                e.Property(p => p.AmountPaid).HasColumnType("numeric(18,2)");
                e.Property(p => p.CreditedAmount).HasColumnType("numeric(18,2)");
                e.Property(p => p.Currency).HasMaxLength(12);
            });

            b.Entity<CloudCreditPurchase>(e =>
            {
                e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(p => p.Wallet).WithMany().HasForeignKey(p => p.WalletId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(p => new { p.GymId, p.MemberId, p.CreatedAt });
                e.Property(p => p.AmountPaid).HasColumnType("numeric(18,2)");
                e.Property(p => p.CreditedAmount).HasColumnType("numeric(18,2)");
                e.Property(p => p.CashbackAmount).HasColumnType("numeric(18,2)");
                e.Property(p => p.Currency).HasMaxLength(12);
            });

            b.Entity<CloudGymAccessPricing>(e =>
            {
                // One pricing row per gym and branch pair.
                e.HasIndex(p => new { p.GymId, p.BranchId }).IsUnique();
                e.Property(p => p.AccessCost).HasColumnType("numeric(18,2)");
            });

            b.Entity<CloudDayPass>(e =>
            {
                e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(p => p.Wallet).WithMany().HasForeignKey(p => p.WalletId).OnDelete(DeleteBehavior.Cascade);
                e.HasIndex(p => new { p.GymId, p.MemberId, p.CreatedAt });
                e.HasIndex(p => new { p.WalletId, p.Status });
                e.Property(p => p.BytPaid).HasColumnType("numeric(18,2)");
                e.Property(p => p.BatCredited).HasColumnType("numeric(18,2)");
                e.Property(p => p.DepositAmount).HasColumnType("numeric(18,2)");
                e.Property(p => p.Currency).HasMaxLength(12);
            });

            b.Entity<RechargeVoucher>(e =>
            {
                e.HasOne(v => v.Gym).WithMany().HasForeignKey(v => v.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(v => v.CreditedWallet).WithMany().HasForeignKey(v => v.CreditedWalletId).OnDelete(DeleteBehavior.SetNull);
                // Serials only have to be unique inside their batch, so two batches may reuse the
                // same serial.
                e.HasIndex(v => new { v.BatchId, v.Serial }).IsUnique();
                e.HasIndex(v => new { v.GymId, v.Status });
                e.Property(v => v.Amount).HasColumnType("numeric(18,2)");
                e.Property(v => v.GymCloseAmount).HasColumnType("numeric(18,2)");
                e.Property(v => v.CurrencyCode).HasMaxLength(12);
            });

            b.Entity<CreditServicePricing>(e =>
            {
                e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                // Non-unique lookup index; several pricing rows may share the same service, target
                // and override values.
                e.HasIndex(p => new { p.GymId, p.ServiceKey, p.TargetMember, p.MemberOverride });
                e.HasIndex(p => new { p.GymId, p.IsActive });
                e.Property(p => p.Cost).HasColumnType("numeric(18,2)");
                e.Property(p => p.Currency).HasMaxLength(12);
            });

            b.Entity<RechargeRequest>(e =>
            {
                e.HasOne(r => r.Gym).WithMany().HasForeignKey(r => r.GymId).OnDelete(DeleteBehavior.Cascade);
                e.HasOne(r => r.Wallet).WithMany().HasForeignKey(r => r.WalletId).OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(r => new { r.GymId, r.MemberId, r.CreatedAt });
                e.HasIndex(r => new { r.GymId, r.Status });
                e.Property(r => r.BytAmount).HasColumnType("numeric(18,2)");
                e.Property(r => r.DepositAmount).HasColumnType("numeric(18,2)");
                e.Property(r => r.Currency).HasMaxLength(12);
            });

            b.Entity<CloudMemberRewardPreference>(e =>
            {
                e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
                // Un set activo por miembro.
                e.HasIndex(p => new { p.GymId, p.MemberId })
                    .IsUnique().HasFilter("\"IsActive\" = true");
                // jsonb makes PostgreSQL parse the text on write, so a payload that is not valid
                // JSON fails the insert.
                e.Property(p => p.PreferencePayloadJson).HasColumnType("jsonb");
            });
            b.Entity<CloudMemberHealthSnapshot>(e =>
            {
                e.HasOne(s => s.Gym).WithMany().HasForeignKey(s => s.GymId).OnDelete(DeleteBehavior.Cascade);
                // Una fila por (miembro, fecha de corte).
                e.HasIndex(s => new { s.GymId, s.MemberId, s.AsOfDate }).IsUnique();
                // Second index on RecordedAt lets per-member history be read in recording order
                // rather than by cutoff date.
                e.HasIndex(s => new { s.GymId, s.MemberId, s.RecordedAt });
                // Stored as text through EF's string converter; for an enum that is the member
                // name, so renaming a member leaves existing rows unreadable.
                e.Property(s => s.Template).HasConversion<string>();
                // A date column drops any time-of-day part of the value.
                e.Property(s => s.AsOfDate).HasColumnType("date");
            });

            b.Entity<MemberAchievement>(e =>
            {
                e.HasOne(a => a.Gym).WithMany().HasForeignKey(a => a.GymId).OnDelete(DeleteBehavior.Cascade);
                // Deleting a wallet keeps the achievement with WalletId cleared.
                e.HasOne(a => a.Wallet).WithMany().HasForeignKey(a => a.WalletId)
                    .OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(a => new { a.GymId, a.MemberId, a.CreatedAt });
                e.HasIndex(a => new { a.GymBranchId, a.CreatedAt });
                e.Property(a => a.BatAmount).HasColumnType("numeric(18,2)");
                e.Property(a => a.BytAmount).HasColumnType("numeric(18,2)");
                e.Property(a => a.ChavitoAmount).HasColumnType("numeric(18,2)");
            });
            b.Entity<Challenge>(e =>
            {
                e.HasOne(c => c.Gym).WithMany().HasForeignKey(c => c.GymId).OnDelete(DeleteBehavior.Cascade);
                // A user who created challenges cannot be deleted while those challenges exist;
                // removing a sponsor request only clears its link.
                e.HasOne(c => c.Creator).WithMany().HasForeignKey(c => c.CreatedById).OnDelete(DeleteBehavior.Restrict);
                e.HasOne(c => c.SponsorRequest).WithMany().HasForeignKey(c => c.SponsorRequestId)
                    .OnDelete(DeleteBehavior.SetNull);
                e.HasIndex(c => new { c.GymId, c.Status, c.EndsAt });
                // This index has no GymId, so queries by status and end time across all gyms can
                // use it.
                e.HasIndex(c => new { c.Status, c.EndsAt });
                e.Property(c => c.TargetValue).HasColumnType("numeric(18,2)");
                e.Property(c => c.ProgressValue).HasColumnType("numeric(18,2)");
                e.Property(c => c.BatReward).HasColumnType("numeric(18,2)");
                e.Property(c => c.BytReward).HasColumnType("numeric(18,2)");
                e.Property(c => c.ChavitoReward).HasColumnType("numeric(18,2)");
            });
            b.Entity<ChallengeParticipant>(e =>
            {
                // A member can join each challenge only once.
                e.HasIndex(p => new { p.ChallengeId, p.MemberId }).IsUnique();
                e.HasIndex(p => new { p.MemberId, p.CompletedAt });
            });

            b.Entity<TenantMessageTemplate>(e =>
            {
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
            });
            b.Entity<WhatsAppStatusEvent>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });
            b.Entity<TenantSupplier>(e =>
            {
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
                e.HasIndex(x => new { x.GymId, x.LocalUuid }).IsUnique();
            });
            // Sesiones de navegador del panel web admin.
            b.Entity<CloudBrowserSession>(e =>
            {
                // A session is found by the hash of its token, and each hash can belong to one
                // session; the ExpiresAt index lets queries by expiry avoid a full scan.
                e.HasIndex(x => x.TokenHash).IsUnique();
                e.HasIndex(x => new { x.GymId, x.Username });
                e.HasIndex(x => x.ExpiresAt);
                e.HasOne(x => x.Gym).WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Restrict);
            });
        }
    }
}
