/*
 * Creates the database tables for achievements, challenges, referrals, reward preferences and
 * weekly step snapshots in the cloud schema, using raw PostgreSQL SQL instead of the migration
 * builder's table API. Up runs seven SQL batches in order, and Challenges must exist before
 * ChallengeParticipants because of its foreign key. Down drops the same tables in reverse order.
 * Every table shares the same shape of a uuid key generated on the server, CreatedAt defaulting to
 * now(), and the UpdatedAt, DeletedAt and IsDeleted columns for soft deletion.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// Adds the Rewards & Referrals Engine tables.
    ///   - cloud.MemberAchievements
    ///   - cloud.Challenges
    ///   - cloud.ChallengeParticipants
    ///   - cloud.ReferralCodes
    ///   - cloud.ReferralRewards
    ///   - cloud.MemberRewardPreferences
    ///   - cloud.MemberHealthSnapshots
    ///
    /// Idempotent — all CREATE statements use IF NOT EXISTS / CREATE UNIQUE INDEX IF NOT EXISTS.
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260519000010_AddRewardsAndReferrals")]
    public class AddRewardsAndReferrals : Migration
    {
        /// <summary>
        /// Each batch creates one table and its indexes. Because of IF NOT EXISTS, an existing
        /// table with the same name is left as it is, even if its columns differ from these. Index
        /// checks also match by name only.
        /// </summary>
        protected override void Up(MigrationBuilder m)
        {
            // The unique (MemberId, Type) index has no filter on IsDeleted, so a soft-deleted
            // achievement still blocks a second row of the same type for that member. Such an
            // insert fails with a unique violation. Ids default to gen_random_uuid(), so inserts
            // may leave Id out.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""MemberAchievements"" (
    ""Id""                  uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""            uuid         NOT NULL,
    ""HomeGymId""           uuid         NOT NULL,
    ""Type""                integer      NOT NULL,
    ""UnlockedAt""          timestamptz  NOT NULL DEFAULT now(),
    ""CreditsAwarded""      bigint       NOT NULL DEFAULT 0,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberAchievements"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberAchievements_MemberId_Type""
    ON cloud.""MemberAchievements"" (""MemberId"", ""Type"");

CREATE INDEX IF NOT EXISTS ""IX_MemberAchievements_MemberId""
    ON cloud.""MemberAchievements"" (""MemberId"");
", suppressTransaction: false);

            // StartsAt and EndsAt have no default, so every insert must supply both. GoalType and
            // TargetCount default to 1, and Status defaults to 0. The (Status, EndsAt) index
            // serves lookups that filter on an exact status and then a range of end times.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""Challenges"" (
    ""Id""            uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""TitleAr""       varchar(256) NOT NULL DEFAULT '',
    ""TitleEn""       varchar(256) NOT NULL DEFAULT '',
    ""DescriptionAr"" text,
    ""DescriptionEn"" text,
    ""GoalType""      integer      NOT NULL DEFAULT 1,
    ""TargetCount""   integer      NOT NULL DEFAULT 1,
    ""StartsAt""      timestamptz  NOT NULL,
    ""EndsAt""        timestamptz  NOT NULL,
    ""RewardCredits"" bigint       NOT NULL DEFAULT 0,
    ""Status""        integer      NOT NULL DEFAULT 0,
    ""CreatedAt""     timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""     timestamptz,
    ""DeletedAt""     timestamptz,
    ""IsDeleted""     boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_Challenges"" PRIMARY KEY (""Id"")
);

CREATE INDEX IF NOT EXISTS ""IX_Challenges_Status_EndsAt""
    ON cloud.""Challenges"" (""Status"", ""EndsAt"");
", suppressTransaction: false);

            // ON DELETE CASCADE removes participants only when a Challenge row is physically
            // deleted. Setting IsDeleted leaves them in place. The unique (ChallengeId, MemberId)
            // index lets a member hold one participant row per challenge, soft-deleted rows
            // included.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""ChallengeParticipants"" (
    ""Id""                  uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""ChallengeId""         uuid        NOT NULL REFERENCES cloud.""Challenges""(""Id"") ON DELETE CASCADE,
    ""MemberId""            uuid        NOT NULL,
    ""HomeGymId""           uuid        NOT NULL,
    ""Progress""            integer     NOT NULL DEFAULT 0,
    ""Status""              integer     NOT NULL DEFAULT 0,
    ""CompletedAt""         timestamptz,
    ""RewardedAt""          timestamptz,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ChallengeParticipants"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ChallengeParticipants_ChallengeId_MemberId""
    ON cloud.""ChallengeParticipants"" (""ChallengeId"", ""MemberId"");

CREATE INDEX IF NOT EXISTS ""IX_ChallengeParticipants_MemberId_Status""
    ON cloud.""ChallengeParticipants"" (""MemberId"", ""Status"");
", suppressTransaction: false);

            // Two unique indexes give each member at most one code and keep every code distinct
            // across all members. Code has no default and allows at most 16 characters, so callers
            // must generate and supply it.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""ReferralCodes"" (
    ""Id""             uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""       uuid        NOT NULL,
    ""HomeGymId""      uuid        NOT NULL,
    ""Code""           varchar(16) NOT NULL,
    ""TimesUsed""      integer     NOT NULL DEFAULT 0,
    ""TimesConverted"" integer     NOT NULL DEFAULT 0,
    ""CreatedAt""      timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""      timestamptz,
    ""DeletedAt""      timestamptz,
    ""IsDeleted""      boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ReferralCodes"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ReferralCodes_Code""
    ON cloud.""ReferralCodes"" (""Code"");

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ReferralCodes_MemberId""
    ON cloud.""ReferralCodes"" (""MemberId"");
", suppressTransaction: false);

            // ReferralCode is stored as a plain varchar(16) copy of the code, with no foreign key
            // to ReferralCodes. Nothing at the database level prevents several reward rows for the
            // same referee. The referrer and referee each get their own nullable transaction id
            // and credit amount, both defaulting to 0.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""ReferralRewards"" (
    ""Id""                      uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""ReferrerId""              uuid        NOT NULL,
    ""ReferrerGymId""           uuid        NOT NULL,
    ""RefereeMemberId""         uuid        NOT NULL,
    ""RefereeGymId""            uuid        NOT NULL,
    ""ReferralCode""            varchar(16) NOT NULL,
    ""Status""                  integer     NOT NULL DEFAULT 0,
    ""FirstVisitAt""            timestamptz,
    ""ReferrerCreditsAwarded""  bigint      NOT NULL DEFAULT 0,
    ""RefereeCreditsAwarded""   bigint      NOT NULL DEFAULT 0,
    ""ReferrerTransactionId""   uuid,
    ""RefereeTransactionId""    uuid,
    ""CreatedAt""               timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""               timestamptz,
    ""DeletedAt""               timestamptz,
    ""IsDeleted""               boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ReferralRewards"" PRIMARY KEY (""Id"")
);

CREATE INDEX IF NOT EXISTS ""IX_ReferralRewards_ReferrerId""
    ON cloud.""ReferralRewards"" (""ReferrerId"");

CREATE INDEX IF NOT EXISTS ""IX_ReferralRewards_RefereeMemberId""
    ON cloud.""ReferralRewards"" (""RefereeMemberId"");

CREATE INDEX IF NOT EXISTS ""IX_ReferralRewards_RefereeMemberId_Status""
    ON cloud.""ReferralRewards"" (""RefereeMemberId"", ""Status"");
", suppressTransaction: false);

            // Both opt-ins default to true, so a row inserted with only MemberId counts as opted
            // in to leaderboards and activity rewards. The unique index allows one preference row
            // per member.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""MemberRewardPreferences"" (
    ""Id""                   uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""             uuid        NOT NULL,
    ""LeaderboardOptIn""     boolean     NOT NULL DEFAULT true,
    ""ActivityRewardsOptIn"" boolean     NOT NULL DEFAULT true,
    ""CreatedAt""            timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""            timestamptz,
    ""DeletedAt""            timestamptz,
    ""IsDeleted""            boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberRewardPreferences"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberRewardPreferences_MemberId""
    ON cloud.""MemberRewardPreferences"" (""MemberId"");
", suppressTransaction: false);

            // Uniqueness is on the exact WeekStartDate instant. Two timestamps inside the same
            // week, for example Monday 00:00 UTC and Monday 03:00 UTC, count as separate rows, so
            // callers must normalise the week start before inserting. The (RewardApplied,
            // WeekStartDate) index serves scans for snapshots by reward state and week.
            m.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""MemberHealthSnapshots"" (
    ""Id""                  uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""            uuid        NOT NULL,
    ""HomeGymId""           uuid        NOT NULL,
    ""WeekStartDate""       timestamptz NOT NULL,
    ""StepCount""           bigint      NOT NULL DEFAULT 0,
    ""Source""              varchar(64),
    ""RewardApplied""       boolean     NOT NULL DEFAULT false,
    ""CreditsAwarded""      bigint      NOT NULL DEFAULT 0,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberHealthSnapshots"" PRIMARY KEY (""Id"")
);

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberHealthSnapshots_MemberId_WeekStartDate""
    ON cloud.""MemberHealthSnapshots"" (""MemberId"", ""WeekStartDate"");

CREATE INDEX IF NOT EXISTS ""IX_MemberHealthSnapshots_RewardApplied_WeekStartDate""
    ON cloud.""MemberHealthSnapshots"" (""RewardApplied"", ""WeekStartDate"");
", suppressTransaction: false);
        }

        /// <summary>
        /// IF EXISTS lets each drop run even when its table is absent, and dropping a table also
        /// drops its indexes.
        /// </summary>
        protected override void Down(MigrationBuilder m)
        {
            m.Sql(@"DROP TABLE IF EXISTS cloud.""MemberHealthSnapshots"";", suppressTransaction: false);
            m.Sql(@"DROP TABLE IF EXISTS cloud.""MemberRewardPreferences"";", suppressTransaction: false);
            m.Sql(@"DROP TABLE IF EXISTS cloud.""ReferralRewards"";", suppressTransaction: false);
            m.Sql(@"DROP TABLE IF EXISTS cloud.""ReferralCodes"";", suppressTransaction: false);
            // ChallengeParticipants is dropped before Challenges because its foreign key
            // references Challenges.
            m.Sql(@"DROP TABLE IF EXISTS cloud.""ChallengeParticipants"";", suppressTransaction: false);
            m.Sql(@"DROP TABLE IF EXISTS cloud.""Challenges"";", suppressTransaction: false);
            m.Sql(@"DROP TABLE IF EXISTS cloud.""MemberAchievements"";", suppressTransaction: false);
        }
    }
}
