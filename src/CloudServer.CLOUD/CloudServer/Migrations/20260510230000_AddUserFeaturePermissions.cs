/*
 * Creates the UserFeaturePermissions table in the cloud schema, holding one row per user, gym and
 * feature name, with raw SQL; Down drops the table.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20260510230000_AddUserFeaturePermissions")]
    public class AddUserFeaturePermissions : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS makes each statement skip a table or index that already exists,
            // leaving its columns as they are. Id and the timestamps default to database values.
            // The unique index allows one row per UserId, GymId and Feature, soft-deleted rows
            // included, and the second index serves lookups by gym, then by user.
            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS cloud.""UserFeaturePermissions"" (
    ""Id"" uuid NOT NULL DEFAULT gen_random_uuid(),
    ""UserId"" uuid NOT NULL,
    ""GymId"" uuid NOT NULL,
    ""Feature"" character varying(128) NOT NULL,
    ""GrantedAt"" timestamp with time zone NOT NULL DEFAULT NOW(),
    ""GrantedByUserId"" uuid,
    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT NOW(),
    ""UpdatedAt"" timestamp with time zone,
    ""DeletedAt"" timestamp with time zone,
    ""IsDeleted"" boolean NOT NULL DEFAULT false,
    CONSTRAINT ""PK_UserFeaturePermissions"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_UserFeaturePermissions_UserId_GymId_Feature""
    ON cloud.""UserFeaturePermissions"" (""UserId"", ""GymId"", ""Feature"");
CREATE INDEX IF NOT EXISTS ""IX_UserFeaturePermissions_GymId_UserId""
    ON cloud.""UserFeaturePermissions"" (""GymId"", ""UserId"");
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops both of its indexes in PostgreSQL.
            migrationBuilder.Sql("DROP TABLE IF EXISTS cloud.\"UserFeaturePermissions\";");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
