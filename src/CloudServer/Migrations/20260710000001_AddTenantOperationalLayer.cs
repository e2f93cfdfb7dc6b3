/*
 * Creates eight tenant-scoped tables in the cloud schema for members, plans, memberships,
 * payments, attendance, class sessions, bookings and per-gym settings, all through one raw SQL
 * batch rather than EF schema operations; Up creates them with their indexes and Down drops them.
 * Every table has the same base shape: a uuid Id generated by the database, a GymId, and the
 * CreatedAt, UpdatedAt, DeletedAt and IsDeleted columns for soft deletion. Rows refer to one
 * another only through plain uuid columns (MemberId, PlanId, MembershipId, SessionId). No foreign
 * keys are declared, so the database neither checks those links nor cascades deletes.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// يضيف طبقة العمل اليومي للتينانت:
    ///   جداول TenantGymMembers / TenantPlans / TenantMemberships /
    ///   TenantPayments / TenantAttendanceLogs / TenantClassSessions /
    ///   TenantClassBookings / TenantSettings
    /// كلها تحت schema cloud مع GymId NOT NULL للعزل.
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260710000001_AddTenantOperationalLayer")]
    public class AddTenantOperationalLayer : Migration
    {
        /// <summary>
        /// Every CREATE TABLE and CREATE INDEX uses IF NOT EXISTS, so running Up where a table
        /// already exists skips it instead of failing. An existing table keeps its old columns even
        /// if they differ from this definition. Ids default to gen_random_uuid(), so an insert that
        /// omits Id still gets a key. CreatedAt, PaidAt and CheckedInAt default to now() at insert
        /// time. Plans default to 30 days, sessions to 60 minutes and a capacity of 20. Money
        /// columns are numeric(18,2), so an amount of 12500.755 is stored rounded to 12500.76.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every secondary index leads with GymId, so queries for one gym filtered by status,
            // date, phone or member can use them. Three unique indexes set hard rules. Receipt
            // numbers must be unique per gym, and ReceiptNumber defaults to 0, so if two payments
            // in the same gym omit it, the first gets 0 and the second is rejected. A member can
            // have only one booking row per session, whatever its Status or IsDeleted, so booking
            // again after a cancellation must update that row. TenantSettings allows one row per
            // gym, including soft-deleted rows. CurrentBookings is a plain counter that nothing
            // here ties to the booking rows.
            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""TenantGymMembers"" (
    ""Id""          uuid                        NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""       uuid                        NOT NULL,
    ""FullName""    character varying(256)       NOT NULL,
    ""PhoneNumber"" character varying(32),
    ""Email""       character varying(256),
    ""Notes""       text,
    ""Gender""      character varying(16),
    ""BirthDate""   timestamp with time zone,
    ""PhotoUrl""    text,
    ""Status""      character varying(32)        NOT NULL DEFAULT 'Active',
    ""CreatedAt""   timestamp with time zone     NOT NULL DEFAULT now(),
    ""UpdatedAt""   timestamp with time zone,
    ""DeletedAt""   timestamp with time zone,
    ""IsDeleted""   boolean                      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantGymMembers"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_IsDeleted""
    ON cloud.""TenantGymMembers"" (""GymId"", ""IsDeleted"");
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_PhoneNumber""
    ON cloud.""TenantGymMembers"" (""GymId"", ""PhoneNumber"");
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_Status""
    ON cloud.""TenantGymMembers"" (""GymId"", ""Status"");

CREATE TABLE IF NOT EXISTS cloud.""TenantPlans"" (
    ""Id""           uuid                        NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""        uuid                        NOT NULL,
    ""Name""         character varying(256)       NOT NULL,
    ""DurationDays"" integer                      NOT NULL DEFAULT 30,
    ""Price""        numeric(18,2)                NOT NULL DEFAULT 0,
    ""Currency""     character varying(8)         NOT NULL DEFAULT 'IQD',
    ""ClassCredits"" integer,
    ""IsActive""     boolean                      NOT NULL DEFAULT true,
    ""Notes""        text,
    ""CreatedAt""    timestamp with time zone     NOT NULL DEFAULT now(),
    ""UpdatedAt""    timestamp with time zone,
    ""DeletedAt""    timestamp with time zone,
    ""IsDeleted""    boolean                      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantPlans"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantPlans_GymId_IsDeleted""
    ON cloud.""TenantPlans"" (""GymId"", ""IsDeleted"");

CREATE TABLE IF NOT EXISTS cloud.""TenantMemberships"" (
    ""Id""                  uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""               uuid                    NOT NULL,
    ""MemberId""            uuid                    NOT NULL,
    ""PlanId""              uuid                    NOT NULL,
    ""AmountPaid""          numeric(18,2)            NOT NULL DEFAULT 0,
    ""Currency""            character varying(8)     NOT NULL DEFAULT 'IQD',
    ""StartDate""           timestamp with time zone NOT NULL,
    ""EndDate""             timestamp with time zone NOT NULL,
    ""Status""              character varying(32)    NOT NULL DEFAULT 'Active',
    ""FreezeRemainingDays"" integer,
    ""FrozenAt""            timestamp with time zone,
    ""Notes""               text,
    ""CreatedAt""           timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamp with time zone,
    ""DeletedAt""           timestamp with time zone,
    ""IsDeleted""           boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantMemberships"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_EndDate""
    ON cloud.""TenantMemberships"" (""GymId"", ""EndDate"");
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_MemberId""
    ON cloud.""TenantMemberships"" (""GymId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_Status""
    ON cloud.""TenantMemberships"" (""GymId"", ""Status"");

CREATE TABLE IF NOT EXISTS cloud.""TenantPayments"" (
    ""Id""            uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""         uuid                    NOT NULL,
    ""MemberId""      uuid                    NOT NULL,
    ""MembershipId""  uuid,
    ""Amount""        numeric(18,2)            NOT NULL DEFAULT 0,
    ""Currency""      character varying(8)     NOT NULL DEFAULT 'IQD',
    ""Method""        character varying(32)    NOT NULL DEFAULT 'Cash',
    ""Reference""     text,
    ""ReceiptNumber"" bigint                   NOT NULL DEFAULT 0,
    ""PaidAt""        timestamp with time zone NOT NULL DEFAULT now(),
    ""Notes""         text,
    ""CreatedAt""     timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""     timestamp with time zone,
    ""DeletedAt""     timestamp with time zone,
    ""IsDeleted""     boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantPayments"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_MemberId""
    ON cloud.""TenantPayments"" (""GymId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_PaidAt""
    ON cloud.""TenantPayments"" (""GymId"", ""PaidAt"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_ReceiptNumber""
    ON cloud.""TenantPayments"" (""GymId"", ""ReceiptNumber"");

CREATE TABLE IF NOT EXISTS cloud.""TenantAttendanceLogs"" (
    ""Id""          uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""       uuid                    NOT NULL,
    ""MemberId""    uuid                    NOT NULL,
    ""CheckedInAt"" timestamp with time zone NOT NULL DEFAULT now(),
    ""Source""      character varying(32)    NOT NULL DEFAULT 'manual',
    ""Notes""       text,
    ""CreatedAt""   timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""   timestamp with time zone,
    ""DeletedAt""   timestamp with time zone,
    ""IsDeleted""   boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantAttendanceLogs"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantAttendanceLogs_GymId_CheckedInAt""
    ON cloud.""TenantAttendanceLogs"" (""GymId"", ""CheckedInAt"");
CREATE INDEX IF NOT EXISTS ""IX_TenantAttendanceLogs_GymId_MemberId""
    ON cloud.""TenantAttendanceLogs"" (""GymId"", ""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""TenantClassSessions"" (
    ""Id""              uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""           uuid                    NOT NULL,
    ""Title""           character varying(256)   NOT NULL,
    ""TrainerName""     character varying(256),
    ""StartsAt""        timestamp with time zone NOT NULL,
    ""DurationMinutes"" integer                  NOT NULL DEFAULT 60,
    ""Capacity""        integer                  NOT NULL DEFAULT 20,
    ""CurrentBookings"" integer                  NOT NULL DEFAULT 0,
    ""Location""        character varying(256),
    ""IsCancelled""     boolean                  NOT NULL DEFAULT false,
    ""Notes""           text,
    ""CreatedAt""       timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""       timestamp with time zone,
    ""DeletedAt""       timestamp with time zone,
    ""IsDeleted""       boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantClassSessions"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantClassSessions_GymId_IsCancelled""
    ON cloud.""TenantClassSessions"" (""GymId"", ""IsCancelled"");
CREATE INDEX IF NOT EXISTS ""IX_TenantClassSessions_GymId_StartsAt""
    ON cloud.""TenantClassSessions"" (""GymId"", ""StartsAt"");

CREATE TABLE IF NOT EXISTS cloud.""TenantClassBookings"" (
    ""Id""          uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""       uuid                    NOT NULL,
    ""SessionId""   uuid                    NOT NULL,
    ""MemberId""    uuid                    NOT NULL,
    ""Status""      character varying(32)    NOT NULL DEFAULT 'Confirmed',
    ""CancelledAt"" timestamp with time zone,
    ""CreatedAt""   timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""   timestamp with time zone,
    ""DeletedAt""   timestamp with time zone,
    ""IsDeleted""   boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantClassBookings"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantClassBookings_GymId_MemberId""
    ON cloud.""TenantClassBookings"" (""GymId"", ""MemberId"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantClassBookings_SessionId_MemberId""
    ON cloud.""TenantClassBookings"" (""SessionId"", ""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""TenantSettings"" (
    ""Id""           uuid                    NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""        uuid                    NOT NULL,
    ""LogoUrl""      text,
    ""PrimaryColor"" text,
    ""AccentColor""  text,
    ""NameOverride"" text,
    ""AddressLine""  text,
    ""PhoneNumber""  text,
    ""WhatsApp""     text,
    ""OpenHours""    text,
    ""CreatedAt""    timestamp with time zone NOT NULL DEFAULT now(),
    ""UpdatedAt""    timestamp with time zone,
    ""DeletedAt""    timestamp with time zone,
    ""IsDeleted""    boolean                  NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantSettings"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantSettings_GymId""
    ON cloud.""TenantSettings"" (""GymId"");

");
        }

        /// <summary>
        /// Rolling back removes all eight tables, every row in them and their indexes. Bookings are
        /// dropped before sessions, and memberships and payments before plans and members. With no
        /// foreign keys, though, the database does not force this order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets the rollback complete even when some of these tables are already
            // absent; reapplying Up afterwards recreates them empty.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS cloud.""TenantClassBookings"";
DROP TABLE IF EXISTS cloud.""TenantClassSessions"";
DROP TABLE IF EXISTS cloud.""TenantAttendanceLogs"";
DROP TABLE IF EXISTS cloud.""TenantPayments"";
DROP TABLE IF EXISTS cloud.""TenantMemberships"";
DROP TABLE IF EXISTS cloud.""TenantPlans"";
DROP TABLE IF EXISTS cloud.""TenantGymMembers"";
DROP TABLE IF EXISTS cloud.""TenantSettings"";
");
        }
    }
}
