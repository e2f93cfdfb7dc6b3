/*
 * Defines the cloud server's Entity Framework Core context: an Identity store whose users and
 * roles use Guid keys, plus a DbSet for each gym, licensing, wallet, pricing and tenant entity.
 * Each private Configure method takes a ModelBuilder and registers keys, indexes, foreign keys,
 * defaults and constraints for one feature area. Some entities are handed to per-entity helpers of
 * the same partial class. The schema name is read from configuration at construction, and
 * SaveChangesAsync calls that pass only a token go through the cash-control save path.
 */
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace CloudServer.Data;

public partial class CloudDb : IdentityDbContext<CloudUser, CloudRole, Guid>
{
    /// <summary>
    /// Schema name read once in the constructor from the "DbSchema" setting; it is readonly, so one
    /// context instance keeps the same schema for its whole life.
    /// </summary>
    private readonly string _schema;

    /// <summary>
    /// Each set is an expression-bodied property with no setter, so every read asks the context for
    /// its set of that entity type.
    /// </summary>
    public DbSet<TenantEquipment> TenantEquipment => Set<TenantEquipment>();
    public DbSet<TenantMaintenanceEvent> TenantMaintenanceEvents => Set<TenantMaintenanceEvent>();
    public DbSet<TenantRecurringExpense> TenantRecurringExpenses => Set<TenantRecurringExpense>();
    public DbSet<TenantRecurringExpenseOccurrence> TenantRecurringExpenseOccurrences => Set<TenantRecurringExpenseOccurrence>();
    public DbSet<TenantSupportTicket> TenantSupportTickets => Set<TenantSupportTicket>();
    public DbSet<TenantSupportMessage> TenantSupportMessages => Set<TenantSupportMessage>();

    /// <summary>
    /// Registers the administration entities; TenantMaintenanceEvent is the only one that gets a
    /// rule beyond its helper.
    /// </summary>
    private void ConfigureAdministration(ModelBuilder b) {
        b.Entity<TenantEquipment>(ConfigureEquipment);
        b.Entity<TenantMaintenanceEvent>(e =>
        {
            ConfigureMaintenanceEvent(e);
            // The column name is double-quoted because PostgreSQL folds unquoted identifiers to
            // lower case; with the constraint, saving an event with Cost -5 is rejected by the
            // database instead of being stored.
            e.HasCheckConstraint("CK_TenantMaintenanceEvent_Cost", "\"Cost\" >= 0");
        });
        b.Entity<TenantRecurringExpense>(ConfigureRecurringExpense);
        b.Entity<TenantRecurringExpenseOccurrence>(ConfigureRecurringExpenseOccurrence);
        b.Entity<TenantSupportTicket>(ConfigureSupportTicket);
        b.Entity<TenantSupportMessage>(ConfigureSupportMessage);
    }

    public DbSet<TenantMembershipAccessBranch> TenantMembershipAccessBranches => Set<TenantMembershipAccessBranch>();

