/*
 * Creates the credit-wallet schema inside the cloud Postgres schema through one raw SQL batch. It
 * covers member wallets with running balances and a ledger of wallet transactions, buyable credit
 * packages and the purchases made from them, per-gym entry pricing, and day passes bought at a
 * gym. Tables point at each other through uuid columns, but only some of these links are declared
 * foreign keys. WalletTransactions needs Wallets, CreditPurchases needs CreditPackages, and
 * GymAccessPricings and DayPasses need an existing Gyms table. Down removes the same six tables in
 * an order that respects those keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// Binds the migration to the CloudDb context. EF Core orders migrations by the id in the
    /// Migration attribute, so this runs before the later migrations that add idempotency indexes
    /// to CreditPurchases and DayPasses.
    /// </summary>
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513210000_AddWalletAndCredits")]
    public class AddWalletAndCredits : Migration
    {
        /// <summary>
        /// Every statement uses IF NOT EXISTS, so an existing table or index is skipped and keeps
        /// whatever shape it already has. The unique index on Wallets.MemberId allows one wallet
        /// per member, and because it is not partial, a row with IsDeleted true still holds that
        /// slot. WalletTransactions.IdempotencyKey is required and unique across all wallets, so a
        /// second ledger row reusing a key fails with a unique violation. GymAccessPricings allows
        /// one row per gym, and HostPayoutPercent defaults to 80. CreditPurchases.PaymentMethod
        /// defaults to 'mock'.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All tables are created with Postgres-only DDL.
            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""Wallets"" (
    ""Id"" uuid NOT NULL,
    ""MemberId"" uuid NOT NULL,
    ""GymId"" uuid NOT NULL,
    ""BalanceCredits"" bigint NOT NULL DEFAULT 0,
    ""LifetimeEarnedCredits"" bigint NOT NULL DEFAULT 0,
    ""LifetimeSpentCredits"" bigint NOT NULL DEFAULT 0,
    ""Currency"" character varying(8) NOT NULL DEFAULT 'IQD',
    ""LastActivityAt"" timestamp with time zone,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_Wallets"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Wallets_MemberId"" ON cloud.""Wallets"" (""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_Wallets_GymId"" ON cloud.""Wallets"" (""GymId"");

CREATE TABLE IF NOT EXISTS cloud.""WalletTransactions"" (
    ""Id"" uuid NOT NULL,
    ""WalletId"" uuid NOT NULL,
    ""MemberId"" uuid NOT NULL,
    ""Type"" integer NOT NULL,
    ""Direction"" integer NOT NULL,
    ""Credits"" bigint NOT NULL,
    ""BalanceAfter"" bigint NOT NULL,
    ""GymId"" uuid,
    ""Reference"" text,
    ""IdempotencyKey"" character varying(96) NOT NULL,
    ""NoteAr"" text,
    ""NoteEn"" text,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_WalletTransactions"" PRIMARY KEY (""Id""),
    CONSTRAINT ""FK_WalletTransactions_Wallets_WalletId""
        FOREIGN KEY (""WalletId"") REFERENCES cloud.""Wallets"" (""Id"") ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_WalletTransactions_IdempotencyKey""
    ON cloud.""WalletTransactions"" (""IdempotencyKey"");
CREATE INDEX IF NOT EXISTS ""IX_WalletTransactions_WalletId_CreatedAt""
    ON cloud.""WalletTransactions"" (""WalletId"", ""CreatedAt"");
CREATE INDEX IF NOT EXISTS ""IX_WalletTransactions_MemberId_CreatedAt""
    ON cloud.""WalletTransactions"" (""MemberId"", ""CreatedAt"");

CREATE TABLE IF NOT EXISTS cloud.""CreditPackages"" (
    ""Id"" uuid NOT NULL,
    ""Code"" character varying(48) NOT NULL,
    ""NameAr"" text NOT NULL,
    ""NameEn"" text NOT NULL,
    ""DescriptionAr"" text,
    ""DescriptionEn"" text,
    ""Credits"" bigint NOT NULL,
    ""BonusCredits"" bigint NOT NULL DEFAULT 0,
    ""PriceIqd"" numeric(18,2) NOT NULL,
    ""IsActive"" boolean NOT NULL DEFAULT true,
    ""IsFeatured"" boolean NOT NULL DEFAULT false,
    ""SortOrder"" integer NOT NULL DEFAULT 0,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_CreditPackages"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CreditPackages_Code"" ON cloud.""CreditPackages"" (""Code"");

CREATE TABLE IF NOT EXISTS cloud.""CreditPurchases"" (
    ""Id"" uuid NOT NULL,
    ""PackageId"" uuid NOT NULL,
    ""MemberId"" uuid NOT NULL,
    ""WalletId"" uuid NOT NULL,
    ""PriceIqd"" numeric(18,2) NOT NULL,
    ""CreditsAdded"" bigint NOT NULL,
    ""PaymentMethod"" character varying(32) NOT NULL DEFAULT 'mock',
    ""PaymentReference"" text,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""CompletedAt"" timestamp with time zone,
    ""FailureReason"" text,
    ""WalletTransactionId"" uuid,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_CreditPurchases"" PRIMARY KEY (""Id""),
    CONSTRAINT ""FK_CreditPurchases_CreditPackages_PackageId""
        FOREIGN KEY (""PackageId"") REFERENCES cloud.""CreditPackages"" (""Id"") ON DELETE RESTRICT
);

CREATE INDEX IF NOT EXISTS ""IX_CreditPurchases_MemberId_CreatedAt""
    ON cloud.""CreditPurchases"" (""MemberId"", ""CreatedAt"");
CREATE INDEX IF NOT EXISTS ""IX_CreditPurchases_Status"" ON cloud.""CreditPurchases"" (""Status"");

CREATE TABLE IF NOT EXISTS cloud.""GymAccessPricings"" (
    ""Id"" uuid NOT NULL,
    ""GymId"" uuid NOT NULL,
    ""CreditsPerEntry"" bigint NOT NULL DEFAULT 0,
    ""PeakCreditsPerEntry"" bigint,
    ""PeakStartLocal"" character varying(5),
    ""PeakEndLocal"" character varying(5),
    ""DayPassCredits"" bigint,
    ""AllowsNetworkAccess"" boolean NOT NULL DEFAULT true,
    ""MaxNetworkVisitorsPerDay"" integer,
    ""HostPayoutPercent"" integer NOT NULL DEFAULT 80,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_GymAccessPricings"" PRIMARY KEY (""Id""),
    CONSTRAINT ""FK_GymAccessPricings_Gyms_GymId""
        FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms"" (""Id"") ON DELETE CASCADE
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_GymAccessPricings_GymId""
    ON cloud.""GymAccessPricings"" (""GymId"");

CREATE TABLE IF NOT EXISTS cloud.""DayPasses"" (
    ""Id"" uuid NOT NULL,
    ""MemberId"" uuid NOT NULL,
    ""WalletId"" uuid NOT NULL,
    ""GymId"" uuid NOT NULL,
    ""CreditsCharged"" bigint NOT NULL,
    ""PurchasedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""ValidFromUtc"" timestamp with time zone NOT NULL,
    ""ValidUntilUtc"" timestamp with time zone NOT NULL,
    ""EntryCount"" integer NOT NULL DEFAULT 0,
    ""LastUsedAt"" timestamp with time zone,
    ""Status"" integer NOT NULL DEFAULT 0,
    ""WalletTransactionId"" uuid,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt"" timestamp with time zone NULL,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_DayPasses"" PRIMARY KEY (""Id""),
    CONSTRAINT ""FK_DayPasses_Gyms_GymId""
        FOREIGN KEY (""GymId"") REFERENCES cloud.""Gyms"" (""Id"") ON DELETE RESTRICT
);

CREATE INDEX IF NOT EXISTS ""IX_DayPasses_MemberId_GymId_ValidUntilUtc""
    ON cloud.""DayPasses"" (""MemberId"", ""GymId"", ""ValidUntilUtc"");
CREATE INDEX IF NOT EXISTS ""IX_DayPasses_GymId_ValidFromUtc""
    ON cloud.""DayPasses"" (""GymId"", ""ValidFromUtc"");
CREATE INDEX IF NOT EXISTS ""IX_DayPasses_Status"" ON cloud.""DayPasses"" (""Status"");
",
            suppressTransaction: false);
        }

        /// <summary>
        /// Drops each referencing table before the table it points to. DayPasses and
        /// GymAccessPricings go first because they reference only Gyms, which stays in place.
        /// CreditPurchases goes before CreditPackages because of its RESTRICT key, and
        /// WalletTransactions goes before Wallets. Dropping a table discards its rows and its
        /// indexes.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With suppressTransaction false, the batch runs inside the migration transaction.
            // Postgres DDL is transactional, so a failing statement also undoes the drops that ran
            // before it.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS cloud.""DayPasses"";
DROP TABLE IF EXISTS cloud.""GymAccessPricings"";
DROP TABLE IF EXISTS cloud.""CreditPurchases"";
DROP TABLE IF EXISTS cloud.""CreditPackages"";
DROP TABLE IF EXISTS cloud.""WalletTransactions"";
DROP TABLE IF EXISTS cloud.""Wallets"";
",
            suppressTransaction: false);
        }

        /// <summary>
        /// Declares no target model, so the schema this migration produces exists only in the raw
        /// SQL.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
