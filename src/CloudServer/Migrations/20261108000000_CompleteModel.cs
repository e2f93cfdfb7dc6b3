/*
 * Up and Down each send a single raw SQL batch through migrationBuilder.Sql, so EF's column and
 * index builders are not used here. The DbContext and Migration attributes tie the class to
 * CloudDb and give the migration id. Each batch points search_path at the cloud schema first, so
 * its unquoted table names resolve there, and resets the path at the end. Up replaces the primary
 * and foreign key names with the PK_/FK_ form, creates tables, strips column defaults, adds
 * columns, and then adds keys, foreign keys, checks and indexes, in that order. Down reverses
 * these steps and restores the earlier defaults, column types and constraint names.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// Brings the schema the earlier migrations leave to exactly the model CloudDb maps: the tables no earlier
    /// migration creates, and the keys, indexes, foreign keys, checks, types and defaults the model gives.
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20261108000000_CompleteModel")]
    public partial class CompleteModel : Migration
    {
        /// <summary>
        /// The order of steps matters. GymPhotos_pkey and GymWeeklyHours_pkey are dropped before
        /// PK_GymPhotos and PK_GymWeeklyHours are added, because a table holds only one primary
        /// key. The new tables are created without keys and get them later. Each NOT NULL column
        /// added to an existing table gets a temporary default so old rows are filled, and that
        /// default is then removed. For example, an existing GymAccessPricings row ends with
        /// DayPassValidHours 24, DayPassEntryCount 0 and IsActive true, but later inserts must
        /// supply all three. Once the Id and CreatedAt defaults are dropped, the database stops
        /// generating the gen_random_uuid() and now() values that Down restores, so inserts must
        /// supply them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SET LOCAL lasts only until the current transaction ends. The closing SET LOCAL
            // search_path TO DEFAULT returns any later statements in that transaction to the
            // normal path. Foreign key targets are written as cloud."Gyms" and so do not depend on
            // the path. Each added foreign key, check or unique index is tested against existing
            // rows, and a row that violates it makes that statement fail. For example, a
            // TenantBranchStocks Quantity of -1 or 1000001 breaks the 0 to 1000000 check. The
            // TenantMembershipAccessBranches BranchId key comes back as RESTRICT, so deleting a
            // branch still listed there now fails instead of cascading.
            migrationBuilder.Sql(@"
SET LOCAL search_path = cloud, pg_catalog;

ALTER TABLE ""GymPhotos""
	DROP CONSTRAINT ""GymPhotos_pkey"";

ALTER TABLE ""GymWeeklyHours""
	DROP CONSTRAINT ""GymWeeklyHours_pkey"";

ALTER TABLE ""ChallengeParticipants""
	DROP CONSTRAINT ""ChallengeParticipants_ChallengeId_fkey"";

ALTER TABLE ""TenantMembershipAccessBranches""
	DROP CONSTRAINT ""FK_TenantMembershipAccessBranches_GymBranches_BranchId"";

CREATE TABLE ""AutoPeakPricingConfigs"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""IsEnabled"" boolean NOT NULL,
	""OccupancyThreshold"" integer NOT NULL,
	""PriceMultiplier"" numeric NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""CloudMemberSubscriptions"" (
	""Id"" uuid NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""CreditServicePricings"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""ServiceCode"" character varying(64) NOT NULL,
	""NameAr"" character varying(128),
	""NameEn"" character varying(128),
	""CreditsPerSession"" bigint NOT NULL,
	""EffectiveFrom"" timestamp with time zone,
	""EffectiveTo"" timestamp with time zone,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""GymPayouts"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""PeriodStart"" timestamp with time zone NOT NULL,
	""PeriodEnd"" timestamp with time zone NOT NULL,
	""CreditsConsumed"" bigint NOT NULL,
	""EntryCount"" integer NOT NULL,
	""HostPayoutPercent"" integer NOT NULL,
	""GrossCredits"" bigint NOT NULL,
	""CommissionCredits"" bigint NOT NULL,
	""NetCredits"" bigint NOT NULL,
	""Status"" integer NOT NULL,
	""PaidAt"" timestamp with time zone,
	""PaidByUserId"" text,
	""Notes"" text,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""GymReviews"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""MemberId"" uuid NOT NULL,
	""AuthorName"" character varying(256),
	""AuthorImageUrl"" character varying(1024),
	""Comment"" text,
	""IsApproved"" boolean NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""PeakPricingOverrides"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""IsActive"" boolean NOT NULL,
	""ActivatedAt"" timestamp with time zone NOT NULL,
	""DeactivatedAt"" timestamp with time zone,
	""Multiplier"" numeric NOT NULL,
	""OccupancyAtActivation"" integer NOT NULL,
	""ThresholdSnapshot"" integer NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""PricingAuditLogs"" (
	""Id"" uuid NOT NULL,
	""GymId"" uuid NOT NULL,
	""MemberId"" uuid NOT NULL,
	""BaseCost"" bigint NOT NULL,
	""RuleName"" text NOT NULL,
	""Multiplier"" numeric NOT NULL,
	""FinalCost"" bigint NOT NULL,
	""WalletTransactionId"" text,
	""AccessAt"" timestamp with time zone NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""RechargeRequests"" (
	""Id"" uuid NOT NULL,
	""MemberId"" uuid NOT NULL,
	""WalletId"" uuid NOT NULL,
	""PaymentMethod"" character varying(32) NOT NULL,
	""Credits"" bigint NOT NULL,
	""AmountIqd"" numeric(18,2) NOT NULL,
	""Status"" integer NOT NULL,
	""Reference"" text,
	""IdempotencyKey"" text,
	""ReviewNotes"" text,
	""ReviewedAt"" timestamp with time zone,
	""WalletTransactionId"" uuid,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""StockCountItems"" (
	""Id"" uuid NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""StockCounts"" (
	""Id"" uuid NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

CREATE TABLE ""TenantScanIntents"" (
	""Id"" uuid NOT NULL,
	""CreatedAt"" timestamp with time zone NOT NULL,
	""UpdatedAt"" timestamp with time zone,
	""DeletedAt"" timestamp with time zone,
	""IsDeleted"" boolean NOT NULL
);

ALTER TABLE ""ChallengeParticipants""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""Progress"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""Challenges""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""TitleAr"" DROP DEFAULT,
	ALTER COLUMN ""TitleEn"" DROP DEFAULT,
	ALTER COLUMN ""GoalType"" DROP DEFAULT,
	ALTER COLUMN ""TargetCount"" DROP DEFAULT,
	ALTER COLUMN ""RewardCredits"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""CreditPackages""
	ALTER COLUMN ""BonusCredits"" DROP DEFAULT,
	ALTER COLUMN ""IsActive"" DROP DEFAULT,
	ALTER COLUMN ""IsFeatured"" DROP DEFAULT,
	ALTER COLUMN ""SortOrder"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""CreditPurchases""
	ALTER COLUMN ""PaymentMethod"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""DayPasses""
	ALTER COLUMN ""PurchasedAt"" DROP DEFAULT,
	ALTER COLUMN ""EntryCount"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""GymAccessPricings""
	ADD COLUMN ""Timezone"" text,
	ADD COLUMN ""DayPassValidHours"" integer NOT NULL DEFAULT 24,
	ADD COLUMN ""DayPassEntryCount"" integer NOT NULL DEFAULT 0,
	ADD COLUMN ""IsActive"" boolean NOT NULL DEFAULT true,
	ALTER COLUMN ""CreditsPerEntry"" DROP DEFAULT,
	ALTER COLUMN ""AllowsNetworkAccess"" DROP DEFAULT,
	ALTER COLUMN ""HostPayoutPercent"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""GymAccessPricings""
	ALTER COLUMN ""DayPassValidHours"" DROP DEFAULT,
	ALTER COLUMN ""DayPassEntryCount"" DROP DEFAULT,
	ALTER COLUMN ""IsActive"" DROP DEFAULT;

ALTER TABLE ""GymPhotos""
	ALTER COLUMN ""SortOrder"" DROP DEFAULT,
	ALTER COLUMN ""IsPrimary"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""GymWeeklyHours""
	ALTER COLUMN ""IsClosed"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""Gyms""
	ALTER COLUMN ""GenderPolicy"" DROP DEFAULT,
	ALTER COLUMN ""IsPubliclyListed"" DROP DEFAULT;

ALTER TABLE ""MemberAchievements""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""UnlockedAt"" DROP DEFAULT,
	ALTER COLUMN ""CreditsAwarded"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""MemberHealthSnapshots""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""StepCount"" DROP DEFAULT,
	ALTER COLUMN ""Source"" TYPE text USING ""Source""::text /* TYPE change - table: MemberHealthSnapshots original: character varying(64) new: text */,
	ALTER COLUMN ""RewardApplied"" DROP DEFAULT,
	ALTER COLUMN ""CreditsAwarded"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""MemberRewardPreferences""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""LeaderboardOptIn"" DROP DEFAULT,
	ALTER COLUMN ""ActivityRewardsOptIn"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""PaymentRequests""
	ALTER COLUMN ""ProofFileName"" TYPE text USING ""ProofFileName""::text /* TYPE change - table: PaymentRequests original: character varying(512) new: text */,
	ALTER COLUMN ""ProofContentType"" TYPE text USING ""ProofContentType""::text /* TYPE change - table: PaymentRequests original: character varying(256) new: text */;

ALTER TABLE ""ReferralCodes""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""TimesUsed"" DROP DEFAULT,
	ALTER COLUMN ""TimesConverted"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""ReferralRewards""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""ReferrerCreditsAwarded"" DROP DEFAULT,
	ALTER COLUMN ""RefereeCreditsAwarded"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""Subscriptions""
	ALTER COLUMN ""IsTrial"" DROP DEFAULT;

ALTER TABLE ""TenantAttendanceLogs""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""CheckedInAt"" DROP DEFAULT,
	ALTER COLUMN ""Source"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantClassBookings""
	ADD COLUMN ""AttendedAtUtc"" timestamp with time zone,
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantClassSessions""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""DurationMinutes"" DROP DEFAULT,
	ALTER COLUMN ""Capacity"" DROP DEFAULT,
	ALTER COLUMN ""CurrentBookings"" DROP DEFAULT,
	ALTER COLUMN ""IsCancelled"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantGymMembers""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantMemberships""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""TotalAmount"" DROP DEFAULT,
	ALTER COLUMN ""AmountPaid"" DROP DEFAULT,
	ALTER COLUMN ""Currency"" DROP DEFAULT,
	ALTER COLUMN ""Status"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantPayments""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""Amount"" DROP DEFAULT,
	ALTER COLUMN ""Currency"" DROP DEFAULT,
	ALTER COLUMN ""Method"" DROP DEFAULT,
	ALTER COLUMN ""ReceiptNumber"" DROP DEFAULT,
	ALTER COLUMN ""PaidAt"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantPlans""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""DurationDays"" DROP DEFAULT,
	ALTER COLUMN ""Price"" DROP DEFAULT,
	ALTER COLUMN ""Currency"" DROP DEFAULT,
	ALTER COLUMN ""IsActive"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""TenantSettings""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""UserFeaturePermissions""
	ALTER COLUMN ""Id"" DROP DEFAULT,
	ALTER COLUMN ""GrantedAt"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""WalletTransactions""
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""Wallets""
	ADD COLUMN ""PaidCredits"" bigint NOT NULL DEFAULT 0,
	ADD COLUMN ""FreeCredits"" bigint NOT NULL DEFAULT 0,
	ADD COLUMN ""FreeCreditsExpiresAt"" timestamp with time zone,
	ALTER COLUMN ""BalanceCredits"" DROP DEFAULT,
	ALTER COLUMN ""LifetimeEarnedCredits"" DROP DEFAULT,
	ALTER COLUMN ""LifetimeSpentCredits"" DROP DEFAULT,
	ALTER COLUMN ""Currency"" DROP DEFAULT,
	ALTER COLUMN ""CreatedAt"" DROP DEFAULT,
	ALTER COLUMN ""IsDeleted"" DROP DEFAULT;

