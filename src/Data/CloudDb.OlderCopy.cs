/*
 * Maps the server's entities to database tables through Entity Framework Core, and extends the
 * ASP.NET Core Identity context so users and roles with Guid keys live in the same database. Each
 * DbSet property exposes one table for querying and saving. OnModelCreating first lets Identity
 * configure its own tables, then layers relationships, delete behavior, indexes, column lengths
 * and decimal types on top of EF's conventions. Several filtered unique indexes make a repeated
 * insert with the same key fail at save time instead of adding a duplicate row.
 */
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Data;

/// <summary>
/// Cloud DB context.
/// </summary>
public class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    /// <summary>
    /// The generic options type ties the provider and connection settings to this context, so
    /// options built for another context type cannot be passed in.
    /// </summary>
    public CloudDb(DbContextOptions<CloudDb> options) : base(options) { }

    // ── Core identity ─────────────────────────────────────────────────────────
    // CloudUser and CloudRole are managed by ASP.NET Core Identity.

    // ── Subscription plans ────────────────────────────────────────────────────
    public DbSet<SubscriptionPlan>       Plans                { get; set; }

    // ── GYM subscriptions ─────────────────────────────────────────────────────
    public DbSet<Installation>           Installations        { get; set; }
    /// <summary>
    /// By EF Core convention each table is named after its DbSet property, not its entity type, so
    /// renaming one of these properties renames the table in the model.
    /// </summary>
    public DbSet<InstallationDevice>     InstallationDevices  { get; set; }
    public DbSet<InstallationValidation> InstallationValidations { get; set; }

    // ── License ───────────────────────────────────────────────────────────────
    public DbSet<LicenseToken>           LicenseTokens        { get; set; }
    public DbSet<LicenseEvent>           LicenseEvents        { get; set; }

    // ── Gym data ──────────────────────────────────────────────────────────────
    public DbSet<Gym>                    Gyms                 { get; set; }
    public DbSet<GymBranch>              GymBranches          { get; set; }

    // ── Members ───────────────────────────────────────────────────────────────
    public DbSet<CloudMember>            CloudMembers         { get; set; }
    /// <summary>
    /// The member's unified active-subscription record.
    /// </summary>
    public DbSet<CloudMemberSubscription> CloudMemberSubscriptions { get; set; }
    /// <summary>
    /// The three log tables are indexed on a scope column plus At below, which suits time-ordered
    /// reads per gym or per installation.
    /// </summary>
    public DbSet<CloudAttendanceLog>     CloudAttendanceLogs  { get; set; }
    public DbSet<CloudAccessLog>         CloudAccessLogs      { get; set; }
    public DbSet<CloudDeviceLog>         CloudDeviceLogs      { get; set; }

    // ── System / operational ──────────────────────────────────────────────────
    public DbSet<ActivationCode>         ActivationCodes      { get; set; }
    public DbSet<SyncBatch>              SyncBatches          { get; set; }
    /// <summary>
    /// The property name differs from the entity name, so the table is SyncQueue rather than
    /// SyncQueueItems.
    /// </summary>
    public DbSet<SyncQueueItem>          SyncQueue            { get; set; }
    public DbSet<SuperAdminNotification> Notifications        { get; set; }
    public DbSet<AuditLog>               AuditLogs            { get; set; }

    // ── Per-user, per-gym feature permission overrides ───────────────────────
    public DbSet<UserFeaturePermission>  FeaturePermissions   { get; set; }
    /// <summary>
    /// Wallets are unique per member through the index configured below; transactions hang off a
    /// wallet and are deleted with it.
    /// </summary>
    public DbSet<CloudWallet>            CloudWallets         { get; set; }
    public DbSet<CloudWalletTransaction> CloudWalletTransactions { get; set; }

    // ── Credits & in-app payments (Phase B) ──────────────────────────────────
    public DbSet<CloudCreditPackage>     CloudCreditPackages  { get; set; }
    /// <summary>
    /// Purchases keep their package through a Restrict relationship, so a package still referenced
    /// by any purchase cannot be deleted.
    /// </summary>
    public DbSet<CloudCreditPurchase>    CloudCreditPurchases { get; set; }
    public DbSet<CloudGymAccessPricing>  CloudGymAccessPricings { get; set; }
    public DbSet<CloudDayPass>           CloudDayPasses       { get; set; }

    // ── Multi-gym credits & recharge system (Batch 4) ────────────────────────
    public DbSet<RechargeVoucher>    RechargeVouchers    { get; set; }
    /// <summary>
    /// Pricing rows are removed together with their gym, because the relationship below cascades.
    /// </summary>
    public DbSet<CreditServicePricing> CreditServicePricings { get; set; }
    public DbSet<RechargeRequest>    RechargeRequests    { get; set; }

    // ── Batch 5.B.2 — Achievements & Challenges engine ───────────────────────
    public DbSet<MemberAchievement>   MemberAchievements   { get; set; }
    /// <summary>
    /// Participants are removed with their challenge, and the unique index below allows only one
    /// participant row per challenge and member.
    /// </summary>
    public DbSet<Challenge>           Challenges           { get; set; }
    public DbSet<ChallengeParticipant> ChallengeParticipants { get; set; }

    // ── Batch 5.C.9 — Referral program ───────────────────────────────────────────
    public DbSet<ReferralCode>    ReferralCodes    { get; set; }
    /// <summary>
    /// Rewards have no configured relationship to ReferralCode; they carry the code text in a
    /// column of the same maximum length.
    /// </summary>
    public DbSet<ReferralReward>  ReferralRewards  { get; set; }

    // ── Batch 5.C.10 — Themed Wellness Rewards Monthly System ────────────────
    public DbSet<CloudMemberRewardPreference>  MemberRewardPreferences  { get; set; }

    // ── Batch 5.D — Weekly Intelligent Health & Wellness Engine ──────────────
    public DbSet<CloudMemberHealthSnapshot>    MemberHealthSnapshots    { get; set; }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Runs before the custom configuration so the Identity mapping is in place and the
        // settings below are applied on top of it.
        base.OnModelCreating(b);   // registers Identity entities

        // ── ActivationCode ────────────────────────────────────────────────────
        b.Entity<ActivationCode>(e =>
        {
            // WithMany() with no argument leaves Gym without a collection navigation; deleting a
            // gym deletes its activation codes.
            e.HasOne(a => a.Gym)
             .WithMany()
             .HasForeignKey(a => a.GymId)
             .OnDelete(DeleteBehavior.Cascade);
            // Deleting a branch keeps the code and clears its BranchId.
            e.HasOne(a => a.Branch)
             .WithMany()
             .HasForeignKey(a => a.BranchId)
             .OnDelete(DeleteBehavior.SetNull);
            // A second code with the same text fails on save, and lookups by code use this index.
            e.HasIndex(a => a.Code).IsUnique();
        });

        // ── Installation ──────────────────────────────────────────────────────
        b.Entity<Installation>(e =>
        {
            // Installations are removed with their gym, and that in turn cascades to their
            // devices, validations and license tokens.
            e.HasOne(i => i.Gym)
             .WithMany()
             .HasForeignKey(i => i.GymId)
             .OnDelete(DeleteBehavior.Cascade);
            // Deleting a branch or a plan keeps the installation and only clears the link.
            e.HasOne(i => i.Branch)
             .WithMany()
             .HasForeignKey(i => i.BranchId)
             .OnDelete(DeleteBehavior.SetNull);
            e.HasOne(i => i.Plan)
             .WithMany()
             .HasForeignKey(i => i.PlanId)
             .OnDelete(DeleteBehavior.SetNull);
            // Column order matters: this index serves filters on GymId alone or on GymId together
            // with Status, but not on Status alone.
            e.HasIndex(i => new { i.GymId, i.Status });
            // Not unique, so several installations may share the same fingerprint hash.
            e.HasIndex(i => i.MachineFingerprintHash);
        });

        // ── InstallationDevice ────────────────────────────────────────────────
        b.Entity<InstallationDevice>(e =>
        {
            e.HasOne(d => d.Installation)
             .WithMany()
             .HasForeignKey(d => d.InstallationId)
             .OnDelete(DeleteBehavior.Cascade);
            // Not unique, so the same DeviceId can be stored more than once for one installation.
            e.HasIndex(d => new { d.InstallationId, d.DeviceId });
        });

        // ── InstallationValidation ────────────────────────────────────────────
        b.Entity<InstallationValidation>(e =>
        {
            e.HasOne(v => v.Installation)
             .WithMany()
             .HasForeignKey(v => v.InstallationId)
             .OnDelete(DeleteBehavior.Cascade);
            // Lets an installation's validation history be read in ValidatedAt order without a
            // separate sort.
            e.HasIndex(v => new { v.InstallationId, v.ValidatedAt });
        });

        // ── LicenseToken ──────────────────────────────────────────────────────
        b.Entity<LicenseToken>(e =>
        {
            // Deleting an installation deletes its tokens.
            e.HasOne(t => t.Installation)
             .WithMany()
             .HasForeignKey(t => t.InstallationId)
             .OnDelete(DeleteBehavior.Cascade);
            // Tokens are looked up by hash, and no two rows may hold the same hash.
            e.HasIndex(t => t.TokenHash).IsUnique();
        });

        // ── LicenseEvent ──────────────────────────────────────────────────────
        b.Entity<LicenseEvent>(e =>
        {
            // Only an index is configured here, so any GymId column on LicenseEvent carries no
            // foreign key set up in this method.
            e.HasIndex(x => new { x.GymId, x.OccurredAt });
        });

        // ── CloudMember ───────────────────────────────────────────────────────
        b.Entity<CloudMember>(e =>
        {
            // Not unique, so two members of one gym may share a phone number.
            e.HasIndex(m => new { m.GymId, m.PhoneNumber });
            e.HasIndex(m => m.InstallationId);
        });

        // ── CloudAttendanceLog ────────────────────────────────────────────────
        b.Entity<CloudAttendanceLog>(e =>
        {
            // Idempotency Phase C: when a sync batch is replayed, the same
            // local attendance row can land twice. A unique partial index on
            // IdempotencyKey rejects the second insert.
            // NULL rows are skipped so legacy data still inserts cleanly.
            e.HasIndex(x => new { x.GymId, x.At });
            // The filter is raw SQL handed to the database, so the quoted name must match the
            // actual column name if the property is renamed; the key is unique across all gyms,
            // not per gym.
            e.HasIndex(x => x.IdempotencyKey)
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
        });

        // ── CloudAccessLog ────────────────────────────────────────────────────
        b.Entity<CloudAccessLog>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.At });
        });

        // ── CloudDeviceLog ────────────────────────────────────────────────────
        b.Entity<CloudDeviceLog>(e =>
        {
            e.HasIndex(x => new { x.InstallationId, x.At });
        });

        // ── SyncBatch ─────────────────────────────────────────────────────────
        b.Entity<SyncBatch>(e =>
        {
            e.HasIndex(x => new { x.InstallationId, x.ProcessedAt });
        });

        // ── SyncQueueItem ─────────────────────────────────────────────────────
        b.Entity<SyncQueueItem>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.EnqueuedAt });
        });

        // ── Notifications ─────────────────────────────────────────────────────
        b.Entity<SuperAdminNotification>(e =>
        {
            e.HasIndex(x => new { x.IsRead, x.CreatedAt });
        });

        // ── AuditLog ──────────────────────────────────────────────────────────
        b.Entity<AuditLog>(e =>
        {
            e.HasIndex(x => new { x.GymId, x.CreatedAt });
        });

        // ── UserFeaturePermission ─────────────────────────────────────────────
        b.Entity<UserFeaturePermission>(e =>
        {
            // One row per (user, gym, feature). Unique so the upsert is
            // deterministic and listing a user's gym perms is one index scan.
            e.HasIndex(x => new { x.UserId, x.GymId, x.Feature }).IsUnique();
            // The unique index leads with UserId; this one leads with GymId for reads that start
            // from a gym.
            e.HasIndex(x => new { x.GymId, x.UserId });
            // The limit also applies to the unique index key above, so feature names longer than
            // 128 characters cannot be stored.
            e.Property(x => x.Feature).HasMaxLength(128);
        });

        // ── CloudWallet ───────────────────────────────────────────────────────
        b.Entity<CloudWallet>(e =>
        {
            // One wallet per member.
            e.HasIndex(w => w.MemberId).IsUnique();
            // Serves reads of all wallets in a gym; a second wallet for the same member fails on
            // the unique index above.
            e.HasIndex(w => w.GymId);
            // Eight characters hold a currency code such as IQD.
            e.Property(w => w.Currency).HasMaxLength(8);
        });

        // ── CloudWalletTransaction ────────────────────────────────────────────
        b.Entity<CloudWalletTransaction>(e =>
        {
            // Deleting a wallet deletes all its transactions.
            e.HasOne(t => t.Wallet)
             .WithMany()
             .HasForeignKey(t => t.WalletId)
             .OnDelete(DeleteBehavior.Cascade);
            // Two history indexes let transactions be listed by wallet or by member in CreatedAt
            // order.
            e.HasIndex(t => new { t.WalletId, t.CreatedAt });
            e.HasIndex(t => new { t.MemberId, t.CreatedAt });
            // Idempotency Phase C: replayed batches must not double-import
            // the same wallet transaction. Unique partial index on
            // (MemberId, IdempotencyKey).
            e.HasIndex(t => new { t.MemberId, t.IdempotencyKey })
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // Keys must fit in 96 characters; the unique index compares them together with
            // MemberId, so two members may use the same key.
            e.Property(t => t.IdempotencyKey).HasMaxLength(96);
        });

        // ── Credits & in-app payments (Phase B) ───────────────────────────────
        b.Entity<CloudCreditPackage>(e =>
        {
            e.HasIndex(p => p.Code).IsUnique();
            // Codes are capped at 48 characters and must be unique.
            e.Property(p => p.Code).HasMaxLength(48);
            // Stored with two decimal places and up to sixteen digits before the point, so
            // 25000.50 fits exactly.
            e.Property(p => p.PriceIqd).HasColumnType("numeric(18,2)");
        });

        b.Entity<CloudCreditPurchase>(e =>
        {
            // Restrict blocks deleting a package that any purchase still points to.
            e.HasOne(p => p.Package)
             .WithMany()
             .HasForeignKey(p => p.PackageId)
             .OnDelete(DeleteBehavior.Restrict);   // keep purchase history
            // Serves a member's purchase list in CreatedAt order.
            e.HasIndex(p => new { p.MemberId, p.CreatedAt });
            // Supports scans by status across all members.
            e.HasIndex(p => p.Status);
            // Idempotency: one purchase row per (member, provider session/ref).
            e.HasIndex(p => new { p.MemberId, p.PaymentReference })
             .IsUnique()
             .HasFilter("\"PaymentReference\" IS NOT NULL");
            // Same two-decimal type as the package price, so a price copied from the package keeps
            // its value.
            e.Property(p => p.PriceIqd).HasColumnType("numeric(18,2)");
            // Payment method names are limited to 32 characters.
            e.Property(p => p.PaymentMethod).HasMaxLength(32);
        });

        b.Entity<CloudGymAccessPricing>(e =>
        {
            // Deleting a gym deletes its single pricing row; the unique GymId index below rejects
            // a second row for the same gym.
            e.HasOne(p => p.Gym)
             .WithMany()
             .HasForeignKey(p => p.GymId)
             .OnDelete(DeleteBehavior.Cascade);
            // One pricing/access config per gym.
            e.HasIndex(p => p.GymId).IsUnique();
            // Five characters fit a clock value such as 18:30.
            e.Property(p => p.PeakStartLocal).HasMaxLength(5);
            e.Property(p => p.PeakEndLocal).HasMaxLength(5);
        });

        b.Entity<CloudDayPass>(e =>
        {
            // Restrict means a gym that still has day passes cannot be deleted, even though most
            // other gym-owned rows cascade.
            e.HasOne(d => d.Gym)
             .WithMany()
             .HasForeignKey(d => d.GymId)
             .OnDelete(DeleteBehavior.Restrict);   // keep usage history
            // Supports finding a member's passes at one gym by expiry.
            e.HasIndex(d => new { d.MemberId, d.GymId, d.ValidUntilUtc });
            // Supports listing a gym's passes in ValidFromUtc order.
            e.HasIndex(d => new { d.GymId, d.ValidFromUtc });
            // Supports scans by status across all gyms.
            e.HasIndex(d => d.Status);
            // Idempotency: one pass per (member, request key).
            e.HasIndex(d => new { d.MemberId, d.IdempotencyKey })
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
        });

        // ── RechargeVoucher ───────────────────────────────────────────────────
        b.Entity<RechargeVoucher>(e =>
        {
            // Voucher codes are unique and capped at 64 characters.
            e.HasIndex(v => v.Code).IsUnique();
            e.Property(v => v.Code).HasMaxLength(64);
        });

        // ── CreditServicePricing ──────────────────────────────────────────────
        b.Entity<CreditServicePricing>(e =>
        {
            e.HasOne(p => p.Gym)
             .WithMany()
             .HasForeignKey(p => p.GymId)
             .OnDelete(DeleteBehavior.Cascade);
            // Not unique, so a gym may hold more than one row for the same service code.
            e.HasIndex(p => new { p.GymId, p.ServiceCode });
            e.Property(p => p.ServiceCode).HasMaxLength(64);
            e.Property(p => p.NameAr).HasMaxLength(128);
            e.Property(p => p.NameEn).HasMaxLength(128);
        });

        // ── RechargeRequest ───────────────────────────────────────────────────
        b.Entity<RechargeRequest>(e =>
        {
            // Serves reads of a member's requests filtered by status.
            e.HasIndex(r => new { r.MemberId, r.Status });
            // Idempotency: one request per (member, request key).
            e.HasIndex(r => new { r.MemberId, r.IdempotencyKey })
             .IsUnique()
             .HasFilter("\"IdempotencyKey\" IS NOT NULL");
            // The amount uses the same two-decimal type as other Iqd money columns.
            e.Property(r => r.PaymentMethod).HasMaxLength(32);
            e.Property(r => r.AmountIqd).HasColumnType("numeric(18,2)");
        });

        // ── MemberAchievement (5.B.2) ─────────────────────────────────────────
        b.Entity<MemberAchievement>(e =>
        {
            // Awarding the same achievement type to a member twice fails on save.
            e.HasIndex(a => new { a.MemberId, a.Type }).IsUnique();   // idempotent per member+achievement
            e.HasIndex(a => a.MemberId);
        });

        // ── Challenge (5.B.2) ─────────────────────────────────────────────────
        b.Entity<Challenge>(e =>
        {
            // Serves queries filtering on Status and then ordering or ranging by EndsAt.
            e.HasIndex(c => new { c.Status, c.EndsAt });
            // Titles are limited to 256 characters in each language.
            e.Property(c => c.TitleAr).HasMaxLength(256);
            e.Property(c => c.TitleEn).HasMaxLength(256);
        });

        // ── ChallengeParticipant (5.B.2) ──────────────────────────────────────
        b.Entity<ChallengeParticipant>(e =>
        {
            // Deleting a challenge deletes its participants.
            e.HasOne(p => p.Challenge)
             .WithMany()
             .HasForeignKey(p => p.ChallengeId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(p => new { p.ChallengeId, p.MemberId }).IsUnique();   // one row per (challenge, member)
            // Serves a member's participations filtered by status.
            e.HasIndex(p => new { p.MemberId, p.Status });
        });

        // ── ReferralCode (5.C.9) ──────────────────────────────────────────────
        b.Entity<ReferralCode>(e =>
        {
            // Code length here and ReferralCode on ReferralReward are both 16 and should stay
            // equal.
            e.HasIndex(r => r.Code).IsUnique();        // fast lookup + guarantee uniqueness
            e.HasIndex(r => r.MemberId).IsUnique();    // one code per member
            e.Property(r => r.Code).HasMaxLength(16);
        });

        // ── ReferralReward (5.C.9) ────────────────────────────────────────────
        b.Entity<ReferralReward>(e =>
        {
            // Separate indexes serve reads starting from the referrer and from the referee.
            e.HasIndex(r => r.ReferrerId);
            e.HasIndex(r => r.RefereeMemberId);
            e.HasIndex(r => new { r.RefereeMemberId, r.Status });
            // Holds the code text itself, capped at the same 16 characters as ReferralCode.Code.
            e.Property(r => r.ReferralCode).HasMaxLength(16);
        });

        // ── CloudMemberRewardPreference (5.C.10) ─────────────────────────
        b.Entity<CloudMemberRewardPreference>(e =>
        {
            // A second preference row for the same member fails on save.
            e.HasIndex(p => p.MemberId).IsUnique();   // one preference row per member
        });

        // ── CloudMemberHealthSnapshot (5.D) ──────────────
        b.Entity<CloudMemberHealthSnapshot>(e =>
        {
            // Writing a second snapshot for the same member and WeekStartDate fails on save.
            e.HasIndex(s => new { s.MemberId, s.WeekStartDate }).IsUnique(); // one snapshot per member per week
            // Serves queries that look for snapshots by RewardApplied flag and week, for example
            // those not yet rewarded.
            e.HasIndex(s => new { s.RewardApplied, s.WeekStartDate });
        });
    }
}
