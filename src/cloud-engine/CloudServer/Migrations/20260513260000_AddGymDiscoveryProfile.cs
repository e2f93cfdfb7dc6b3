/*
 * Extends Gyms with location, address, gender policy, categories, cover photo, short descriptions
 * and a public listing flag. It also adds two child tables, one for profile photos and one for
 * weekly opening hours. Both child tables are indexed by GymId and are deleted along with their
 * gym. Down drops the child tables first, then the two new Gyms indexes, then the added columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513260000_AddGymDiscoveryProfile")]
    public class AddGymDiscoveryProfile : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column defaults give existing gyms GenderPolicy 0 and IsPubliclyListed true, so
            // every gym already stored is listed once this runs. The City index relies on Gyms
            // already having a City column. Unlike the wallet tables, CreatedAt on GymPhotos and
            // GymWeeklyHours has no default, so inserts must supply it. The unique (GymId,
            // DayOfWeek) index allows at most one hours row per gym for each DayOfWeek value.
            migrationBuilder.Sql(@"
-- Extend Gyms with discovery / map / profile fields.
ALTER TABLE cloud.""Gyms""
    ADD COLUMN IF NOT EXISTS ""Latitude""           double precision NULL,
    ADD COLUMN IF NOT EXISTS ""Longitude""          double precision NULL,
    ADD COLUMN IF NOT EXISTS ""AddressLine""        varchar(512)     NULL,
    ADD COLUMN IF NOT EXISTS ""GenderPolicy""       integer          NOT NULL DEFAULT 0,
    ADD COLUMN IF NOT EXISTS ""Categories""         varchar(256)     NULL,
    ADD COLUMN IF NOT EXISTS ""CoverPhotoUrl""      varchar(1024)    NULL,
    ADD COLUMN IF NOT EXISTS ""ShortDescriptionAr"" text             NULL,
    ADD COLUMN IF NOT EXISTS ""ShortDescriptionEn"" text             NULL,
    ADD COLUMN IF NOT EXISTS ""IsPubliclyListed""   boolean          NOT NULL DEFAULT true;

CREATE INDEX IF NOT EXISTS ""IX_Gyms_IsPubliclyListed_GenderPolicy""
    ON cloud.""Gyms"" (""IsPubliclyListed"", ""GenderPolicy"");
CREATE INDEX IF NOT EXISTS ""IX_Gyms_City"" ON cloud.""Gyms"" (""City"");

-- Photos on the public profile (cover image is on Gyms.CoverPhotoUrl).
CREATE TABLE IF NOT EXISTS cloud.""GymPhotos"" (
    ""Id""        uuid          NOT NULL PRIMARY KEY,
    ""CreatedAt"" timestamptz   NOT NULL,
    ""UpdatedAt"" timestamptz   NULL,
    ""GymId""     uuid          NOT NULL,
    ""Url""       varchar(1024) NOT NULL,
    ""CaptionAr"" text          NULL,
    ""CaptionEn"" text          NULL,
    ""SortOrder"" integer       NOT NULL DEFAULT 0,
    ""IsPrimary"" boolean       NOT NULL DEFAULT false,
    CONSTRAINT ""FK_GymPhotos_Gyms_GymId"" FOREIGN KEY (""GymId"")
        REFERENCES cloud.""Gyms"" (""Id"") ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ""IX_GymPhotos_GymId_SortOrder""
    ON cloud.""GymPhotos"" (""GymId"", ""SortOrder"");

-- Weekly opening hours, one row per (Gym, DayOfWeek 0..6).
CREATE TABLE IF NOT EXISTS cloud.""GymWeeklyHours"" (
    ""Id""         uuid        NOT NULL PRIMARY KEY,
    ""CreatedAt""  timestamptz NOT NULL,
    ""UpdatedAt""  timestamptz NULL,
    ""GymId""      uuid        NOT NULL,
    ""DayOfWeek""  integer     NOT NULL,
    ""OpenLocal""  varchar(5)  NULL,
    ""CloseLocal"" varchar(5)  NULL,
    ""IsClosed""   boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""FK_GymWeeklyHours_Gyms_GymId"" FOREIGN KEY (""GymId"")
        REFERENCES cloud.""Gyms"" (""Id"") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_GymWeeklyHours_GymId_DayOfWeek""
    ON cloud.""GymWeeklyHours"" (""GymId"", ""DayOfWeek"");
",
            suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up. The child tables go first, and the Gyms indexes are dropped before the
            // columns they cover. City itself stays because Up did not add it.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS cloud.""GymWeeklyHours"";
DROP TABLE IF EXISTS cloud.""GymPhotos"";
DROP INDEX IF EXISTS cloud.""IX_Gyms_City"";
DROP INDEX IF EXISTS cloud.""IX_Gyms_IsPubliclyListed_GenderPolicy"";
ALTER TABLE cloud.""Gyms""
    DROP COLUMN IF EXISTS ""IsPubliclyListed"",
    DROP COLUMN IF EXISTS ""ShortDescriptionEn"",
    DROP COLUMN IF EXISTS ""ShortDescriptionAr"",
    DROP COLUMN IF EXISTS ""CoverPhotoUrl"",
    DROP COLUMN IF EXISTS ""Categories"",
    DROP COLUMN IF EXISTS ""GenderPolicy"",
    DROP COLUMN IF EXISTS ""AddressLine"",
    DROP COLUMN IF EXISTS ""Longitude"",
    DROP COLUMN IF EXISTS ""Latitude"";
",
            suppressTransaction: false);
        }

        /// <summary>
        /// Declares no target model, so the schema change lives only in the SQL.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