ALTER TABLE ""Wallets""
	ALTER COLUMN ""PaidCredits"" DROP DEFAULT,
	ALTER COLUMN ""FreeCredits"" DROP DEFAULT;

ALTER TABLE ""AutoPeakPricingConfigs""
	ADD CONSTRAINT ""PK_AutoPeakPricingConfigs"" PRIMARY KEY (""Id"");

ALTER TABLE ""CloudMemberSubscriptions""
	ADD CONSTRAINT ""PK_CloudMemberSubscriptions"" PRIMARY KEY (""Id"");

ALTER TABLE ""CreditServicePricings""
	ADD CONSTRAINT ""PK_CreditServicePricings"" PRIMARY KEY (""Id"");

ALTER TABLE ""GymPayouts""
	ADD CONSTRAINT ""PK_GymPayouts"" PRIMARY KEY (""Id"");

ALTER TABLE ""GymPhotos""
	ADD CONSTRAINT ""PK_GymPhotos"" PRIMARY KEY (""Id"");

ALTER TABLE ""GymReviews""
	ADD CONSTRAINT ""PK_GymReviews"" PRIMARY KEY (""Id"");

ALTER TABLE ""GymWeeklyHours""
	ADD CONSTRAINT ""PK_GymWeeklyHours"" PRIMARY KEY (""Id"");

ALTER TABLE ""PeakPricingOverrides""
	ADD CONSTRAINT ""PK_PeakPricingOverrides"" PRIMARY KEY (""Id"");

ALTER TABLE ""PricingAuditLogs""
	ADD CONSTRAINT ""PK_PricingAuditLogs"" PRIMARY KEY (""Id"");

ALTER TABLE ""RechargeRequests""
	ADD CONSTRAINT ""PK_RechargeRequests"" PRIMARY KEY (""Id"");

ALTER TABLE ""StockCountItems""
	ADD CONSTRAINT ""PK_StockCountItems"" PRIMARY KEY (""Id"");

ALTER TABLE ""StockCounts""
	ADD CONSTRAINT ""PK_StockCounts"" PRIMARY KEY (""Id"");

ALTER TABLE ""TenantScanIntents""
	ADD CONSTRAINT ""PK_TenantScanIntents"" PRIMARY KEY (""Id"");

ALTER TABLE ""ActivationCodes""
	ADD CONSTRAINT ""FK_ActivationCodes_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""ActivationCodes""
	ADD CONSTRAINT ""FK_ActivationCodes_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetRoleClaims""
	ADD CONSTRAINT ""FK_AspNetRoleClaims_AspNetRoles_RoleId"" FOREIGN KEY (""RoleId"") REFERENCES cloud.""AspNetRoles""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetUserClaims""
	ADD CONSTRAINT ""FK_AspNetUserClaims_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetUserLogins""
	ADD CONSTRAINT ""FK_AspNetUserLogins_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetUserRoles""
	ADD CONSTRAINT ""FK_AspNetUserRoles_AspNetRoles_RoleId"" FOREIGN KEY (""RoleId"") REFERENCES cloud.""AspNetRoles""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetUserRoles""
	ADD CONSTRAINT ""FK_AspNetUserRoles_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""AspNetUserTokens""
	ADD CONSTRAINT ""FK_AspNetUserTokens_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""BrowserSessions""
	ADD CONSTRAINT ""FK_BrowserSessions_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""BrowserSessions""
	ADD CONSTRAINT ""FK_BrowserSessions_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"");

ALTER TABLE ""ChallengeParticipants""
	ADD CONSTRAINT ""FK_ChallengeParticipants_Challenges_ChallengeId"" FOREIGN KEY (""ChallengeId"") REFERENCES cloud.""Challenges""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""CloudMembers""
	ADD CONSTRAINT ""FK_CloudMembers_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""CreditServicePricings""
	ADD CONSTRAINT ""FK_CreditServicePricings_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""GymBranches""
	ADD CONSTRAINT ""FK_GymBranches_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""GymReviews""
	ADD CONSTRAINT ""FK_GymReviews_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""Gyms""
	ADD CONSTRAINT ""FK_Gyms_SubscriptionPlans_ActivePlanId"" FOREIGN KEY (""ActivePlanId"") REFERENCES cloud.""SubscriptionPlans""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""InstallationDevices""
	ADD CONSTRAINT ""FK_InstallationDevices_Installations_InstallationId"" FOREIGN KEY (""InstallationId"") REFERENCES cloud.""Installations""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""InstallationValidations""
	ADD CONSTRAINT ""FK_InstallationValidations_Installations_InstallationId"" FOREIGN KEY (""InstallationId"") REFERENCES cloud.""Installations""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""Installations""
	ADD CONSTRAINT ""FK_Installations_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""Installations""
	ADD CONSTRAINT ""FK_Installations_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""Installations""
	ADD CONSTRAINT ""FK_Installations_SubscriptionPlans_PlanId"" FOREIGN KEY (""PlanId"") REFERENCES cloud.""SubscriptionPlans""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""Invoices""
	ADD CONSTRAINT ""FK_Invoices_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""Invoices""
	ADD CONSTRAINT ""FK_Invoices_Subscriptions_SubscriptionId"" FOREIGN KEY (""SubscriptionId"") REFERENCES cloud.""Subscriptions""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""LicenseEvents""
	ADD CONSTRAINT ""FK_LicenseEvents_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"");

ALTER TABLE ""LicenseTokens""
	ADD CONSTRAINT ""FK_LicenseTokens_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"");

ALTER TABLE ""LicenseTokens""
	ADD CONSTRAINT ""FK_LicenseTokens_Installations_InstallationId"" FOREIGN KEY (""InstallationId"") REFERENCES cloud.""Installations""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""PaymentRequests""
	ADD CONSTRAINT ""FK_PaymentRequests_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""PaymentRequests""
	ADD CONSTRAINT ""FK_PaymentRequests_Invoices_InvoiceId"" FOREIGN KEY (""InvoiceId"") REFERENCES cloud.""Invoices""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""Subscriptions""
	ADD CONSTRAINT ""FK_Subscriptions_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""Subscriptions""
	ADD CONSTRAINT ""FK_Subscriptions_SubscriptionPlans_PlanId"" FOREIGN KEY (""PlanId"") REFERENCES cloud.""SubscriptionPlans""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""SuperAdminNotifications""
	ADD CONSTRAINT ""FK_SuperAdminNotifications_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"");

ALTER TABLE ""SyncBatches""
	ADD CONSTRAINT ""FK_SyncBatches_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"");

ALTER TABLE ""SyncBatches""
	ADD CONSTRAINT ""FK_SyncBatches_Installations_InstallationId"" FOREIGN KEY (""InstallationId"") REFERENCES cloud.""Installations""(""Id"");

ALTER TABLE ""SyncQueueItems""
	ADD CONSTRAINT ""FK_SyncQueueItems_SyncBatches_BatchId"" FOREIGN KEY (""BatchId"") REFERENCES cloud.""SyncBatches""(""Id"");

ALTER TABLE ""TenantBranchStocks""
	ADD CONSTRAINT ""CK_BranchStock_Quantity"" CHECK (((""Quantity"" >= 0) AND (""Quantity"" <= 1000000)));

ALTER TABLE ""TenantBranchStocks""
	ADD CONSTRAINT ""FK_TenantBranchStocks_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantBranchStocks""
	ADD CONSTRAINT ""FK_TenantBranchStocks_TenantProducts_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES cloud.""TenantProducts""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCashMovements""
	ADD CONSTRAINT ""FK_TenantCashMovements_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCashMovements""
	ADD CONSTRAINT ""FK_TenantCashMovements_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantCashMovements""
	ADD CONSTRAINT ""FK_TenantCashMovements_TenantCashShifts_ShiftId"" FOREIGN KEY (""ShiftId"") REFERENCES cloud.""TenantCashShifts""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCashShifts""
	ADD CONSTRAINT ""FK_TenantCashShifts_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCashShifts""
	ADD CONSTRAINT ""FK_TenantCashShifts_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantCommissionClaims""
	ADD CONSTRAINT ""FK_TenantCommissionClaims_TenantCommissionEntries_EntryId"" FOREIGN KEY (""EntryId"") REFERENCES cloud.""TenantCommissionEntries""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCommissionClaims""
	ADD CONSTRAINT ""FK_TenantCommissionClaims_TenantCommissionSettlements_Settleme~"" FOREIGN KEY (""SettlementId"") REFERENCES cloud.""TenantCommissionSettlements""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantCommissionEntries""
	ADD CONSTRAINT ""FK_TenantCommissionEntries_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantCommissionEntries""
	ADD CONSTRAINT ""FK_TenantCommissionEntries_TenantPayments_PaymentId"" FOREIGN KEY (""PaymentId"") REFERENCES cloud.""TenantPayments""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantCommissionEntries""
	ADD CONSTRAINT ""FK_TenantCommissionEntries_TenantTrainers_TrainerId"" FOREIGN KEY (""TrainerId"") REFERENCES cloud.""TenantTrainers""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantCommissionPolicies""
	ADD CONSTRAINT ""FK_TenantCommissionPolicies_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"");

ALTER TABLE ""TenantCommissionPolicies""
	ADD CONSTRAINT ""FK_TenantCommissionPolicies_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"");

