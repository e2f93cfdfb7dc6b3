/*
 * Builds the Entity Framework Core model for the cloud database on top of the ASP.NET Core
 * Identity schema keyed by Guid. OnModelCreating first lets the Identity base class map its own
 * tables, then calls this partial class's Configure helpers for each feature area, sets the
 * default schema from _schema, and maps each entity's relationships, delete behaviour, column
 * sizes, money precision and indexes. Raw SQL in index filters and the check constraint uses
 * quoted PostgreSQL identifiers. Global query filters read the context's OperatorBranch each time
 * a query runs, so one model serves both gym-wide callers (OperatorBranch null) and operators
 * confined to a single branch.
 */
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CloudServer.Data;

public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    /// <summary>
    /// Runs when EF Core builds the model. Per-request values such as OperatorBranch are not fixed
    /// here; the filter lambdas capture the context, and EF Core reads the current instance's value
    /// as a query parameter every time a query runs.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // Must come first. The Identity base class maps users, roles, claims, logins and tokens,
        // and the CloudUser settings below then refine that mapping.
        base.OnModelCreating(b);

        // Growth, referrals and gamification.
        ConfigureGrowth(b);

        // Messaging.
        ConfigureMessaging(b);

        // Member portal.
        ConfigureMemberPortal(b);

        // Inventory.
        ConfigureInventory(b);

        // Supplier purchasing.
        ConfigurePurchasing(b);

        // Trainer commissions.
        ConfigureCommissions(b);

        // Branch-level operator access.
        ConfigureBranchAccess(b);

        ConfigureAdministration(b);

        // Session validation.
        ConfigureSessions(b);

        // Default schema for all tables.
        b.HasDefaultSchema(_schema);

        // CloudUser is the Identity user type, so these settings add to the user table mapped by
        // the base call.
        b.Entity<CloudUser>(e =>
        {
            // Not unique. It only speeds lookups by gym and email and does not enforce one account
            // per email.
            e.HasIndex(u => new { u.GymId, u.Email });
            e.Property(u => u.Scope).HasMaxLength(32);
        });

        b.Entity<Gym>(e =>
        {
            e.HasIndex(g => g.Name);
            // A gym's active plan is optional. Deleting a plan sets ActivePlanId to null on every
            // gym that points to it, and the gyms themselves are kept.
            e.HasOne(g => g.ActivePlan)
             .WithMany()
             .HasForeignKey(g => g.ActivePlanId)
             .OnDelete(DeleteBehavior.SetNull);
            // Column order matters. This index serves filters on IsPubliclyListed alone or on both
            // columns, but not on GenderPolicy alone.
            e.HasIndex(g => new { g.IsPubliclyListed, g.GenderPolicy });
            e.HasIndex(g => g.City);
            e.Property(g => g.AddressLine).HasMaxLength(512);
            e.Property(g => g.Categories).HasMaxLength(256);
            e.Property(g => g.CoverPhotoUrl).HasMaxLength(1024);
            // This is a partial unique index. Codes must differ among gyms that have one, while
            // any number of gyms may leave GymCode null. The name is quoted because PostgreSQL
            // folds unquoted identifiers to lower case.
            e.HasIndex(g => g.GymCode).IsUnique()
             .HasFilter("\"GymCode\" IS NOT NULL");
            e.Property(g => g.GymCode).HasMaxLength(16);
            // The database default applies only when EF Core leaves the column out of the insert.
            // It does that when the property holds its CLR default, which for a string is null, so
            // such a row is stored as 'admin'.
            e.Property(g => g.RegistrationSource).HasMaxLength(32).HasDefaultValue("admin");
        });

        b.Entity<GymPhoto>(e =>
        {
            // Photos, weekly hours and reviews each belong to one gym and are removed with it by
            // cascade.
            e.HasOne(p => p.Gym).WithMany(g => g.Photos)
             .HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
            // A gym's photos can be read in SortOrder straight from this index, with no separate
            // sort.
            e.HasIndex(p => new { p.GymId, p.SortOrder });
            e.Property(p => p.Url).HasMaxLength(1024);
        });

        b.Entity<GymWeeklyHours>(e =>
        {
            e.HasOne(h => h.Gym).WithMany(g => g.Hours)
             .HasForeignKey(h => h.GymId).OnDelete(DeleteBehavior.Cascade);
            // At most one hours row per gym and weekday. Saving a second row for the same day
            // fails instead of creating a duplicate.
            e.HasIndex(h => new { h.GymId, h.DayOfWeek }).IsUnique();
            // Five characters fits a local time written as hours and minutes, such as 06:30.
            e.Property(h => h.OpenLocal).HasMaxLength(5);
            e.Property(h => h.CloseLocal).HasMaxLength(5);
        });

        b.Entity<GymReview>(e =>
        {
            e.HasOne(r => r.Gym).WithMany(g => g.Reviews)
             .HasForeignKey(r => r.GymId).OnDelete(DeleteBehavior.Cascade);
            // One review per member per gym. A second insert for the same pair violates this
            // index.
            e.HasIndex(r => new { r.GymId, r.MemberId }).IsUnique();
            // Serves listing a gym's reviews by approval state, ordered by CreatedAt.
            e.HasIndex(r => new { r.GymId, r.IsApproved, r.CreatedAt });
            e.Property(r => r.AuthorName).HasMaxLength(256);
            e.Property(r => r.AuthorImageUrl).HasMaxLength(1024);
        });

        b.Entity<GymBranch>(e =>
        {
            e.HasOne(x => x.Gym).WithMany(g => g.Branches).HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.GymId);
        });

        b.Entity<SubscriptionPlan>(e =>
        {
            // Plans are looked up by Code, so each Code must be unique.
            e.HasIndex(p => p.Code).IsUnique();
            // numeric(18,2) stores exact decimal money with two fraction digits. That leaves at
            // most 16 digits before the point, so the largest value is 9999999999999999.99.
            e.Property(p => p.AnnualPrice).HasColumnType("numeric(18,2)");
        });

        b.Entity<Subscription>(e =>
        {
            // Deleting a gym removes its subscriptions. Restrict on the plan means a plan that any
            // subscription still references cannot be deleted.
            e.HasOne(s => s.Gym).WithMany(g => g.Subscriptions).HasForeignKey(s => s.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(s => s.Plan).WithMany().HasForeignKey(s => s.PlanId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(s => new { s.GymId, s.Status });
            e.Property(s => s.Amount).HasColumnType("numeric(18,2)");
            // A database-level guard. It rejects a row whose GymId is Guid.Empty, the value a Guid
            // property keeps when it is never assigned.
            e.HasCheckConstraint("chk_subscriptions_gymid_not_empty", "\"GymId\" != '00000000-0000-0000-0000-000000000000'::uuid");
        });

        b.Entity<Invoice>(e =>
        {
            e.HasOne(i => i.Gym).WithMany().HasForeignKey(i => i.GymId).OnDelete(DeleteBehavior.Cascade);
            // Invoices outlive their subscription: deleting the subscription only clears
            // SubscriptionId. Deleting the gym removes the gym's invoices.
            e.HasOne(i => i.Subscription).WithMany().HasForeignKey(i => i.SubscriptionId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(i => new { i.GymId, i.Status });
            e.Property(i => i.Amount).HasColumnType("numeric(18,2)");
        });

        b.Entity<PaymentRequest>(e =>
        {
            e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
            // The same pattern applies one level down. A payment request survives its invoice's
            // deletion, with InvoiceId cleared.
            e.HasOne(p => p.Invoice).WithMany().HasForeignKey(p => p.InvoiceId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(p => new { p.GymId, p.Status });
            e.Property(p => p.Amount).HasColumnType("numeric(18,2)");
        });

        // Device activation: activation codes, installations, devices, validations,
        // license tokens and license events.
        b.Entity<ActivationCode>(e =>
        {
            e.HasOne(a => a.Gym).WithMany().HasForeignKey(a => a.GymId).OnDelete(DeleteBehavior.Cascade);
            // Branch links on activation codes and installations are optional and are cleared when
            // the branch is deleted. Both kinds of row disappear with their gym.
            e.HasOne(a => a.Branch).WithMany().HasForeignKey(a => a.BranchId).OnDelete(DeleteBehavior.SetNull);
            // Codes are matched by value, so each must be unique across all gyms.
            e.HasIndex(a => a.Code).IsUnique();
        });
        b.Entity<Installation>(e =>
        {
            e.HasOne(i => i.Gym).WithMany().HasForeignKey(i => i.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(i => i.Branch).WithMany().HasForeignKey(i => i.BranchId).OnDelete(DeleteBehavior.SetNull);
            // An installation is kept when its plan is deleted; only PlanId becomes null.
            e.HasOne(i => i.Plan).WithMany().HasForeignKey(i => i.PlanId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(i => new { i.GymId, i.Status });
            // Not unique. Several installations may share a fingerprint hash, and this index only
            // speeds lookup by it.
            e.HasIndex(i => i.MachineFingerprintHash);
        });
        b.Entity<InstallationDevice>(e =>
        {
            // Devices, validations and license tokens hang off an installation and are deleted
            // with it by cascade.
            e.HasOne(d => d.Installation).WithMany().HasForeignKey(d => d.InstallationId).OnDelete(DeleteBehavior.Cascade);
            // Not unique, so the same DeviceId may be recorded more than once for one
            // installation.
            e.HasIndex(d => new { d.InstallationId, d.DeviceId });
        });
        b.Entity<InstallationValidation>(e =>
        {
            e.HasOne(v => v.Installation).WithMany().HasForeignKey(v => v.InstallationId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(v => new { v.InstallationId, v.ValidatedAt });
        });
        b.Entity<LicenseToken>(e =>
        {
            e.HasOne(t => t.Installation).WithMany().HasForeignKey(t => t.InstallationId).OnDelete(DeleteBehavior.Cascade);
            // Tokens are found by hash. A second token with the same hash fails on insert.
            e.HasIndex(t => t.TokenHash).IsUnique();
        });
        b.Entity<LicenseEvent>(e =>
        {
            // No relationship is configured for LicenseEvent here. GymId is indexed together with
            // OccurredAt to give a per-gym, time-ordered read path.
            e.HasIndex(x => new { x.GymId, x.OccurredAt });
        });

        // Cloud mirror tables
        b.Entity<CloudMember>(e =>
        {
            // Mirror members are matched by gym and phone number, and separately by installation.
            // Neither index is unique.
            e.HasIndex(m => new { m.GymId, m.PhoneNumber });
            e.HasIndex(m => m.InstallationId);
        });
        b.Entity<CloudAttendanceLog>(e =>
        {
            // The member comes first, so one member's check-ins can be read in time order.
            e.HasIndex(a => new { a.CloudMemberId, a.CheckInTime });
        });
        b.Entity<CloudAccessLog>(e =>
        {
            e.HasIndex(a => new { a.GymId, a.InstallationId, a.At });
        });
        b.Entity<CloudDeviceLog>(e =>
        {
            e.HasIndex(d => new { d.InstallationId, d.At });
        });

        // Sync batches and queue
        b.Entity<SyncBatch>(e =>
        {
            // Per-installation batch history and the per-gym queue are each read in time order
            // through these indexes.
            e.HasIndex(s => new { s.InstallationId, s.ProcessedAt });
        });
        b.Entity<SyncQueueItem>(e =>
        {
            e.HasIndex(s => new { s.GymId, s.EnqueuedAt });
        });

        // Owner notification center.
        b.Entity<OwnerNotification>(e =>
        {
            // Serves reading a gym's notifications filtered by IsRead, ordered by CreatedAt.
            e.HasIndex(n => new { n.GymId, n.IsRead, n.CreatedAt });
            // EN-023: branch-scoped notifications — only the owner or operators of
            // that branch (or gym-wide ones with no branch) see them.
            e.HasIndex(n => new { n.GymId, n.BranchId, n.CreatedAt });
            // Trace with OperatorBranch = B: rows with BranchId B or null pass, and rows of branch
            // C are dropped. With OperatorBranch null the first test is already true, so every row
            // passes. A query can opt out with IgnoreQueryFilters.
            e.HasQueryFilter(n => OperatorBranch == null
                || n.BranchId == null || n.BranchId == OperatorBranch);
            // No navigation exists on either side; this only ties BranchId to a real branch.
            // Restrict blocks deleting a branch that still has notifications.
            e.HasOne<GymBranch>().WithMany().HasForeignKey(n => n.BranchId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<SuperAdminNotification>(e =>
        {
            e.HasIndex(n => new { n.IsRead, n.CreatedAt });
        });
        b.Entity<AuditLog>(e =>
        {
            e.HasIndex(a => new { a.GymId, a.CreatedAt });
        });

        // CloudSystemSetting is mapped explicitly into the configured schema.
        b.Entity<CloudSystemSetting>(e =>
        {
            e.ToTable("CloudSystemSettings", _schema);
            // Settings are addressed by Key, which is unique and at most 128 characters long.
            e.HasIndex(s => s.Key).IsUnique();
            e.Property(s => s.Key).HasMaxLength(128);
        });

        // Per-user feature permissions (owner-managed access)
        b.Entity<UserFeaturePermission>(e =>
        {
            // A user has at most one row per feature in each gym, so granting an existing
            // permission again conflicts instead of duplicating it. The second index serves
            // listing a gym's permissions by user.
            e.HasIndex(x => new { x.UserId, x.GymId, x.Feature }).IsUnique();
            e.HasIndex(x => new { x.GymId, x.UserId });
            e.Property(x => x.Feature).HasMaxLength(128);
        });

        // Prepaid credits / wallet system
        b.Entity<CloudWallet>(e =>
        {
            // One wallet per member. The gym index serves listing a gym's wallets.
            e.HasIndex(w => w.MemberId).IsUnique();
            e.HasIndex(w => w.GymId);
            e.Property(w => w.Currency).HasMaxLength(8);
        });
        b.Entity<CloudWalletTransaction>(e =>
        {
            // Deleting a wallet deletes its transaction history by cascade.
            e.HasOne(t => t.Wallet).WithMany().HasForeignKey(t => t.WalletId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(t => new { t.WalletId, t.CreatedAt });
            e.HasIndex(t => new { t.MemberId, t.CreatedAt });
            // A retried request with the same MemberId and IdempotencyKey hits this unique index
            // and fails, instead of posting the transaction twice. The filter limits the index to
            // rows that carry a key.
            e.HasIndex(t => new { t.MemberId, t.IdempotencyKey }).IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            e.Property(t => t.IdempotencyKey).HasMaxLength(96);
        });
        b.Entity<CloudCreditPackage>(e =>
        {
            e.HasIndex(p => p.Code).IsUnique();
            e.Property(p => p.Code).HasMaxLength(48);
            e.Property(p => p.PriceIqd).HasColumnType("numeric(18,2)");
        });
        b.Entity<CloudCreditPurchase>(e =>
        {
            // A credit package cannot be deleted while any purchase points to it.
            e.HasOne(p => p.Package).WithMany().HasForeignKey(p => p.PackageId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(p => new { p.MemberId, p.CreatedAt });
            e.HasIndex(p => p.Status);
            // A payment reference can be recorded only once per member. Purchases without a
            // reference fall outside the partial index.
            e.HasIndex(p => new { p.MemberId, p.PaymentReference }).IsUnique()
             .HasFilter("\"PaymentReference\" IS NOT NULL");
            e.Property(p => p.PriceIqd).HasColumnType("numeric(18,2)");
            e.Property(p => p.PaymentMethod).HasMaxLength(32);
        });

        // Gym-owned feature services
        b.Entity<CloudGymAccessPricing>(e =>
        {
            e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
            // The unique GymId makes access pricing a single row per gym, and that row is deleted
            // with its gym.
            e.HasIndex(p => p.GymId).IsUnique();
            e.Property(p => p.PeakStartLocal).HasMaxLength(5);
            e.Property(p => p.PeakEndLocal).HasMaxLength(5);
        });
        b.Entity<CloudDayPass>(e =>
        {
            // Unlike most gym-owned rows, day passes use Restrict. Deleting a gym that still has
            // any day pass fails instead of cascading.
            e.HasOne(d => d.Gym).WithMany().HasForeignKey(d => d.GymId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(d => new { d.MemberId, d.GymId, d.ValidUntilUtc });
            e.HasIndex(d => new { d.GymId, d.ValidFromUtc });
            e.HasIndex(d => d.Status);
            // A repeated day-pass request with the same member and key fails on this index, so the
            // pass is not issued twice.
            e.HasIndex(d => new { d.MemberId, d.IdempotencyKey }).IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
        });
        b.Entity<RechargeVoucher>(e =>
        {
            // Vouchers are redeemed by code, which is unique across all gyms.
            e.HasIndex(v => v.Code).IsUnique();
            e.Property(v => v.Code).HasMaxLength(64);
        });
        b.Entity<CreditServicePricing>(e =>
        {
            e.HasOne(p => p.Gym).WithMany().HasForeignKey(p => p.GymId).OnDelete(DeleteBehavior.Cascade);
            // This is a lookup index only. The database does not stop one gym from having two rows
            // with the same ServiceCode.
            e.HasIndex(p => new { p.GymId, p.ServiceCode });
            e.Property(p => p.ServiceCode).HasMaxLength(64);
            e.Property(p => p.NameAr).HasMaxLength(128);
            e.Property(p => p.NameEn).HasMaxLength(128);
        });
        b.Entity<RechargeRequest>(e =>
        {
            e.HasIndex(r => new { r.MemberId, r.Status });
            // Same per-member idempotency rule as wallet transactions, limited to requests that
            // carry a key.
            e.HasIndex(r => new { r.MemberId, r.IdempotencyKey }).IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            e.Property(r => r.PaymentMethod).HasMaxLength(32);
            e.Property(r => r.AmountIqd).HasColumnType("numeric(18,2)");
        });
        b.Entity<MemberAchievement>(e =>
        {
            // At most one achievement of each Type per member, so awarding the same type again
            // fails on insert.
            e.HasIndex(a => new { a.MemberId, a.Type }).IsUnique();
            e.HasIndex(a => a.MemberId);
        });
        b.Entity<Challenge>(e =>
        {
            e.HasIndex(c => new { c.Status, c.EndsAt });
            e.Property(c => c.TitleAr).HasMaxLength(256);
            e.Property(c => c.TitleEn).HasMaxLength(256);
        });
        b.Entity<ChallengeParticipant>(e =>
        {
            e.HasOne(p => p.Challenge).WithMany().HasForeignKey(p => p.ChallengeId).OnDelete(DeleteBehavior.Cascade);
            // A member joins a given challenge once. Participant rows are deleted with their
            // challenge.
            e.HasIndex(p => new { p.ChallengeId, p.MemberId }).IsUnique();
            e.HasIndex(p => new { p.MemberId, p.Status });
        });
        b.Entity<ReferralCode>(e =>
        {
            e.HasIndex(r => r.Code).IsUnique();
            // Each member owns at most one referral code, and each code maps to exactly one
            // member.
            e.HasIndex(r => r.MemberId).IsUnique();
            e.Property(r => r.Code).HasMaxLength(16);
        });
        b.Entity<ReferralReward>(e =>
        {
            e.HasIndex(r => r.ReferrerId);
            e.HasIndex(r => r.RefereeMemberId);
            // Serves looking up a referee's rewards filtered by Status.
            e.HasIndex(r => new { r.RefereeMemberId, r.Status });
            e.Property(r => r.ReferralCode).HasMaxLength(16);
        });
        b.Entity<CloudMemberRewardPreference>(e =>
        {
            e.HasIndex(p => p.MemberId).IsUnique();
        });
        b.Entity<CloudMemberHealthSnapshot>(e =>
        {
            // One snapshot per member per week. The RewardApplied-first index serves scanning
            // snapshots by that flag in week order.
            e.HasIndex(s => new { s.MemberId, s.WeekStartDate }).IsUnique();
            e.HasIndex(s => new { s.RewardApplied, s.WeekStartDate });
        });

        // Per-gym business data (members, leads, plans, memberships, payments,
        // attendance, gate events, classes, trainers, POS and expenses).
        b.Entity<TenantGymMember>(e =>
        {
            e.ToTable("TenantGymMembers", _schema);
            // These partial indexes cover only rows where IsDeleted is false, matching queries
            // that skip deleted members. Ending with Id makes the order total. For example, two
            // members created at the same instant are still ordered by Id, so a sort on CreatedAt
            // then Id can be read straight from the index.
            e.HasIndex(m => new { m.GymId, m.CreatedAt, m.Id })
             .HasDatabaseName("IX_TenantGymMembers_GymId_CreatedAt_Id_Active")
             .HasFilter("NOT \"IsDeleted\"");
            e.HasIndex(m => new { m.GymId, m.FullName, m.Id })
             .HasDatabaseName("IX_TenantGymMembers_GymId_FullName_Id_Active")
             .HasFilter("NOT \"IsDeleted\"");
            // A branch that still has members cannot be deleted.
            e.HasOne<GymBranch>().WithMany().HasForeignKey(m => m.BranchId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(m => new { m.GymId, m.BranchId });
            e.HasIndex(m => new { m.GymId, m.IsDeleted });
            e.HasIndex(m => new { m.GymId, m.PhoneNumber });
            e.HasIndex(m => new { m.GymId, m.Status });
            e.Property(m => m.Status).HasMaxLength(32);
            e.Property(m => m.Gender).HasMaxLength(16);
            e.Property(m => m.FullName).HasMaxLength(256);
            e.Property(m => m.PhoneNumber).HasMaxLength(32);
            e.Property(m => m.Email).HasMaxLength(256);
        });
        b.Entity<TenantLead>(e =>
        {
            e.ToTable("TenantLeads", _schema);
            e.HasIndex(l => new { l.GymId, l.IsDeleted, l.CreatedAt });
            e.HasIndex(l => new { l.GymId, l.Status, l.FollowUpDate });
            e.Property(l => l.FullName).HasMaxLength(256);
            e.Property(l => l.PhoneNumber).HasMaxLength(32);
            e.Property(l => l.Email).HasMaxLength(256);
            e.Property(l => l.Notes).HasMaxLength(4000);
        });
        b.Entity<TenantLeadActivity>(e =>
        {
            e.ToTable("TenantLeadActivities", _schema);
            e.HasIndex(a => new { a.GymId, a.LeadId, a.IsDeleted });
            e.Property(a => a.Notes).HasMaxLength(4000);
        });
        b.Entity<TenantPlan>(e =>
        {
            e.ToTable("TenantPlans", _schema);
            e.HasIndex(p => new { p.GymId, p.IsDeleted });
            e.Property(p => p.Name).HasMaxLength(256);
            e.Property(p => p.Currency).HasMaxLength(8);
            e.Property(p => p.Price).HasColumnType("numeric(18,2)");
        });
        // Membership, payment and attendance mappings are built by helper methods, and so are
        // booking, workout program and training package. Later calls in this method on the same
        // entity types add to what those helpers configure.
        b.Entity<TenantMembership>(ConfigureMembership);
        b.Entity<TenantPayment>(ConfigurePayment);
        b.Entity<TenantAttendanceLog>(ConfigureAttendanceLog);
        b.Entity<TenantGateEvent>(e =>
        {
            e.ToTable("TenantGateEvents", _schema);
            e.Property(x => x.EventId).HasMaxLength(128);
            e.Property(x => x.SiteCode).HasMaxLength(128);
            e.Property(x => x.ExternalMemberId).HasMaxLength(128);
            e.Property(x => x.Type).HasMaxLength(32);
            e.Property(x => x.DeviceName).HasMaxLength(256);
            // Gate events are deduplicated by gym, site and EventId. Replaying an event that is
            // already stored violates this index.
            e.HasIndex(x => new { x.GymId, x.SiteCode, x.EventId }).IsUnique();
            e.HasIndex(x => new { x.GymId, x.EventTime });
        });
        b.Entity<TenantGateCheckpoint>(e =>
        {
            e.ToTable("TenantGateCheckpoints", _schema);
            e.Property(x => x.AccountKey).HasMaxLength(64);
            // One checkpoint row per gym and AccountKey.
            e.HasIndex(x => new { x.GymId, x.AccountKey }).IsUnique();
        });
        b.Entity<TenantClassSession>(e =>
        {
            e.ToTable("TenantClassSessions", _schema);
            // Restrict protects both the branch and the trainer of a class session from deletion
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
        });
        b.Entity<TenantClassBooking>(ConfigureClassBooking);
        b.Entity<TenantSettings>(e =>
        {
            e.ToTable("TenantSettings", _schema);
            e.HasIndex(s => s.GymId).IsUnique();
        });
        b.Entity<TenantWorkoutProgram>(ConfigureTenantWorkoutProgram);
        b.Entity<TenantTrainer>(e =>
        {
            // A login account backs at most one trainer. Deleting the account sets UserId to null
            // instead of removing the trainer. PostgreSQL treats nulls in a unique index as
            // distinct, so many trainers may have no account.
            e.HasIndex(x => x.UserId).IsUnique();
            e.HasOne<CloudUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
            e.HasIndex(x => new { x.GymId, x.IsDeleted });
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantTrainingPackage>(ConfigureTenantTrainingPackage);
        b.Entity<TenantTrainingSession>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.TrainerId, x.StartsAt });
            e.HasIndex(x => new { x.GymId, x.MemberId, x.StartsAt });
            // Sessions are deduplicated per gym by IdempotencyKey. There is no null filter, but
            // PostgreSQL still lets rows with a null key coexist.
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
            // Deleting a training package deletes its sessions. A membership that any session
            // references cannot be deleted.
            e.HasOne<TenantTrainingPackage>().WithMany().HasForeignKey(x => x.PackageId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TenantMembership>().WithMany().HasForeignKey(x => x.MembershipId).OnDelete(DeleteBehavior.Restrict);
        });
        // Adds to the TenantPayment mapping from ConfigurePayment. There are two separate
        // idempotency keys, and each is unique per gym among the rows that carry one.
        b.Entity<TenantPayment>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.TrainingIdempotencyKey })
             .IsUnique()
             .HasFilter("\"TrainingIdempotencyKey\" IS NOT NULL");
            e.Property(x => x.TrainingIdempotencyKey).HasMaxLength(96);
            e.Property(x => x.IdempotencyKey).HasMaxLength(96);
            e.Property(x => x.RequestHash).HasMaxLength(64);
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey })
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // A training package referenced by any payment cannot be deleted.
            e.HasOne<TenantTrainingPackage>().WithMany().HasForeignKey(x => x.TrainingPackageId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<TenantProductCategory>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.IsDeleted });
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantProduct>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.IsDeleted });
            // Barcodes are unique per gym only among live products, so after a soft delete the
            // same barcode can be given to a new product.
            e.HasIndex(x => new { x.GymId, x.Barcode })
             .IsUnique()
             .HasFilter("\"Barcode\" IS NOT NULL AND NOT \"IsDeleted\"");
            e.Property(x => x.Price).HasPrecision(18, 2);
            e.Property(x => x.CostPrice).HasPrecision(18, 2);
            // precision(5,2) allows values up to 999.99.
            e.Property(x => x.TaxRate).HasPrecision(5, 2);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<TenantSaleRefund>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.CreatedAt });
            e.Property(x => x.Amount).HasPrecision(18, 2);
            // Refunds are deleted with their sale and with their gym.
            e.HasOne<TenantSale>().WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantSale>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.CreatedAt });
            // SaleNumber is unique within a gym; two gyms may use the same number.
            e.HasIndex(x => new { x.GymId, x.SaleNumber }).IsUnique();
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey })
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // These properties are named by string, so each name must match a decimal property of
            // TenantSale. A name that matches nothing would quietly add a shadow property rather
            // than fail to compile.
            foreach (var p in new[] { "SubTotal", "DiscountAmount", "TaxAmount", "Total",
                "AmountPaid", "ChangeDue", "ReturnedAmount" })
            {
                // numeric precision 18 with scale 2, the same money shape used for prices
                // elsewhere in this model.
                e.Property<decimal>(p).HasPrecision(18, 2);
            }
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantExpenseCategory>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.IsDeleted });
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantExpense>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.Date, x.ApprovalStatus });
            e.Property(x => x.Amount).HasColumnType("numeric(18,2)");
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<TenantReceiptCounter>(e =>
        {
            e.ToTable("TenantReceiptCounters", _schema);
            // GymId is the primary key, so each gym has at most one receipt counter row.
            e.HasKey(c => c.GymId);
        });

        // EN-023: members and class sessions are branch-scoped.
        b.Entity<TenantGymMember>()
            .HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
        // Members and sessions compare their own BranchId. A row whose BranchId is null therefore
        // fails for any operator branch and is visible only to callers without one.
        b.Entity<TenantClassSession>()
            .HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);

        // EN-023 branch scoping of member-keyed records (defense in depth: a branch
        // operator never sees another branch's members' data). Callers without an
        // operator branch see everything.
        b.Entity<TenantMembership>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        // These filters decide through the owning member with a correlated EXISTS on
        // TenantMembers. They match GymId as well as MemberId, so an Id from another gym never
        // qualifies. Attendance also passes when the visit happened at the operator's branch. With
        // OperatorBranch = B, a log whose VisitBranchId is B shows even for a member of branch C.
        b.Entity<TenantAttendanceLog>()
            .HasQueryFilter(x => OperatorBranch == null || x.VisitBranchId == OperatorBranch
                || TenantMembers.Any(m => m.Id == x.MemberId
                    && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        // A package, session, program or booking whose member has a null BranchId, or no matching
        // member row, passes only for callers without an operator branch.
        b.Entity<TenantTrainingPackage>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        b.Entity<TenantTrainingSession>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        b.Entity<TenantWorkoutProgram>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        b.Entity<TenantClassBooking>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch));
        // Gate events apply the member test plus VisitBranchId, so an event at branch B shows to
        // B's operators even when its member is not found.
        b.Entity<TenantGateEvent>().HasQueryFilter(x => OperatorBranch == null
            || TenantMembers.Any(m => m.Id == x.MemberId
                && m.GymId == x.GymId && m.BranchId == OperatorBranch)
            || x.VisitBranchId == OperatorBranch);

        // EN-023 branch scoping of counter records: query filter, branch FK and index.
        b.Entity<TenantPayment>(e =>
        {
            // Counter records carry BranchId directly, so the filter is a plain comparison. The
            // Restrict key stops deleting a branch with such records, and the index serves
            // per-branch listings. The same three settings repeat for sales, refunds, expenses and
            // cash records.
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });
        b.Entity<TenantSale>(e =>
        {
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });
        b.Entity<TenantSaleRefund>(e =>
        {
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });
        b.Entity<TenantExpense>(e =>
        {
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });
        // EN-022: cash shifts and movements are branch-scoped too.
        b.Entity<TenantCashShift>(e =>
        {
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });
        b.Entity<TenantCashMovement>(e =>
        {
            e.HasQueryFilter(x => OperatorBranch == null || x.BranchId == OperatorBranch);
            e.HasOne<GymBranch>().WithMany().HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.GymId, x.BranchId });
        });

        // Cash shift/movement uniqueness and precision.
        b.Entity<TenantCashShift>(e =>
        {
            // At most one open shift per gym, operator and currency: opening a second while one is
            // 'Open' fails. Closed shifts fall outside the partial index and may repeat freely.
            // The filter compares Status with the text 'Open'.
            e.HasIndex(x => new { x.GymId, x.OperatorId, x.Currency })
             .IsUnique()
             .HasFilter("\"Status\" = 'Open'");
            // Unique per gym without a null filter. In PostgreSQL, shifts whose key is null do not
            // clash with one another.
            e.HasIndex(x => new { x.GymId, x.IdempotencyKey }).IsUnique();
            e.Property(x => x.OpeningAmount).HasPrecision(18, 2);
            e.Property(x => x.CountedAmount).HasPrecision(18, 2);
            e.Property(x => x.ExpectedAmount).HasPrecision(18, 2);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<TenantCashMovement>(e =>
        {
            // SourceKey is unique per gym, so a given source can post only one cash movement.
            e.HasIndex(x => new { x.GymId, x.SourceKey }).IsUnique();
            e.Property(x => x.Amount).HasPrecision(18, 2);
            // A shift that has movements cannot be deleted, because movements reference it with
            // Restrict.
            e.HasOne<TenantCashShift>().WithMany().HasForeignKey(x => x.ShiftId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Gym>().WithMany().HasForeignKey(x => x.GymId).OnDelete(DeleteBehavior.Cascade);
        });
    }
}