    /// <summary>
    /// Maps which branches a membership may use, and links memberships, attendance logs and gate
    /// events to GymBranch rows.
    /// </summary>
    private void ConfigureBranchAccess(ModelBuilder b)
    {
        b.Entity<TenantMembershipAccessBranch>(e =>
        {
            // The composite key lets a branch appear at most once per membership, so adding the
            // same membership and branch pair twice fails.
            e.HasKey(x => new { x.MembershipId, x.BranchId });
            // Suits lookups of all access rows for one branch within one gym.
            e.HasIndex(x => new { x.GymId, x.BranchId });
            // Deleting a membership removes its branch access rows with it.
            e.HasOne<TenantMembership>().WithMany()
                .HasForeignKey(x => x.MembershipId)
                .OnDelete(DeleteBehavior.Cascade);
            // Restrict means a branch cannot be deleted while any access row still names it.
            e.HasOne<GymBranch>().WithMany()
                .HasForeignKey(x => x.BranchId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // With the database default, a new membership whose AccessMode is null is stored as
        // "Home"; values longer than 32 characters do not fit the column.
        b.Entity<TenantMembership>().Property(x => x.AccessMode).HasMaxLength(32).HasDefaultValue("Home");
        // EF treats 0 as unset for this int, so inserting a membership with AccessVersion 0 omits
        // the column and the row is stored with 1.
        b.Entity<TenantMembership>().Property(x => x.AccessVersion).HasDefaultValue(1);
        // Restrict on each of these branch links means a branch still used as a home branch or
        // visit branch cannot be deleted.
        b.Entity<TenantMembership>().HasOne<GymBranch>().WithMany()
            .HasForeignKey(x => x.AccessHomeBranchId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<TenantAttendanceLog>().HasOne<GymBranch>().WithMany()
            .HasForeignKey(x => x.VisitBranchId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<TenantGateEvent>().HasOne<GymBranch>().WithMany()
            .HasForeignKey(x => x.VisitBranchId).OnDelete(DeleteBehavior.Restrict);
    }

    /// <summary>
    /// Only the overload that takes just a token is redirected here; it passes that same token
    /// straight to SaveChangesWithCashControlAsync.
    /// </summary>
    public override Task<int> SaveChangesAsync(
        CancellationToken cancellationToken = default) => SaveChangesWithCashControlAsync(cancellationToken);

    public DbSet<TenantCommissionPolicy> TenantCommissionPolicies => Set<TenantCommissionPolicy>();
    public DbSet<TenantCommissionEntry> TenantCommissionEntries => Set<TenantCommissionEntry>();
    public DbSet<TenantCommissionSettlement> TenantCommissionSettlements => Set<TenantCommissionSettlement>();

    /// <summary>
    /// Registers commission policies, entries, settlements and claims.
    /// </summary>
    private void ConfigureCommissions(ModelBuilder b)
    {
        b.Entity<TenantCommissionPolicy>(e =>
        {
            e.HasIndex(p => new { p.GymId, p.TrainerId }).IsUnique();   // one policy per trainer per gym
            // Precision 5 with scale 2 holds values up to 999.99, so PostgreSQL numeric rounding
            // stores 12.345 as 12.35, and 1000 does not fit.
            e.Property(p => p.Percentage).HasPrecision(5, 2);
            // A trainer that still has a policy cannot be deleted.
            e.HasOne<TenantTrainer>().WithMany()
                .HasForeignKey(p => p.TrainerId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<TenantCommissionEntry>(e => ConfigureCommissionEntry(e));
        b.Entity<TenantCommissionSettlement>(e => ConfigureCommissionSettlement(e));
        // Claims get an index on gym and creation time on top of their helper configuration,
        // suiting queries that filter one gym's claims by creation time.
        b.Entity<TenantCommissionClaim>(e => { ConfigureCommissionClaim(e); e.HasIndex(c => new { c.GymId, c.CreatedAt }); });
    }

    /// <summary>
    /// Evaluated on every read, so it reflects CurrentUser at the moment of access rather than when
    /// the context was built.
    /// </summary>
    public Guid? OperatorBranch => CurrentUser.OperatorBranch();

    /// <summary>
    /// A missing DbSchema key makes the schema fall back to "cloud"; any configured value is used
    /// exactly as given.
    /// </summary>
    public CloudDb(DbContextOptions<CloudDb> options, IConfiguration cfg)
        : base(options)
    {
        _schema = cfg["DbSchema"] ?? "cloud";
    }

    /// <summary>
    /// Platform-level sets for gyms, subscriptions, billing, activation, installations, licensing
    /// and synced logs, apart from the tenant-scoped sets further down.
    /// </summary>
    public DbSet<Gym> Gyms => Set<Gym>();
    public DbSet<GymBranch> GymBranches => Set<GymBranch>();
    public DbSet<GymPhoto> GymPhotos => Set<GymPhoto>();
    public DbSet<GymWeeklyHours> GymWeeklyHours => Set<GymWeeklyHours>();
    public DbSet<GymReview> GymReviews => Set<GymReview>();
    public DbSet<SubscriptionPlan> SubscriptionPlans => Set<SubscriptionPlan>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<PaymentRequest> PaymentRequests => Set<PaymentRequest>();
    public DbSet<ActivationCode> ActivationCodes => Set<ActivationCode>();
    public DbSet<Installation> Installations => Set<Installation>();
    public DbSet<InstallationDevice> InstallationDevices => Set<InstallationDevice>();
    public DbSet<InstallationValidation> InstallationValidations => Set<InstallationValidation>();
    public DbSet<LicenseToken> LicenseTokens => Set<LicenseToken>();
    public DbSet<LicenseEvent> LicenseEvents => Set<LicenseEvent>();
    public DbSet<CloudMember> CloudMembers => Set<CloudMember>();
    public DbSet<CloudAttendanceLog> CloudAttendanceLogs => Set<CloudAttendanceLog>();
    public DbSet<CloudAccessLog> CloudAccessLogs => Set<CloudAccessLog>();
    public DbSet<CloudDeviceLog> CloudDeviceLogs => Set<CloudDeviceLog>();
    public DbSet<SyncBatch> SyncBatches => Set<SyncBatch>();
    public DbSet<SyncQueueItem> SyncQueueItems => Set<SyncQueueItem>();

    /// <summary>
    /// Notifications for gym owners and for super administrators are kept in separate tables.
    /// </summary>
    public DbSet<OwnerNotification> OwnerNotifications => Set<OwnerNotification>();
    public DbSet<SuperAdminNotification> SuperAdminNotifications => Set<SuperAdminNotification>();

    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    public DbSet<CloudSystemSetting> SystemSettings => Set<CloudSystemSetting>();
    public DbSet<UserFeaturePermission> UserFeaturePermissions => Set<UserFeaturePermission>();

    // Wallet / Credits
    public DbSet<CloudWallet> Wallets => Set<CloudWallet>();
    public DbSet<CloudWalletTransaction> WalletTransactions => Set<CloudWalletTransaction>();
    public DbSet<CloudCreditPackage> CreditPackages => Set<CloudCreditPackage>();
    public DbSet<CloudCreditPurchase> CreditPurchases => Set<CloudCreditPurchase>();
    public DbSet<CloudGymAccessPricing> GymAccessPricings => Set<CloudGymAccessPricing>();
    public DbSet<CloudDayPass> DayPasses => Set<CloudDayPass>();
    public DbSet<RechargeVoucher> RechargeVouchers => Set<RechargeVoucher>();
    public DbSet<RechargeRequest> RechargeRequests => Set<RechargeRequest>();
    public DbSet<CreditServicePricing> CreditServicePricings => Set<CreditServicePricing>();
    public DbSet<GymPayout> GymPayouts => Set<GymPayout>();

    // Peak / Off-Peak pricing
    public DbSet<PeakPricingOverride> PeakPricingOverrides => Set<PeakPricingOverride>();
    public DbSet<AutoPeakPricingConfig> AutoPeakPricingConfigs => Set<AutoPeakPricingConfig>();
    public DbSet<PricingAuditLog> PricingAuditLogs => Set<PricingAuditLog>();

    // Tenant-scoped
    public DbSet<TenantGymMember> TenantMembers => Set<TenantGymMember>();
    public DbSet<TenantLead> TenantLeads => Set<TenantLead>();
    public DbSet<TenantLeadActivity> TenantLeadActivities => Set<TenantLeadActivity>();
    public DbSet<TenantGateEvent> TenantGateEvents => Set<TenantGateEvent>();
    public DbSet<TenantGateCheckpoint> TenantGateCheckpoints => Set<TenantGateCheckpoint>();
    public DbSet<TenantPlan> TenantPlans => Set<TenantPlan>();
    public DbSet<TenantMembership> TenantMemberships => Set<TenantMembership>();
    public DbSet<TenantPayment> TenantPayments => Set<TenantPayment>();
    public DbSet<TenantAttendanceLog> TenantAttendanceLogs => Set<TenantAttendanceLog>();
    public DbSet<TenantClassSession> TenantClassSessions => Set<TenantClassSession>();
    public DbSet<TenantClassBooking> TenantClassBookings => Set<TenantClassBooking>();
    public DbSet<TenantSettings> TenantSettings => Set<TenantSettings>();
    public DbSet<TenantReceiptCounter> TenantReceiptCounters => Set<TenantReceiptCounter>();
    public DbSet<TenantWorkoutProgram> TenantWorkoutPrograms => Set<TenantWorkoutProgram>();
    public DbSet<TenantTrainer> TenantTrainers => Set<TenantTrainer>();
    public DbSet<TenantTrainingPackage> TenantTrainingPackages => Set<TenantTrainingPackage>();
    public DbSet<TenantTrainingSession> TenantTrainingSessions => Set<TenantTrainingSession>();
    public DbSet<TenantProductCategory> TenantProductCategories => Set<TenantProductCategory>();
    public DbSet<TenantProduct> TenantProducts => Set<TenantProduct>();
    public DbSet<TenantSaleRefund> TenantSaleRefunds => Set<TenantSaleRefund>();
    public DbSet<TenantSale> TenantSales => Set<TenantSale>();
    public DbSet<TenantExpenseCategory> TenantExpenseCategories => Set<TenantExpenseCategory>();
    public DbSet<TenantExpense> TenantExpenses => Set<TenantExpense>();
    public DbSet<TenantCashShift> TenantCashShifts => Set<TenantCashShift>();
    public DbSet<TenantCashMovement> TenantCashMovements => Set<TenantCashMovement>();
    /// <summary>
    /// TenantCommissionClaim is configured in ConfigureCommissions even though its set is declared
    /// here instead of with the other commission sets.
    /// </summary>
    public DbSet<TenantCommissionClaim> TenantCommissionClaims => Set<TenantCommissionClaim>();
    public DbSet<MemberAchievement> MemberAchievements => Set<MemberAchievement>();
    public DbSet<Challenge> Challenges => Set<Challenge>();
    public DbSet<ChallengeParticipant> ChallengeParticipants => Set<ChallengeParticipant>();
    public DbSet<ReferralCode> ReferralCodes => Set<ReferralCode>();
    public DbSet<ReferralReward> ReferralRewards => Set<ReferralReward>();
    public DbSet<CloudMemberRewardPreference> MemberRewardPreferences => Set<CloudMemberRewardPreference>();
    public DbSet<CloudMemberHealthSnapshot> MemberHealthSnapshots => Set<CloudMemberHealthSnapshot>();
}