ALTER TABLE ""TenantCommissionPolicies""
	ADD CONSTRAINT ""FK_TenantCommissionPolicies_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantCommissionPolicies""
	ADD CONSTRAINT ""FK_TenantCommissionPolicies_TenantTrainers_TrainerId"" FOREIGN KEY (""TrainerId"") REFERENCES cloud.""TenantTrainers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCommissionSettlements""
	ADD CONSTRAINT ""FK_TenantCommissionSettlements_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCommissionSettlements""
	ADD CONSTRAINT ""FK_TenantCommissionSettlements_TenantExpenses_ExpenseId"" FOREIGN KEY (""ExpenseId"") REFERENCES cloud.""TenantExpenses""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCommissionSettlements""
	ADD CONSTRAINT ""FK_TenantCommissionSettlements_TenantTrainers_TrainerId"" FOREIGN KEY (""TrainerId"") REFERENCES cloud.""TenantTrainers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantCommunicationConsents""
	ADD CONSTRAINT ""FK_TenantCommunicationConsents_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantExpenseCategories""
	ADD CONSTRAINT ""FK_TenantExpenseCategories_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantExpenses""
	ADD CONSTRAINT ""FK_TenantExpenses_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantExpenses""
	ADD CONSTRAINT ""FK_TenantExpenses_TenantExpenseCategories_CategoryId"" FOREIGN KEY (""CategoryId"") REFERENCES cloud.""TenantExpenseCategories""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantGymMembers""
	ADD CONSTRAINT ""FK_TenantGymMembers_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantInventoryConfigs""
	ADD CONSTRAINT ""FK_TenantInventoryConfigs_GymBranches_OpeningBranchId"" FOREIGN KEY (""OpeningBranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantMaintenanceEvents""
	ADD CONSTRAINT ""CK_TenantMaintenanceEvent_Cost"" CHECK ((""Cost"" >= (0)::numeric));

ALTER TABLE ""TenantMaintenanceEvents""
	ADD CONSTRAINT ""FK_TenantMaintenanceEvents_TenantEquipment_EquipmentId"" FOREIGN KEY (""EquipmentId"") REFERENCES cloud.""TenantEquipment""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantMaintenanceEvents""
	ADD CONSTRAINT ""FK_TenantMaintenanceEvents_TenantExpenses_ExpenseId"" FOREIGN KEY (""ExpenseId"") REFERENCES cloud.""TenantExpenses""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantMemberAccounts""
	ADD CONSTRAINT ""FK_TenantMemberAccounts_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantMemberFollowUps""
	ADD CONSTRAINT ""FK_TenantMemberFollowUps_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantMemberSessions""
	ADD CONSTRAINT ""FK_TenantMemberSessions_TenantMemberAccounts_AccountId"" FOREIGN KEY (""AccountId"") REFERENCES cloud.""TenantMemberAccounts""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantMembershipAccessBranches""
	ADD CONSTRAINT ""FK_TenantMembershipAccessBranches_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantMembershipAccessBranches""
	ADD CONSTRAINT ""FK_TenantMembershipAccessBranches_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantMembershipAccessBranches""
	ADD CONSTRAINT ""FK_TenantMembershipAccessBranches_TenantMemberships_Membership~"" FOREIGN KEY (""MembershipId"") REFERENCES cloud.""TenantMemberships""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantMessageTemplates""
	ADD CONSTRAINT ""FK_TenantMessageTemplates_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantOutboundMessages""
	ADD CONSTRAINT ""FK_TenantOutboundMessages_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantOutboundMessages""
	ADD CONSTRAINT ""FK_TenantOutboundMessages_TenantMessageTemplates_TemplateId"" FOREIGN KEY (""TemplateId"") REFERENCES cloud.""TenantMessageTemplates""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantPayments""
	ADD CONSTRAINT ""FK_TenantPayments_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantPayments""
	ADD CONSTRAINT ""FK_TenantPayments_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantProductCategories""
	ADD CONSTRAINT ""FK_TenantProductCategories_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantProducts""
	ADD CONSTRAINT ""FK_TenantProducts_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantProducts""
	ADD CONSTRAINT ""FK_TenantProducts_TenantProductCategories_CategoryId"" FOREIGN KEY (""CategoryId"") REFERENCES cloud.""TenantProductCategories""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantPurchases""
	ADD CONSTRAINT ""FK_TenantPurchases_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantPurchases""
	ADD CONSTRAINT ""FK_TenantPurchases_TenantSuppliers_SupplierId"" FOREIGN KEY (""SupplierId"") REFERENCES cloud.""TenantSuppliers""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantRecurringExpenseOccurrences""
	ADD CONSTRAINT ""FK_TenantRecurringExpenseOccurrences_TenantExpenses_ExpenseId"" FOREIGN KEY (""ExpenseId"") REFERENCES cloud.""TenantExpenses""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantRecurringExpenseOccurrences""
	ADD CONSTRAINT ""FK_TenantRecurringExpenseOccurrences_TenantRecurringExpenses_R~"" FOREIGN KEY (""RuleId"") REFERENCES cloud.""TenantRecurringExpenses""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantSaleRefunds""
	ADD CONSTRAINT ""FK_TenantSaleRefunds_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantSaleRefunds""
	ADD CONSTRAINT ""FK_TenantSaleRefunds_TenantSales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES cloud.""TenantSales""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantSales""
	ADD CONSTRAINT ""FK_TenantSales_GymBranches_StockBranchId"" FOREIGN KEY (""StockBranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantSales""
	ADD CONSTRAINT ""FK_TenantSales_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantStockMovements""
	ADD CONSTRAINT ""FK_TenantStockMovements_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantStockMovements""
	ADD CONSTRAINT ""FK_TenantStockMovements_TenantProducts_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES cloud.""TenantProducts""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantStockOperations""
	ADD CONSTRAINT ""FK_TenantStockOperations_GymBranches_FromBranchId"" FOREIGN KEY (""FromBranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantStockOperations""
	ADD CONSTRAINT ""FK_TenantStockOperations_GymBranches_ToBranchId"" FOREIGN KEY (""ToBranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantStockOperations""
	ADD CONSTRAINT ""FK_TenantStockOperations_TenantProducts_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES cloud.""TenantProducts""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantStockOperations""
	ADD CONSTRAINT ""FK_TenantStockOperations_TenantStockOperations_ReversalOfId"" FOREIGN KEY (""ReversalOfId"") REFERENCES cloud.""TenantStockOperations""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantSupplierPayments""
	ADD CONSTRAINT ""FK_TenantSupplierPayments_TenantExpenses_ExpenseId"" FOREIGN KEY (""ExpenseId"") REFERENCES cloud.""TenantExpenses""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantSupplierPayments""
	ADD CONSTRAINT ""FK_TenantSupplierPayments_TenantPurchases_PurchaseId"" FOREIGN KEY (""PurchaseId"") REFERENCES cloud.""TenantPurchases""(""Id"") ON DELETE SET NULL;

ALTER TABLE ""TenantSuppliers""
	ADD CONSTRAINT ""FK_TenantSuppliers_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantSupportMessages""
	ADD CONSTRAINT ""FK_TenantSupportMessages_TenantSupportTickets_TicketId"" FOREIGN KEY (""TicketId"") REFERENCES cloud.""TenantSupportTickets""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantTrainers""
	ADD CONSTRAINT ""FK_TenantTrainers_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantTrainingPackages""
	ADD CONSTRAINT ""FK_TenantTrainingPackages_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantTrainingPackages""
	ADD CONSTRAINT ""FK_TenantTrainingPackages_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantTrainingPackages""
	ADD CONSTRAINT ""FK_TenantTrainingPackages_TenantMemberships_MembershipId"" FOREIGN KEY (""MembershipId"") REFERENCES cloud.""TenantMemberships""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantTrainingPackages""
	ADD CONSTRAINT ""FK_TenantTrainingPackages_TenantTrainers_TrainerId"" FOREIGN KEY (""TrainerId"") REFERENCES cloud.""TenantTrainers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantTrainingSessions""
	ADD CONSTRAINT ""FK_TenantTrainingSessions_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantTrainingSessions""
	ADD CONSTRAINT ""FK_TenantTrainingSessions_TenantMemberships_MembershipId"" FOREIGN KEY (""MembershipId"") REFERENCES cloud.""TenantMemberships""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantTrainingSessions""
	ADD CONSTRAINT ""FK_TenantTrainingSessions_TenantTrainingPackages_PackageId"" FOREIGN KEY (""PackageId"") REFERENCES cloud.""TenantTrainingPackages""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantWorkoutPrograms""
	ADD CONSTRAINT ""FK_TenantWorkoutPrograms_Gyms_GymId"" FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantWorkoutPrograms""
	ADD CONSTRAINT ""FK_TenantWorkoutPrograms_TenantGymMembers_MemberId"" FOREIGN KEY (""MemberId"") REFERENCES cloud.""TenantGymMembers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""TenantWorkoutPrograms""
	ADD CONSTRAINT ""FK_TenantWorkoutPrograms_TenantTrainers_TrainerId"" FOREIGN KEY (""TrainerId"") REFERENCES cloud.""TenantTrainers""(""Id"") ON DELETE RESTRICT;

ALTER TABLE ""UserFeaturePermissions""
	ADD CONSTRAINT ""FK_UserFeaturePermissions_AspNetUsers_UserId"" FOREIGN KEY (""UserId"") REFERENCES cloud.""AspNetUsers""(""Id"") ON DELETE CASCADE;

CREATE INDEX ""IX_ActivationCodes_BranchId"" ON ""ActivationCodes"" USING btree (""BranchId"");

CREATE UNIQUE INDEX ""IX_ActivationCodes_Code"" ON ""ActivationCodes"" USING btree (""Code"");

CREATE INDEX ""IX_ActivationCodes_GymId"" ON ""ActivationCodes"" USING btree (""GymId"");

CREATE INDEX ""IX_AspNetRoleClaims_RoleId"" ON ""AspNetRoleClaims"" USING btree (""RoleId"");

CREATE UNIQUE INDEX ""RoleNameIndex"" ON ""AspNetRoles"" USING btree (""NormalizedName"");

CREATE INDEX ""IX_AspNetUserClaims_UserId"" ON ""AspNetUserClaims"" USING btree (""UserId"");

CREATE INDEX ""IX_AspNetUserLogins_UserId"" ON ""AspNetUserLogins"" USING btree (""UserId"");

CREATE INDEX ""IX_AspNetUserRoles_RoleId"" ON ""AspNetUserRoles"" USING btree (""RoleId"");

CREATE INDEX ""EmailIndex"" ON ""AspNetUsers"" USING btree (""NormalizedEmail"");

CREATE INDEX ""IX_AspNetUsers_GymId_Email"" ON ""AspNetUsers"" USING btree (""GymId"", ""Email"");

CREATE UNIQUE INDEX ""UserNameIndex"" ON ""AspNetUsers"" USING btree (""NormalizedUserName"");

CREATE INDEX ""IX_AuditLogs_GymId_CreatedAt"" ON ""AuditLogs"" USING btree (""GymId"", ""CreatedAt"");

CREATE INDEX ""IX_BrowserSessions_GymId"" ON ""BrowserSessions"" USING btree (""GymId"");

CREATE INDEX ""IX_BrowserSessions_UserId_ExpiresAt"" ON ""BrowserSessions"" USING btree (""UserId"", ""ExpiresAt"");

CREATE INDEX ""IX_CloudAccessLogs_GymId_InstallationId_At"" ON ""CloudAccessLogs"" USING btree (""GymId"", ""InstallationId"", ""At"");

CREATE INDEX ""IX_CloudAttendanceLogs_CloudMemberId_CheckInTime"" ON ""CloudAttendanceLogs"" USING btree (""CloudMemberId"", ""CheckInTime"");

CREATE INDEX ""IX_CloudDeviceLogs_InstallationId_At"" ON ""CloudDeviceLogs"" USING btree (""InstallationId"", ""At"");

CREATE INDEX ""IX_CloudMembers_GymId_PhoneNumber"" ON ""CloudMembers"" USING btree (""GymId"", ""PhoneNumber"");

CREATE INDEX ""IX_CloudMembers_InstallationId"" ON ""CloudMembers"" USING btree (""InstallationId"");

CREATE INDEX ""IX_CreditPurchases_PackageId"" ON ""CreditPurchases"" USING btree (""PackageId"");

CREATE INDEX ""IX_CreditServicePricings_GymId_ServiceCode"" ON ""CreditServicePricings"" USING btree (""GymId"", ""ServiceCode"");

CREATE INDEX ""IX_GymBranches_GymId"" ON ""GymBranches"" USING btree (""GymId"");

CREATE INDEX ""IX_GymReviews_GymId_IsApproved_CreatedAt"" ON ""GymReviews"" USING btree (""GymId"", ""IsApproved"", ""CreatedAt"");

CREATE UNIQUE INDEX ""IX_GymReviews_GymId_MemberId"" ON ""GymReviews"" USING btree (""GymId"", ""MemberId"");

CREATE INDEX ""IX_Gyms_ActivePlanId"" ON ""Gyms"" USING btree (""ActivePlanId"");

CREATE INDEX ""IX_Gyms_Name"" ON ""Gyms"" USING btree (""Name"");

CREATE INDEX ""IX_InstallationDevices_InstallationId_DeviceId"" ON ""InstallationDevices"" USING btree (""InstallationId"", ""DeviceId"");

CREATE INDEX ""IX_InstallationValidations_InstallationId_ValidatedAt"" ON ""InstallationValidations"" USING btree (""InstallationId"", ""ValidatedAt"");

CREATE INDEX ""IX_Installations_BranchId"" ON ""Installations"" USING btree (""BranchId"");

CREATE INDEX ""IX_Installations_GymId_Status"" ON ""Installations"" USING btree (""GymId"", ""Status"");

CREATE INDEX ""IX_Installations_MachineFingerprintHash"" ON ""Installations"" USING btree (""MachineFingerprintHash"");

CREATE INDEX ""IX_Installations_PlanId"" ON ""Installations"" USING btree (""PlanId"");

CREATE INDEX ""IX_Invoices_GymId_Status"" ON ""Invoices"" USING btree (""GymId"", ""Status"");

CREATE INDEX ""IX_Invoices_SubscriptionId"" ON ""Invoices"" USING btree (""SubscriptionId"");

CREATE INDEX ""IX_LicenseEvents_GymId_OccurredAt"" ON ""LicenseEvents"" USING btree (""GymId"", ""OccurredAt"");

CREATE INDEX ""IX_LicenseTokens_GymId"" ON ""LicenseTokens"" USING btree (""GymId"");

CREATE INDEX ""IX_LicenseTokens_InstallationId"" ON ""LicenseTokens"" USING btree (""InstallationId"");

CREATE UNIQUE INDEX ""IX_LicenseTokens_TokenHash"" ON ""LicenseTokens"" USING btree (""TokenHash"");

CREATE INDEX ""IX_OwnerNotifications_GymId_IsRead_CreatedAt"" ON ""OwnerNotifications"" USING btree (""GymId"", ""IsRead"", ""CreatedAt"");

CREATE INDEX ""IX_PaymentRequests_GymId_Status"" ON ""PaymentRequests"" USING btree (""GymId"", ""Status"");

CREATE INDEX ""IX_PaymentRequests_InvoiceId"" ON ""PaymentRequests"" USING btree (""InvoiceId"");

CREATE UNIQUE INDEX ""IX_RechargeRequests_MemberId_IdempotencyKey"" ON ""RechargeRequests"" USING btree (""MemberId"", ""IdempotencyKey"") WHERE (""IdempotencyKey"" IS NOT NULL);

CREATE INDEX ""IX_RechargeRequests_MemberId_Status"" ON ""RechargeRequests"" USING btree (""MemberId"", ""Status"");

CREATE UNIQUE INDEX ""IX_RechargeVouchers_Code"" ON ""RechargeVouchers"" USING btree (""Code"");

CREATE UNIQUE INDEX ""IX_SubscriptionPlans_Code"" ON ""SubscriptionPlans"" USING btree (""Code"");

CREATE INDEX ""IX_Subscriptions_GymId_Status"" ON ""Subscriptions"" USING btree (""GymId"", ""Status"");

CREATE INDEX ""IX_Subscriptions_PlanId"" ON ""Subscriptions"" USING btree (""PlanId"");

CREATE INDEX ""IX_SuperAdminNotifications_GymId"" ON ""SuperAdminNotifications"" USING btree (""GymId"");

CREATE INDEX ""IX_SuperAdminNotifications_IsRead_CreatedAt"" ON ""SuperAdminNotifications"" USING btree (""IsRead"", ""CreatedAt"");

CREATE INDEX ""IX_SyncBatches_GymId"" ON ""SyncBatches"" USING btree (""GymId"");

CREATE INDEX ""IX_SyncBatches_InstallationId_ProcessedAt"" ON ""SyncBatches"" USING btree (""InstallationId"", ""ProcessedAt"");

CREATE INDEX ""IX_SyncQueueItems_BatchId"" ON ""SyncQueueItems"" USING btree (""BatchId"");

CREATE INDEX ""IX_SyncQueueItems_GymId_EnqueuedAt"" ON ""SyncQueueItems"" USING btree (""GymId"", ""EnqueuedAt"");

CREATE INDEX ""IX_TenantBranchStocks_BranchId"" ON ""TenantBranchStocks"" USING btree (""BranchId"");

CREATE UNIQUE INDEX ""IX_TenantBranchStocks_GymId_BranchId_ProductId"" ON ""TenantBranchStocks"" USING btree (""GymId"", ""BranchId"", ""ProductId"");

CREATE INDEX ""IX_TenantBranchStocks_ProductId"" ON ""TenantBranchStocks"" USING btree (""ProductId"");

CREATE INDEX ""IX_TenantCashMovements_BranchId"" ON ""TenantCashMovements"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantCashMovements_GymId_BranchId"" ON ""TenantCashMovements"" USING btree (""GymId"", ""BranchId"");

CREATE UNIQUE INDEX ""IX_TenantCashMovements_GymId_SourceKey"" ON ""TenantCashMovements"" USING btree (""GymId"", ""SourceKey"");

CREATE INDEX ""IX_TenantCashMovements_ShiftId"" ON ""TenantCashMovements"" USING btree (""ShiftId"");

CREATE INDEX ""IX_TenantCashShifts_BranchId"" ON ""TenantCashShifts"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantCashShifts_GymId_BranchId"" ON ""TenantCashShifts"" USING btree (""GymId"", ""BranchId"");

CREATE UNIQUE INDEX ""IX_TenantCashShifts_GymId_IdempotencyKey"" ON ""TenantCashShifts"" USING btree (""GymId"", ""IdempotencyKey"");

CREATE UNIQUE INDEX ""IX_TenantCashShifts_GymId_OperatorId_Currency"" ON ""TenantCashShifts"" USING btree (""GymId"", ""OperatorId"", ""Currency"") WHERE (""Status"" = 'Open'::text);

CREATE INDEX ""IX_TenantCommissionClaims_EntryId"" ON ""TenantCommissionClaims"" USING btree (""EntryId"");

CREATE INDEX ""IX_TenantCommissionClaims_GymId_CreatedAt"" ON ""TenantCommissionClaims"" USING btree (""GymId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantCommissionEntries_BranchId"" ON ""TenantCommissionEntries"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantCommissionEntries_GymId_TrainerId_BranchId_CreatedAt"" ON ""TenantCommissionEntries"" USING btree (""GymId"", ""TrainerId"", ""BranchId"", ""CreatedAt"");

CREATE UNIQUE INDEX ""IX_TenantCommissionEntries_PaymentId_Kind"" ON ""TenantCommissionEntries"" USING btree (""PaymentId"", ""Kind"");

CREATE INDEX ""IX_TenantCommissionEntries_TrainerId"" ON ""TenantCommissionEntries"" USING btree (""TrainerId"");

CREATE INDEX ""IX_TenantCommissionPolicies_BranchId"" ON ""TenantCommissionPolicies"" USING btree (""BranchId"");

CREATE UNIQUE INDEX ""IX_TenantCommissionPolicies_GymId_TrainerId"" ON ""TenantCommissionPolicies"" USING btree (""GymId"", ""TrainerId"");

CREATE INDEX ""IX_TenantCommissionPolicies_TrainerId"" ON ""TenantCommissionPolicies"" USING btree (""TrainerId"");

CREATE INDEX ""IX_TenantCommissionPolicies_UserId"" ON ""TenantCommissionPolicies"" USING btree (""UserId"");

CREATE INDEX ""IX_TenantCommissionSettlements_BranchId"" ON ""TenantCommissionSettlements"" USING btree (""BranchId"");

CREATE UNIQUE INDEX ""IX_TenantCommissionSettlements_ExpenseId"" ON ""TenantCommissionSettlements"" USING btree (""ExpenseId"");

CREATE INDEX ""IX_TenantCommissionSettlements_TrainerId"" ON ""TenantCommissionSettlements"" USING btree (""TrainerId"");

CREATE UNIQUE INDEX ""IX_TenantCommunicationConsents_GymId_MemberId"" ON ""TenantCommunicationConsents"" USING btree (""GymId"", ""MemberId"");

CREATE INDEX ""IX_TenantCommunicationConsents_MemberId"" ON ""TenantCommunicationConsents"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantEquipment_GymId_BranchId_NextServiceAt"" ON ""TenantEquipment"" USING btree (""GymId"", ""BranchId"", ""NextServiceAt"");

CREATE UNIQUE INDEX ""IX_TenantEquipment_GymId_SerialNumber"" ON ""TenantEquipment"" USING btree (""GymId"", ""SerialNumber"") WHERE ((""SerialNumber"" IS NOT NULL) AND (NOT ""IsDeleted""));

CREATE INDEX ""IX_TenantExpenseCategories_GymId_IsDeleted"" ON ""TenantExpenseCategories"" USING btree (""GymId"", ""IsDeleted"");

CREATE INDEX ""IX_TenantExpenses_CategoryId"" ON ""TenantExpenses"" USING btree (""CategoryId"");

CREATE INDEX ""IX_TenantExpenses_GymId_Date_ApprovalStatus"" ON ""TenantExpenses"" USING btree (""GymId"", ""Date"", ""ApprovalStatus"");

CREATE UNIQUE INDEX ""IX_TenantGateCheckpoints_GymId_AccountKey"" ON ""TenantGateCheckpoints"" USING btree (""GymId"", ""AccountKey"");

CREATE INDEX ""IX_TenantGateEvents_GymId_EventTime"" ON ""TenantGateEvents"" USING btree (""GymId"", ""EventTime"");

CREATE UNIQUE INDEX ""IX_TenantGateEvents_GymId_SiteCode_EventId"" ON ""TenantGateEvents"" USING btree (""GymId"", ""SiteCode"", ""EventId"");

CREATE UNIQUE INDEX ""IX_TenantInventoryConfigs_GymId"" ON ""TenantInventoryConfigs"" USING btree (""GymId"");

CREATE INDEX ""IX_TenantInventoryConfigs_OpeningBranchId"" ON ""TenantInventoryConfigs"" USING btree (""OpeningBranchId"");

CREATE INDEX ""IX_TenantLeadActivities_GymId_LeadId_IsDeleted"" ON ""TenantLeadActivities"" USING btree (""GymId"", ""LeadId"", ""IsDeleted"");

CREATE INDEX ""IX_TenantLeads_GymId_IsDeleted_CreatedAt"" ON ""TenantLeads"" USING btree (""GymId"", ""IsDeleted"", ""CreatedAt"");

CREATE INDEX ""IX_TenantLeads_GymId_Status_FollowUpDate"" ON ""TenantLeads"" USING btree (""GymId"", ""Status"", ""FollowUpDate"");

CREATE INDEX ""IX_TenantMaintenanceEvents_EquipmentId"" ON ""TenantMaintenanceEvents"" USING btree (""EquipmentId"");

CREATE INDEX ""IX_TenantMaintenanceEvents_ExpenseId"" ON ""TenantMaintenanceEvents"" USING btree (""ExpenseId"");

CREATE INDEX ""IX_TenantMaintenanceEvents_GymId_EquipmentId_CreatedAt"" ON ""TenantMaintenanceEvents"" USING btree (""GymId"", ""EquipmentId"", ""CreatedAt"");

CREATE UNIQUE INDEX ""IX_TenantMemberAccounts_InviteHash"" ON ""TenantMemberAccounts"" USING btree (""InviteHash"") WHERE (""InviteHash"" IS NOT NULL);

CREATE UNIQUE INDEX ""IX_TenantMemberAccounts_LoginCode"" ON ""TenantMemberAccounts"" USING btree (""LoginCode"");

CREATE UNIQUE INDEX ""IX_TenantMemberAccounts_MemberId"" ON ""TenantMemberAccounts"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantMemberFollowUps_GymId_MemberId_CreatedAt"" ON ""TenantMemberFollowUps"" USING btree (""GymId"", ""MemberId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantMemberFollowUps_MemberId"" ON ""TenantMemberFollowUps"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantMemberSessions_AccountId_ExpiresAt"" ON ""TenantMemberSessions"" USING btree (""AccountId"", ""ExpiresAt"");

CREATE UNIQUE INDEX ""IX_TenantMemberSessions_TokenHash"" ON ""TenantMemberSessions"" USING btree (""TokenHash"");

CREATE UNIQUE INDEX ""IX_TenantMessageTemplates_GymId_Name_Language"" ON ""TenantMessageTemplates"" USING btree (""GymId"", ""Name"", ""Language"");

CREATE INDEX ""IX_TenantOutboundMessages_GymId_CreatedAt"" ON ""TenantOutboundMessages"" USING btree (""GymId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantOutboundMessages_MemberId"" ON ""TenantOutboundMessages"" USING btree (""MemberId"");

CREATE UNIQUE INDEX ""IX_TenantOutboundMessages_ProviderMessageId"" ON ""TenantOutboundMessages"" USING btree (""ProviderMessageId"") WHERE (""ProviderMessageId"" IS NOT NULL);

CREATE INDEX ""IX_TenantOutboundMessages_Status_CreatedAt"" ON ""TenantOutboundMessages"" USING btree (""Status"", ""CreatedAt"");

CREATE INDEX ""IX_TenantOutboundMessages_TemplateId"" ON ""TenantOutboundMessages"" USING btree (""TemplateId"");

CREATE INDEX ""IX_TenantPayments_MemberId"" ON ""TenantPayments"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantProductCategories_GymId_IsDeleted"" ON ""TenantProductCategories"" USING btree (""GymId"", ""IsDeleted"");

CREATE INDEX ""IX_TenantProducts_CategoryId"" ON ""TenantProducts"" USING btree (""CategoryId"");

CREATE UNIQUE INDEX ""IX_TenantProducts_GymId_Barcode"" ON ""TenantProducts"" USING btree (""GymId"", ""Barcode"") WHERE ((""Barcode"" IS NOT NULL) AND (NOT ""IsDeleted""));

CREATE INDEX ""IX_TenantProducts_GymId_IsDeleted"" ON ""TenantProducts"" USING btree (""GymId"", ""IsDeleted"");

CREATE INDEX ""IX_TenantPurchases_BranchId"" ON ""TenantPurchases"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantPurchases_GymId_BranchId_ReceivedAt"" ON ""TenantPurchases"" USING btree (""GymId"", ""BranchId"", ""ReceivedAt"");

CREATE UNIQUE INDEX ""IX_TenantPurchases_GymId_SupplierId_Currency_SupplierReference"" ON ""TenantPurchases"" USING btree (""GymId"", ""SupplierId"", ""Currency"", ""SupplierReference"") WHERE (""SupplierReference"" IS NOT NULL);

CREATE INDEX ""IX_TenantPurchases_SupplierId"" ON ""TenantPurchases"" USING btree (""SupplierId"");

CREATE INDEX ""IX_TenantRecurringExpenseOccurrences_ExpenseId"" ON ""TenantRecurringExpenseOccurrences"" USING btree (""ExpenseId"");

CREATE UNIQUE INDEX ""IX_TenantRecurringExpenseOccurrences_GymId_RuleId_DueAt"" ON ""TenantRecurringExpenseOccurrences"" USING btree (""GymId"", ""RuleId"", ""DueAt"");

CREATE INDEX ""IX_TenantRecurringExpenseOccurrences_RuleId"" ON ""TenantRecurringExpenseOccurrences"" USING btree (""RuleId"");

CREATE INDEX ""IX_TenantRecurringExpenses_GymId_NextDueAt"" ON ""TenantRecurringExpenses"" USING btree (""GymId"", ""NextDueAt"");

CREATE INDEX ""IX_TenantSaleRefunds_GymId_CreatedAt"" ON ""TenantSaleRefunds"" USING btree (""GymId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantSaleRefunds_SaleId"" ON ""TenantSaleRefunds"" USING btree (""SaleId"");

CREATE INDEX ""IX_TenantSales_GymId_CreatedAt"" ON ""TenantSales"" USING btree (""GymId"", ""CreatedAt"");

CREATE UNIQUE INDEX ""IX_TenantSales_GymId_IdempotencyKey"" ON ""TenantSales"" USING btree (""GymId"", ""IdempotencyKey"") WHERE (""IdempotencyKey"" IS NOT NULL);

CREATE UNIQUE INDEX ""IX_TenantSales_GymId_SaleNumber"" ON ""TenantSales"" USING btree (""GymId"", ""SaleNumber"");

CREATE INDEX ""IX_TenantSales_StockBranchId"" ON ""TenantSales"" USING btree (""StockBranchId"");

CREATE INDEX ""IX_TenantStockMovements_BranchId"" ON ""TenantStockMovements"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantStockMovements_GymId_BranchId_CreatedAt"" ON ""TenantStockMovements"" USING btree (""GymId"", ""BranchId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantStockMovements_ProductId"" ON ""TenantStockMovements"" USING btree (""ProductId"");

CREATE UNIQUE INDEX ""IX_TenantStockMovements_SourceId_Kind_ProductId_BranchId"" ON ""TenantStockMovements"" USING btree (""SourceId"", ""Kind"", ""ProductId"", ""BranchId"");

CREATE INDEX ""IX_TenantStockOperations_FromBranchId"" ON ""TenantStockOperations"" USING btree (""FromBranchId"");

CREATE INDEX ""IX_TenantStockOperations_GymId_CreatedAt"" ON ""TenantStockOperations"" USING btree (""GymId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantStockOperations_ProductId"" ON ""TenantStockOperations"" USING btree (""ProductId"");

CREATE INDEX ""IX_TenantStockOperations_ReversalOfId"" ON ""TenantStockOperations"" USING btree (""ReversalOfId"");

CREATE INDEX ""IX_TenantStockOperations_ToBranchId"" ON ""TenantStockOperations"" USING btree (""ToBranchId"");

CREATE UNIQUE INDEX ""IX_TenantSupplierPayments_ExpenseId"" ON ""TenantSupplierPayments"" USING btree (""ExpenseId"");

CREATE INDEX ""IX_TenantSupplierPayments_GymId_PurchaseId"" ON ""TenantSupplierPayments"" USING btree (""GymId"", ""PurchaseId"");

CREATE INDEX ""IX_TenantSupplierPayments_PurchaseId"" ON ""TenantSupplierPayments"" USING btree (""PurchaseId"");

CREATE INDEX ""IX_TenantSuppliers_BranchId"" ON ""TenantSuppliers"" USING btree (""BranchId"");

CREATE INDEX ""IX_TenantSuppliers_GymId_Name"" ON ""TenantSuppliers"" USING btree (""GymId"", ""Name"");

CREATE INDEX ""IX_TenantSupportMessages_GymId_TicketId_CreatedAt"" ON ""TenantSupportMessages"" USING btree (""GymId"", ""TicketId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantSupportMessages_TicketId"" ON ""TenantSupportMessages"" USING btree (""TicketId"");

CREATE INDEX ""IX_TenantSupportTickets_GymId_BranchId_CreatedAt"" ON ""TenantSupportTickets"" USING btree (""GymId"", ""BranchId"", ""CreatedAt"");

CREATE INDEX ""IX_TenantTrainers_GymId_IsDeleted"" ON ""TenantTrainers"" USING btree (""GymId"", ""IsDeleted"");

CREATE UNIQUE INDEX ""IX_TenantTrainingPackages_GymId_IdempotencyKey"" ON ""TenantTrainingPackages"" USING btree (""GymId"", ""IdempotencyKey"");

CREATE INDEX ""IX_TenantTrainingPackages_GymId_MemberId"" ON ""TenantTrainingPackages"" USING btree (""GymId"", ""MemberId"");

CREATE INDEX ""IX_TenantTrainingPackages_MemberId"" ON ""TenantTrainingPackages"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantTrainingPackages_MembershipId"" ON ""TenantTrainingPackages"" USING btree (""MembershipId"");

CREATE INDEX ""IX_TenantTrainingPackages_TrainerId"" ON ""TenantTrainingPackages"" USING btree (""TrainerId"");

CREATE UNIQUE INDEX ""IX_TenantTrainingSessions_GymId_IdempotencyKey"" ON ""TenantTrainingSessions"" USING btree (""GymId"", ""IdempotencyKey"");

CREATE INDEX ""IX_TenantTrainingSessions_GymId_MemberId_StartsAt"" ON ""TenantTrainingSessions"" USING btree (""GymId"", ""MemberId"", ""StartsAt"");

CREATE INDEX ""IX_TenantTrainingSessions_GymId_TrainerId_StartsAt"" ON ""TenantTrainingSessions"" USING btree (""GymId"", ""TrainerId"", ""StartsAt"");

CREATE INDEX ""IX_TenantTrainingSessions_MembershipId"" ON ""TenantTrainingSessions"" USING btree (""MembershipId"");

CREATE INDEX ""IX_TenantTrainingSessions_PackageId"" ON ""TenantTrainingSessions"" USING btree (""PackageId"");

CREATE UNIQUE INDEX ""IX_TenantWorkoutPrograms_GymId_IdempotencyKey"" ON ""TenantWorkoutPrograms"" USING btree (""GymId"", ""IdempotencyKey"");

CREATE INDEX ""IX_TenantWorkoutPrograms_GymId_MemberId"" ON ""TenantWorkoutPrograms"" USING btree (""GymId"", ""MemberId"");

CREATE UNIQUE INDEX ""IX_TenantWorkoutPrograms_GymId_MemberId_IsActive"" ON ""TenantWorkoutPrograms"" USING btree (""GymId"", ""MemberId"", ""IsActive"") WHERE (""IsActive"" AND (NOT ""IsDeleted""));

CREATE INDEX ""IX_TenantWorkoutPrograms_MemberId"" ON ""TenantWorkoutPrograms"" USING btree (""MemberId"");

CREATE INDEX ""IX_TenantWorkoutPrograms_TrainerId"" ON ""TenantWorkoutPrograms"" USING btree (""TrainerId"");

CREATE UNIQUE INDEX ""IX_WalletTransactions_MemberId_IdempotencyKey"" ON ""WalletTransactions"" USING btree (""MemberId"", ""IdempotencyKey"") WHERE (""IdempotencyKey"" IS NOT NULL);

CREATE INDEX ""IX_WhatsAppStatusEvents_CreatedAt"" ON ""WhatsAppStatusEvents"" USING btree (""CreatedAt"");

CREATE UNIQUE INDEX ""IX_WhatsAppStatusEvents_EventHash"" ON ""WhatsAppStatusEvents"" USING btree (""EventHash"");

CREATE INDEX ""IX_WhatsAppStatusEvents_SenderPhoneId_ProviderMessageId"" ON ""WhatsAppStatusEvents"" USING btree (""SenderPhoneId"", ""ProviderMessageId"");

SET LOCAL search_path TO DEFAULT;
");
        }

        /// <summary>
        /// Down first drops each foreign key and check that Up added to existing tables, then the
        /// indexes, and then the eleven tables Up created. DROP TABLE removes those tables' own
        /// keys, foreign keys and indexes, so they are not dropped one by one. The columns Up added
        /// are dropped together with their data: Timezone, DayPassValidHours, DayPassEntryCount and
        /// IsActive on GymAccessPricings; PaidCredits, FreeCredits and FreeCreditsExpiresAt on
        /// Wallets; and AttendedAtUtc on TenantClassBookings. Partial unique indexes such as the
        /// one on RechargeRequests (MemberId, IdempotencyKey) cover only rows where the key is not
        /// null.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restoring the defaults, such as gen_random_uuid() for Id, now() for CreatedAt and
            // 'IQD' for Currency, lets inserts omit those columns again. The type changes back to
            // character varying(64), (512) and (256) use an explicit cast in USING. In PostgreSQL
            // that cast truncates longer text instead of raising an error, so a 70-character
            // Source keeps only its first 64 characters. PK_GymPhotos and PK_GymWeeklyHours are
            // dropped at the start, and the _pkey names are added only at the very end.
            // ChallengeParticipants gets its _fkey name back, and the access-branch key returns to
            // ON DELETE CASCADE.
            migrationBuilder.Sql(@"
SET LOCAL search_path = cloud, pg_catalog;

ALTER TABLE ""GymPhotos""
	DROP CONSTRAINT ""PK_GymPhotos"";

ALTER TABLE ""GymWeeklyHours""
	DROP CONSTRAINT ""PK_GymWeeklyHours"";

ALTER TABLE ""ActivationCodes""
	DROP CONSTRAINT ""FK_ActivationCodes_GymBranches_BranchId"";

ALTER TABLE ""ActivationCodes""
	DROP CONSTRAINT ""FK_ActivationCodes_Gyms_GymId"";

ALTER TABLE ""AspNetRoleClaims""
	DROP CONSTRAINT ""FK_AspNetRoleClaims_AspNetRoles_RoleId"";

ALTER TABLE ""AspNetUserClaims""
	DROP CONSTRAINT ""FK_AspNetUserClaims_AspNetUsers_UserId"";

ALTER TABLE ""AspNetUserLogins""
	DROP CONSTRAINT ""FK_AspNetUserLogins_AspNetUsers_UserId"";

ALTER TABLE ""AspNetUserRoles""
	DROP CONSTRAINT ""FK_AspNetUserRoles_AspNetRoles_RoleId"";

ALTER TABLE ""AspNetUserRoles""
	DROP CONSTRAINT ""FK_AspNetUserRoles_AspNetUsers_UserId"";

ALTER TABLE ""AspNetUserTokens""
	DROP CONSTRAINT ""FK_AspNetUserTokens_AspNetUsers_UserId"";

ALTER TABLE ""BrowserSessions""
	DROP CONSTRAINT ""FK_BrowserSessions_AspNetUsers_UserId"";

ALTER TABLE ""BrowserSessions""
	DROP CONSTRAINT ""FK_BrowserSessions_Gyms_GymId"";

ALTER TABLE ""ChallengeParticipants""
	DROP CONSTRAINT ""FK_ChallengeParticipants_Challenges_ChallengeId"";

ALTER TABLE ""CloudMembers""
	DROP CONSTRAINT ""FK_CloudMembers_Gyms_GymId"";

ALTER TABLE ""GymBranches""
	DROP CONSTRAINT ""FK_GymBranches_Gyms_GymId"";

ALTER TABLE ""Gyms""
	DROP CONSTRAINT ""FK_Gyms_SubscriptionPlans_ActivePlanId"";

ALTER TABLE ""InstallationDevices""
	DROP CONSTRAINT ""FK_InstallationDevices_Installations_InstallationId"";

ALTER TABLE ""InstallationValidations""
	DROP CONSTRAINT ""FK_InstallationValidations_Installations_InstallationId"";

ALTER TABLE ""Installations""
	DROP CONSTRAINT ""FK_Installations_GymBranches_BranchId"";

ALTER TABLE ""Installations""
	DROP CONSTRAINT ""FK_Installations_Gyms_GymId"";

ALTER TABLE ""Installations""
	DROP CONSTRAINT ""FK_Installations_SubscriptionPlans_PlanId"";

ALTER TABLE ""Invoices""
	DROP CONSTRAINT ""FK_Invoices_Gyms_GymId"";

ALTER TABLE ""Invoices""
	DROP CONSTRAINT ""FK_Invoices_Subscriptions_SubscriptionId"";

ALTER TABLE ""LicenseEvents""
	DROP CONSTRAINT ""FK_LicenseEvents_Gyms_GymId"";

ALTER TABLE ""LicenseTokens""
	DROP CONSTRAINT ""FK_LicenseTokens_Gyms_GymId"";

ALTER TABLE ""LicenseTokens""
	DROP CONSTRAINT ""FK_LicenseTokens_Installations_InstallationId"";

ALTER TABLE ""PaymentRequests""
	DROP CONSTRAINT ""FK_PaymentRequests_Gyms_GymId"";

ALTER TABLE ""PaymentRequests""
	DROP CONSTRAINT ""FK_PaymentRequests_Invoices_InvoiceId"";

ALTER TABLE ""Subscriptions""
	DROP CONSTRAINT ""FK_Subscriptions_Gyms_GymId"";

ALTER TABLE ""Subscriptions""
	DROP CONSTRAINT ""FK_Subscriptions_SubscriptionPlans_PlanId"";

ALTER TABLE ""SuperAdminNotifications""
	DROP CONSTRAINT ""FK_SuperAdminNotifications_Gyms_GymId"";

ALTER TABLE ""SyncBatches""
	DROP CONSTRAINT ""FK_SyncBatches_Gyms_GymId"";

ALTER TABLE ""SyncBatches""
	DROP CONSTRAINT ""FK_SyncBatches_Installations_InstallationId"";

ALTER TABLE ""SyncQueueItems""
	DROP CONSTRAINT ""FK_SyncQueueItems_SyncBatches_BatchId"";

ALTER TABLE ""TenantBranchStocks""
	DROP CONSTRAINT ""CK_BranchStock_Quantity"";

ALTER TABLE ""TenantBranchStocks""
	DROP CONSTRAINT ""FK_TenantBranchStocks_GymBranches_BranchId"";

ALTER TABLE ""TenantBranchStocks""
	DROP CONSTRAINT ""FK_TenantBranchStocks_TenantProducts_ProductId"";

ALTER TABLE ""TenantCashMovements""
	DROP CONSTRAINT ""FK_TenantCashMovements_GymBranches_BranchId"";

ALTER TABLE ""TenantCashMovements""
	DROP CONSTRAINT ""FK_TenantCashMovements_Gyms_GymId"";

ALTER TABLE ""TenantCashMovements""
	DROP CONSTRAINT ""FK_TenantCashMovements_TenantCashShifts_ShiftId"";

ALTER TABLE ""TenantCashShifts""
	DROP CONSTRAINT ""FK_TenantCashShifts_GymBranches_BranchId"";

ALTER TABLE ""TenantCashShifts""
	DROP CONSTRAINT ""FK_TenantCashShifts_Gyms_GymId"";

ALTER TABLE ""TenantCommissionClaims""
	DROP CONSTRAINT ""FK_TenantCommissionClaims_TenantCommissionEntries_EntryId"";

ALTER TABLE ""TenantCommissionClaims""
	DROP CONSTRAINT ""FK_TenantCommissionClaims_TenantCommissionSettlements_Settleme~"";

ALTER TABLE ""TenantCommissionEntries""
	DROP CONSTRAINT ""FK_TenantCommissionEntries_GymBranches_BranchId"";

ALTER TABLE ""TenantCommissionEntries""
	DROP CONSTRAINT ""FK_TenantCommissionEntries_TenantPayments_PaymentId"";

ALTER TABLE ""TenantCommissionEntries""
	DROP CONSTRAINT ""FK_TenantCommissionEntries_TenantTrainers_TrainerId"";

ALTER TABLE ""TenantCommissionPolicies""
	DROP CONSTRAINT ""FK_TenantCommissionPolicies_AspNetUsers_UserId"";

ALTER TABLE ""TenantCommissionPolicies""
	DROP CONSTRAINT ""FK_TenantCommissionPolicies_GymBranches_BranchId"";

ALTER TABLE ""TenantCommissionPolicies""
	DROP CONSTRAINT ""FK_TenantCommissionPolicies_Gyms_GymId"";

ALTER TABLE ""TenantCommissionPolicies""
	DROP CONSTRAINT ""FK_TenantCommissionPolicies_TenantTrainers_TrainerId"";

ALTER TABLE ""TenantCommissionSettlements""
	DROP CONSTRAINT ""FK_TenantCommissionSettlements_GymBranches_BranchId"";

ALTER TABLE ""TenantCommissionSettlements""
	DROP CONSTRAINT ""FK_TenantCommissionSettlements_TenantExpenses_ExpenseId"";

ALTER TABLE ""TenantCommissionSettlements""
	DROP CONSTRAINT ""FK_TenantCommissionSettlements_TenantTrainers_TrainerId"";

ALTER TABLE ""TenantCommunicationConsents""
	DROP CONSTRAINT ""FK_TenantCommunicationConsents_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantExpenseCategories""
	DROP CONSTRAINT ""FK_TenantExpenseCategories_Gyms_GymId"";

ALTER TABLE ""TenantExpenses""
	DROP CONSTRAINT ""FK_TenantExpenses_Gyms_GymId"";

ALTER TABLE ""TenantExpenses""
	DROP CONSTRAINT ""FK_TenantExpenses_TenantExpenseCategories_CategoryId"";

ALTER TABLE ""TenantGymMembers""
	DROP CONSTRAINT ""FK_TenantGymMembers_Gyms_GymId"";

ALTER TABLE ""TenantInventoryConfigs""
	DROP CONSTRAINT ""FK_TenantInventoryConfigs_GymBranches_OpeningBranchId"";

ALTER TABLE ""TenantMaintenanceEvents""
	DROP CONSTRAINT ""CK_TenantMaintenanceEvent_Cost"";

ALTER TABLE ""TenantMaintenanceEvents""
	DROP CONSTRAINT ""FK_TenantMaintenanceEvents_TenantEquipment_EquipmentId"";

ALTER TABLE ""TenantMaintenanceEvents""
	DROP CONSTRAINT ""FK_TenantMaintenanceEvents_TenantExpenses_ExpenseId"";

ALTER TABLE ""TenantMemberAccounts""
	DROP CONSTRAINT ""FK_TenantMemberAccounts_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantMemberFollowUps""
	DROP CONSTRAINT ""FK_TenantMemberFollowUps_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantMemberSessions""
	DROP CONSTRAINT ""FK_TenantMemberSessions_TenantMemberAccounts_AccountId"";

ALTER TABLE ""TenantMembershipAccessBranches""
	DROP CONSTRAINT ""FK_TenantMembershipAccessBranches_GymBranches_BranchId"";

ALTER TABLE ""TenantMembershipAccessBranches""
	DROP CONSTRAINT ""FK_TenantMembershipAccessBranches_Gyms_GymId"";

ALTER TABLE ""TenantMembershipAccessBranches""
	DROP CONSTRAINT ""FK_TenantMembershipAccessBranches_TenantMemberships_Membership~"";

ALTER TABLE ""TenantMessageTemplates""
	DROP CONSTRAINT ""FK_TenantMessageTemplates_Gyms_GymId"";

ALTER TABLE ""TenantOutboundMessages""
	DROP CONSTRAINT ""FK_TenantOutboundMessages_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantOutboundMessages""
	DROP CONSTRAINT ""FK_TenantOutboundMessages_TenantMessageTemplates_TemplateId"";

ALTER TABLE ""TenantPayments""
	DROP CONSTRAINT ""FK_TenantPayments_Gyms_GymId"";

ALTER TABLE ""TenantPayments""
	DROP CONSTRAINT ""FK_TenantPayments_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantProductCategories""
	DROP CONSTRAINT ""FK_TenantProductCategories_Gyms_GymId"";

ALTER TABLE ""TenantProducts""
	DROP CONSTRAINT ""FK_TenantProducts_Gyms_GymId"";

ALTER TABLE ""TenantProducts""
	DROP CONSTRAINT ""FK_TenantProducts_TenantProductCategories_CategoryId"";

ALTER TABLE ""TenantPurchases""
	DROP CONSTRAINT ""FK_TenantPurchases_GymBranches_BranchId"";

ALTER TABLE ""TenantPurchases""
	DROP CONSTRAINT ""FK_TenantPurchases_TenantSuppliers_SupplierId"";

ALTER TABLE ""TenantRecurringExpenseOccurrences""
	DROP CONSTRAINT ""FK_TenantRecurringExpenseOccurrences_TenantExpenses_ExpenseId"";

ALTER TABLE ""TenantRecurringExpenseOccurrences""
	DROP CONSTRAINT ""FK_TenantRecurringExpenseOccurrences_TenantRecurringExpenses_R~"";

ALTER TABLE ""TenantSaleRefunds""
	DROP CONSTRAINT ""FK_TenantSaleRefunds_Gyms_GymId"";

ALTER TABLE ""TenantSaleRefunds""
	DROP CONSTRAINT ""FK_TenantSaleRefunds_TenantSales_SaleId"";

ALTER TABLE ""TenantSales""
	DROP CONSTRAINT ""FK_TenantSales_GymBranches_StockBranchId"";

ALTER TABLE ""TenantSales""
	DROP CONSTRAINT ""FK_TenantSales_Gyms_GymId"";

ALTER TABLE ""TenantStockMovements""
	DROP CONSTRAINT ""FK_TenantStockMovements_GymBranches_BranchId"";

ALTER TABLE ""TenantStockMovements""
	DROP CONSTRAINT ""FK_TenantStockMovements_TenantProducts_ProductId"";

ALTER TABLE ""TenantStockOperations""
	DROP CONSTRAINT ""FK_TenantStockOperations_GymBranches_FromBranchId"";

ALTER TABLE ""TenantStockOperations""
	DROP CONSTRAINT ""FK_TenantStockOperations_GymBranches_ToBranchId"";

ALTER TABLE ""TenantStockOperations""
	DROP CONSTRAINT ""FK_TenantStockOperations_TenantProducts_ProductId"";

ALTER TABLE ""TenantStockOperations""
	DROP CONSTRAINT ""FK_TenantStockOperations_TenantStockOperations_ReversalOfId"";

ALTER TABLE ""TenantSupplierPayments""
	DROP CONSTRAINT ""FK_TenantSupplierPayments_TenantExpenses_ExpenseId"";

ALTER TABLE ""TenantSupplierPayments""
	DROP CONSTRAINT ""FK_TenantSupplierPayments_TenantPurchases_PurchaseId"";

ALTER TABLE ""TenantSuppliers""
	DROP CONSTRAINT ""FK_TenantSuppliers_GymBranches_BranchId"";

ALTER TABLE ""TenantSupportMessages""
	DROP CONSTRAINT ""FK_TenantSupportMessages_TenantSupportTickets_TicketId"";

ALTER TABLE ""TenantTrainers""
	DROP CONSTRAINT ""FK_TenantTrainers_Gyms_GymId"";

ALTER TABLE ""TenantTrainingPackages""
	DROP CONSTRAINT ""FK_TenantTrainingPackages_Gyms_GymId"";

ALTER TABLE ""TenantTrainingPackages""
	DROP CONSTRAINT ""FK_TenantTrainingPackages_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantTrainingPackages""
	DROP CONSTRAINT ""FK_TenantTrainingPackages_TenantMemberships_MembershipId"";

ALTER TABLE ""TenantTrainingPackages""
	DROP CONSTRAINT ""FK_TenantTrainingPackages_TenantTrainers_TrainerId"";

ALTER TABLE ""TenantTrainingSessions""
	DROP CONSTRAINT ""FK_TenantTrainingSessions_Gyms_GymId"";

ALTER TABLE ""TenantTrainingSessions""
	DROP CONSTRAINT ""FK_TenantTrainingSessions_TenantMemberships_MembershipId"";

ALTER TABLE ""TenantTrainingSessions""
	DROP CONSTRAINT ""FK_TenantTrainingSessions_TenantTrainingPackages_PackageId"";

ALTER TABLE ""TenantWorkoutPrograms""
	DROP CONSTRAINT ""FK_TenantWorkoutPrograms_Gyms_GymId"";

ALTER TABLE ""TenantWorkoutPrograms""
	DROP CONSTRAINT ""FK_TenantWorkoutPrograms_TenantGymMembers_MemberId"";

ALTER TABLE ""TenantWorkoutPrograms""
	DROP CONSTRAINT ""FK_TenantWorkoutPrograms_TenantTrainers_TrainerId"";

ALTER TABLE ""UserFeaturePermissions""
	DROP CONSTRAINT ""FK_UserFeaturePermissions_AspNetUsers_UserId"";

DROP INDEX ""IX_ActivationCodes_BranchId"";

DROP INDEX ""IX_ActivationCodes_Code"";

DROP INDEX ""IX_ActivationCodes_GymId"";

DROP INDEX ""IX_AspNetRoleClaims_RoleId"";

DROP INDEX ""RoleNameIndex"";

DROP INDEX ""IX_AspNetUserClaims_UserId"";

DROP INDEX ""IX_AspNetUserLogins_UserId"";

DROP INDEX ""IX_AspNetUserRoles_RoleId"";

DROP INDEX ""EmailIndex"";

DROP INDEX ""IX_AspNetUsers_GymId_Email"";

DROP INDEX ""UserNameIndex"";

DROP INDEX ""IX_AuditLogs_GymId_CreatedAt"";

DROP INDEX ""IX_BrowserSessions_GymId"";

DROP INDEX ""IX_BrowserSessions_UserId_ExpiresAt"";

DROP INDEX ""IX_CloudAccessLogs_GymId_InstallationId_At"";

DROP INDEX ""IX_CloudAttendanceLogs_CloudMemberId_CheckInTime"";

DROP INDEX ""IX_CloudDeviceLogs_InstallationId_At"";

DROP INDEX ""IX_CloudMembers_GymId_PhoneNumber"";

DROP INDEX ""IX_CloudMembers_InstallationId"";

DROP INDEX ""IX_CreditPurchases_PackageId"";

DROP INDEX ""IX_GymBranches_GymId"";

DROP INDEX ""IX_Gyms_ActivePlanId"";

DROP INDEX ""IX_Gyms_Name"";

DROP INDEX ""IX_InstallationDevices_InstallationId_DeviceId"";

DROP INDEX ""IX_InstallationValidations_InstallationId_ValidatedAt"";

DROP INDEX ""IX_Installations_BranchId"";

DROP INDEX ""IX_Installations_GymId_Status"";

DROP INDEX ""IX_Installations_MachineFingerprintHash"";

DROP INDEX ""IX_Installations_PlanId"";

DROP INDEX ""IX_Invoices_GymId_Status"";

DROP INDEX ""IX_Invoices_SubscriptionId"";

DROP INDEX ""IX_LicenseEvents_GymId_OccurredAt"";

DROP INDEX ""IX_LicenseTokens_GymId"";

DROP INDEX ""IX_LicenseTokens_InstallationId"";

DROP INDEX ""IX_LicenseTokens_TokenHash"";

DROP INDEX ""IX_OwnerNotifications_GymId_IsRead_CreatedAt"";

DROP INDEX ""IX_PaymentRequests_GymId_Status"";

DROP INDEX ""IX_PaymentRequests_InvoiceId"";

DROP INDEX ""IX_RechargeVouchers_Code"";

DROP INDEX ""IX_SubscriptionPlans_Code"";

DROP INDEX ""IX_Subscriptions_GymId_Status"";

DROP INDEX ""IX_Subscriptions_PlanId"";

DROP INDEX ""IX_SuperAdminNotifications_GymId"";

DROP INDEX ""IX_SuperAdminNotifications_IsRead_CreatedAt"";

DROP INDEX ""IX_SyncBatches_GymId"";

DROP INDEX ""IX_SyncBatches_InstallationId_ProcessedAt"";

DROP INDEX ""IX_SyncQueueItems_BatchId"";

DROP INDEX ""IX_SyncQueueItems_GymId_EnqueuedAt"";

DROP INDEX ""IX_TenantBranchStocks_BranchId"";

DROP INDEX ""IX_TenantBranchStocks_GymId_BranchId_ProductId"";

DROP INDEX ""IX_TenantBranchStocks_ProductId"";

DROP INDEX ""IX_TenantCashMovements_BranchId"";

DROP INDEX ""IX_TenantCashMovements_GymId_BranchId"";

DROP INDEX ""IX_TenantCashMovements_GymId_SourceKey"";

DROP INDEX ""IX_TenantCashMovements_ShiftId"";

DROP INDEX ""IX_TenantCashShifts_BranchId"";

DROP INDEX ""IX_TenantCashShifts_GymId_BranchId"";

DROP INDEX ""IX_TenantCashShifts_GymId_IdempotencyKey"";

DROP INDEX ""IX_TenantCashShifts_GymId_OperatorId_Currency"";

DROP INDEX ""IX_TenantCommissionClaims_EntryId"";

DROP INDEX ""IX_TenantCommissionClaims_GymId_CreatedAt"";

DROP INDEX ""IX_TenantCommissionEntries_BranchId"";

DROP INDEX ""IX_TenantCommissionEntries_GymId_TrainerId_BranchId_CreatedAt"";

DROP INDEX ""IX_TenantCommissionEntries_PaymentId_Kind"";

DROP INDEX ""IX_TenantCommissionEntries_TrainerId"";

DROP INDEX ""IX_TenantCommissionPolicies_BranchId"";

DROP INDEX ""IX_TenantCommissionPolicies_GymId_TrainerId"";

DROP INDEX ""IX_TenantCommissionPolicies_TrainerId"";

DROP INDEX ""IX_TenantCommissionPolicies_UserId"";

DROP INDEX ""IX_TenantCommissionSettlements_BranchId"";

DROP INDEX ""IX_TenantCommissionSettlements_ExpenseId"";

DROP INDEX ""IX_TenantCommissionSettlements_TrainerId"";

DROP INDEX ""IX_TenantCommunicationConsents_GymId_MemberId"";

DROP INDEX ""IX_TenantCommunicationConsents_MemberId"";

DROP INDEX ""IX_TenantEquipment_GymId_BranchId_NextServiceAt"";

DROP INDEX ""IX_TenantEquipment_GymId_SerialNumber"";

DROP INDEX ""IX_TenantExpenseCategories_GymId_IsDeleted"";

DROP INDEX ""IX_TenantExpenses_CategoryId"";

DROP INDEX ""IX_TenantExpenses_GymId_Date_ApprovalStatus"";

DROP INDEX ""IX_TenantGateCheckpoints_GymId_AccountKey"";

DROP INDEX ""IX_TenantGateEvents_GymId_EventTime"";

DROP INDEX ""IX_TenantGateEvents_GymId_SiteCode_EventId"";

DROP INDEX ""IX_TenantInventoryConfigs_GymId"";

DROP INDEX ""IX_TenantInventoryConfigs_OpeningBranchId"";

DROP INDEX ""IX_TenantLeadActivities_GymId_LeadId_IsDeleted"";

DROP INDEX ""IX_TenantLeads_GymId_IsDeleted_CreatedAt"";

DROP INDEX ""IX_TenantLeads_GymId_Status_FollowUpDate"";

DROP INDEX ""IX_TenantMaintenanceEvents_EquipmentId"";

DROP INDEX ""IX_TenantMaintenanceEvents_ExpenseId"";

DROP INDEX ""IX_TenantMaintenanceEvents_GymId_EquipmentId_CreatedAt"";

DROP INDEX ""IX_TenantMemberAccounts_InviteHash"";

DROP INDEX ""IX_TenantMemberAccounts_LoginCode"";

DROP INDEX ""IX_TenantMemberAccounts_MemberId"";

DROP INDEX ""IX_TenantMemberFollowUps_GymId_MemberId_CreatedAt"";

DROP INDEX ""IX_TenantMemberFollowUps_MemberId"";

DROP INDEX ""IX_TenantMemberSessions_AccountId_ExpiresAt"";

DROP INDEX ""IX_TenantMemberSessions_TokenHash"";

DROP INDEX ""IX_TenantMessageTemplates_GymId_Name_Language"";

DROP INDEX ""IX_TenantOutboundMessages_GymId_CreatedAt"";

DROP INDEX ""IX_TenantOutboundMessages_MemberId"";

DROP INDEX ""IX_TenantOutboundMessages_ProviderMessageId"";

DROP INDEX ""IX_TenantOutboundMessages_Status_CreatedAt"";

DROP INDEX ""IX_TenantOutboundMessages_TemplateId"";

DROP INDEX ""IX_TenantPayments_MemberId"";

DROP INDEX ""IX_TenantProductCategories_GymId_IsDeleted"";

DROP INDEX ""IX_TenantProducts_CategoryId"";

DROP INDEX ""IX_TenantProducts_GymId_Barcode"";

DROP INDEX ""IX_TenantProducts_GymId_IsDeleted"";

DROP INDEX ""IX_TenantPurchases_BranchId"";

DROP INDEX ""IX_TenantPurchases_GymId_BranchId_ReceivedAt"";

DROP INDEX ""IX_TenantPurchases_GymId_SupplierId_Currency_SupplierReference"";

DROP INDEX ""IX_TenantPurchases_SupplierId"";

DROP INDEX ""IX_TenantRecurringExpenseOccurrences_ExpenseId"";

DROP INDEX ""IX_TenantRecurringExpenseOccurrences_GymId_RuleId_DueAt"";

DROP INDEX ""IX_TenantRecurringExpenseOccurrences_RuleId"";

DROP INDEX ""IX_TenantRecurringExpenses_GymId_NextDueAt"";

DROP INDEX ""IX_TenantSaleRefunds_GymId_CreatedAt"";

DROP INDEX ""IX_TenantSaleRefunds_SaleId"";

DROP INDEX ""IX_TenantSales_GymId_CreatedAt"";

DROP INDEX ""IX_TenantSales_GymId_IdempotencyKey"";

DROP INDEX ""IX_TenantSales_GymId_SaleNumber"";

DROP INDEX ""IX_TenantSales_StockBranchId"";

DROP INDEX ""IX_TenantStockMovements_BranchId"";

DROP INDEX ""IX_TenantStockMovements_GymId_BranchId_CreatedAt"";

DROP INDEX ""IX_TenantStockMovements_ProductId"";

DROP INDEX ""IX_TenantStockMovements_SourceId_Kind_ProductId_BranchId"";

DROP INDEX ""IX_TenantStockOperations_FromBranchId"";

DROP INDEX ""IX_TenantStockOperations_GymId_CreatedAt"";

DROP INDEX ""IX_TenantStockOperations_ProductId"";

DROP INDEX ""IX_TenantStockOperations_ReversalOfId"";

DROP INDEX ""IX_TenantStockOperations_ToBranchId"";

DROP INDEX ""IX_TenantSupplierPayments_ExpenseId"";

DROP INDEX ""IX_TenantSupplierPayments_GymId_PurchaseId"";

DROP INDEX ""IX_TenantSupplierPayments_PurchaseId"";

DROP INDEX ""IX_TenantSuppliers_BranchId"";

DROP INDEX ""IX_TenantSuppliers_GymId_Name"";

DROP INDEX ""IX_TenantSupportMessages_GymId_TicketId_CreatedAt"";

DROP INDEX ""IX_TenantSupportMessages_TicketId"";

DROP INDEX ""IX_TenantSupportTickets_GymId_BranchId_CreatedAt"";

DROP INDEX ""IX_TenantTrainers_GymId_IsDeleted"";

DROP INDEX ""IX_TenantTrainingPackages_GymId_IdempotencyKey"";

DROP INDEX ""IX_TenantTrainingPackages_GymId_MemberId"";

DROP INDEX ""IX_TenantTrainingPackages_MemberId"";

DROP INDEX ""IX_TenantTrainingPackages_MembershipId"";

DROP INDEX ""IX_TenantTrainingPackages_TrainerId"";

DROP INDEX ""IX_TenantTrainingSessions_GymId_IdempotencyKey"";

DROP INDEX ""IX_TenantTrainingSessions_GymId_MemberId_StartsAt"";

DROP INDEX ""IX_TenantTrainingSessions_GymId_TrainerId_StartsAt"";

DROP INDEX ""IX_TenantTrainingSessions_MembershipId"";

DROP INDEX ""IX_TenantTrainingSessions_PackageId"";

DROP INDEX ""IX_TenantWorkoutPrograms_GymId_IdempotencyKey"";

DROP INDEX ""IX_TenantWorkoutPrograms_GymId_MemberId"";

DROP INDEX ""IX_TenantWorkoutPrograms_GymId_MemberId_IsActive"";

DROP INDEX ""IX_TenantWorkoutPrograms_MemberId"";

DROP INDEX ""IX_TenantWorkoutPrograms_TrainerId"";

DROP INDEX ""IX_WalletTransactions_MemberId_IdempotencyKey"";

DROP INDEX ""IX_WhatsAppStatusEvents_CreatedAt"";

DROP INDEX ""IX_WhatsAppStatusEvents_EventHash"";

DROP INDEX ""IX_WhatsAppStatusEvents_SenderPhoneId_ProviderMessageId"";

DROP TABLE ""AutoPeakPricingConfigs"";

DROP TABLE ""CloudMemberSubscriptions"";

DROP TABLE ""CreditServicePricings"";

DROP TABLE ""GymPayouts"";

DROP TABLE ""GymReviews"";

DROP TABLE ""PeakPricingOverrides"";

DROP TABLE ""PricingAuditLogs"";

DROP TABLE ""RechargeRequests"";

DROP TABLE ""StockCountItems"";

DROP TABLE ""StockCounts"";

DROP TABLE ""TenantScanIntents"";

ALTER TABLE ""ChallengeParticipants""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""Progress"" SET DEFAULT 0,
	ALTER COLUMN ""Status"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""Challenges""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""TitleAr"" SET DEFAULT ''::character varying,
	ALTER COLUMN ""TitleEn"" SET DEFAULT ''::character varying,
	ALTER COLUMN ""GoalType"" SET DEFAULT 1,
	ALTER COLUMN ""TargetCount"" SET DEFAULT 1,
	ALTER COLUMN ""RewardCredits"" SET DEFAULT 0,
	ALTER COLUMN ""Status"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""CreditPackages""
	ALTER COLUMN ""BonusCredits"" SET DEFAULT 0,
	ALTER COLUMN ""IsActive"" SET DEFAULT true,
	ALTER COLUMN ""IsFeatured"" SET DEFAULT false,
	ALTER COLUMN ""SortOrder"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""CreditPurchases""
	ALTER COLUMN ""PaymentMethod"" SET DEFAULT 'mock'::character varying,
	ALTER COLUMN ""Status"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""DayPasses""
	ALTER COLUMN ""PurchasedAt"" SET DEFAULT now(),
	ALTER COLUMN ""EntryCount"" SET DEFAULT 0,
	ALTER COLUMN ""Status"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""GymAccessPricings""
	DROP COLUMN ""Timezone"",
	DROP COLUMN ""DayPassValidHours"",
	DROP COLUMN ""DayPassEntryCount"",
	DROP COLUMN ""IsActive"",
	ALTER COLUMN ""CreditsPerEntry"" SET DEFAULT 0,
	ALTER COLUMN ""AllowsNetworkAccess"" SET DEFAULT true,
	ALTER COLUMN ""HostPayoutPercent"" SET DEFAULT 80,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""GymPhotos""
	ALTER COLUMN ""SortOrder"" SET DEFAULT 0,
	ALTER COLUMN ""IsPrimary"" SET DEFAULT false,
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""GymWeeklyHours""
	ALTER COLUMN ""IsClosed"" SET DEFAULT false,
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""Gyms""
	ALTER COLUMN ""GenderPolicy"" SET DEFAULT 0,
	ALTER COLUMN ""IsPubliclyListed"" SET DEFAULT true;

ALTER TABLE ""MemberAchievements""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""UnlockedAt"" SET DEFAULT now(),
	ALTER COLUMN ""CreditsAwarded"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""MemberHealthSnapshots""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""StepCount"" SET DEFAULT 0,
	ALTER COLUMN ""Source"" TYPE character varying(64) USING ""Source""::character varying(64) /* TYPE change - table: MemberHealthSnapshots original: text new: character varying(64) */,
	ALTER COLUMN ""RewardApplied"" SET DEFAULT false,
	ALTER COLUMN ""CreditsAwarded"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""MemberRewardPreferences""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""LeaderboardOptIn"" SET DEFAULT true,
	ALTER COLUMN ""ActivityRewardsOptIn"" SET DEFAULT true,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""PaymentRequests""
	ALTER COLUMN ""ProofFileName"" TYPE character varying(512) USING ""ProofFileName""::character varying(512) /* TYPE change - table: PaymentRequests original: text new: character varying(512) */,
	ALTER COLUMN ""ProofContentType"" TYPE character varying(256) USING ""ProofContentType""::character varying(256) /* TYPE change - table: PaymentRequests original: text new: character varying(256) */;

ALTER TABLE ""ReferralCodes""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""TimesUsed"" SET DEFAULT 0,
	ALTER COLUMN ""TimesConverted"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""ReferralRewards""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""Status"" SET DEFAULT 0,
	ALTER COLUMN ""ReferrerCreditsAwarded"" SET DEFAULT 0,
	ALTER COLUMN ""RefereeCreditsAwarded"" SET DEFAULT 0,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""Subscriptions""
	ALTER COLUMN ""IsTrial"" SET DEFAULT false;

ALTER TABLE ""TenantAttendanceLogs""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""CheckedInAt"" SET DEFAULT now(),
	ALTER COLUMN ""Source"" SET DEFAULT 'manual'::character varying,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantClassBookings""
	DROP COLUMN ""AttendedAtUtc"",
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""Status"" SET DEFAULT 'Confirmed'::character varying,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantClassSessions""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""DurationMinutes"" SET DEFAULT 60,
	ALTER COLUMN ""Capacity"" SET DEFAULT 20,
	ALTER COLUMN ""CurrentBookings"" SET DEFAULT 0,
	ALTER COLUMN ""IsCancelled"" SET DEFAULT false,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantGymMembers""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""Status"" SET DEFAULT 'Active'::character varying,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantMemberships""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""AmountPaid"" SET DEFAULT 0,
	ALTER COLUMN ""Currency"" SET DEFAULT 'IQD'::character varying,
	ALTER COLUMN ""Status"" SET DEFAULT 'Active'::character varying,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false,
	ALTER COLUMN ""TotalAmount"" SET DEFAULT 0.0;

ALTER TABLE ""TenantPayments""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""Amount"" SET DEFAULT 0,
	ALTER COLUMN ""Currency"" SET DEFAULT 'IQD'::character varying,
	ALTER COLUMN ""Method"" SET DEFAULT 'Cash'::character varying,
	ALTER COLUMN ""ReceiptNumber"" SET DEFAULT 0,
	ALTER COLUMN ""PaidAt"" SET DEFAULT now(),
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantPlans""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""DurationDays"" SET DEFAULT 30,
	ALTER COLUMN ""Price"" SET DEFAULT 0,
	ALTER COLUMN ""Currency"" SET DEFAULT 'IQD'::character varying,
	ALTER COLUMN ""IsActive"" SET DEFAULT true,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""TenantSettings""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""UserFeaturePermissions""
	ALTER COLUMN ""Id"" SET DEFAULT gen_random_uuid(),
	ALTER COLUMN ""GrantedAt"" SET DEFAULT now(),
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""WalletTransactions""
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""Wallets""
	DROP COLUMN ""PaidCredits"",
	DROP COLUMN ""FreeCredits"",
	DROP COLUMN ""FreeCreditsExpiresAt"",
	ALTER COLUMN ""BalanceCredits"" SET DEFAULT 0,
	ALTER COLUMN ""LifetimeEarnedCredits"" SET DEFAULT 0,
	ALTER COLUMN ""LifetimeSpentCredits"" SET DEFAULT 0,
	ALTER COLUMN ""Currency"" SET DEFAULT 'IQD'::character varying,
	ALTER COLUMN ""CreatedAt"" SET DEFAULT now(),
	ALTER COLUMN ""IsDeleted"" SET DEFAULT false;

ALTER TABLE ""GymPhotos""
	ADD CONSTRAINT ""GymPhotos_pkey"" PRIMARY KEY (""Id"");

ALTER TABLE ""GymWeeklyHours""
	ADD CONSTRAINT ""GymWeeklyHours_pkey"" PRIMARY KEY (""Id"");

ALTER TABLE ""ChallengeParticipants""
	ADD CONSTRAINT ""ChallengeParticipants_ChallengeId_fkey"" FOREIGN KEY (""ChallengeId"") REFERENCES cloud.""Challenges""(""Id"") ON DELETE CASCADE;

ALTER TABLE ""TenantMembershipAccessBranches""
	ADD CONSTRAINT ""FK_TenantMembershipAccessBranches_GymBranches_BranchId"" FOREIGN KEY (""BranchId"") REFERENCES cloud.""GymBranches""(""Id"") ON DELETE CASCADE;

SET LOCAL search_path TO DEFAULT;
");
        }
    }
}
