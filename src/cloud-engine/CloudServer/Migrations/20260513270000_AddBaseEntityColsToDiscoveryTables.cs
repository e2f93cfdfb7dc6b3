/*
 * Adds DeletedAt and IsDeleted to GymPhotos and GymWeeklyHours, the same soft-delete pair the
 * wallet and credit tables carry. Down removes them again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513270000_AddBaseEntityColsToDiscoveryTables")]
    public class AddBaseEntityColsToDiscoveryTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get IsDeleted false and a null DeletedAt. The unique (GymId,
            // DayOfWeek) index on GymWeeklyHours is not partial, so a row marked deleted still
            // blocks a new row for the same gym and day.
            migrationBuilder.Sql(@"
ALTER TABLE cloud.""GymPhotos""
    ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamptz NULL,
    ADD COLUMN IF NOT EXISTS ""IsDeleted"" boolean     NOT NULL DEFAULT false;

ALTER TABLE cloud.""GymWeeklyHours""
    ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamptz NULL,
    ADD COLUMN IF NOT EXISTS ""IsDeleted"" boolean     NOT NULL DEFAULT false;
",
            suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the columns in the reverse order from how Up added them. This removes any
            // soft-delete marks stored on those rows.
            migrationBuilder.Sql(@"
ALTER TABLE cloud.""GymWeeklyHours""
    DROP COLUMN IF EXISTS ""IsDeleted"",
    DROP COLUMN IF EXISTS ""DeletedAt"";

ALTER TABLE cloud.""GymPhotos""
    DROP COLUMN IF EXISTS ""IsDeleted"",
    DROP COLUMN IF EXISTS ""DeletedAt"";
",
            suppressTransaction: false);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
