/*
 * Adds a key-value settings table to the cloud schema, with a unique index on its key, and two
 * read-only views that split AspNetUsers rows by their Scope value. Down undoes each step in
 * reverse order: the views first, then the index and the table.
 */
using System;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to CloudDb. The id in the Migration attribute
    /// sets its place among that context's migrations, which are applied in id order.
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260510220000_AddCloudSystemSetting")]
    public class AddCloudSystemSetting : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CloudSystemSettings",
                schema: "cloud",
                columns: table => new
                {
                    Id        = table.Column<Guid>(type: "uuid", nullable: false),
                    Key       = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    Value     = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    LastModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id has no database default, so every insert must supply its own Guid.
                    table.PrimaryKey("PK_CloudSystemSettings", x => x.Id);
                });

            // The index has no filter on IsDeleted, so a soft-deleted row still holds its Key and
            // a new row with the same Key fails to insert.
            migrationBuilder.CreateIndex(
                name: "IX_CloudSystemSettings_Key",
                schema: "cloud",
                table: "CloudSystemSettings",
                column: "Key",
                unique: true);

            // Create the convenience views on top of AspNetUsers
            migrationBuilder.Sql(@"
CREATE OR REPLACE VIEW cloud.v_super_admin_users AS
SELECT ""Id"", ""UserName"", ""Email"", ""PhoneNumber"", ""FullName"", ""Scope"", ""IsActive"", ""CreatedAt"", ""UpdatedAt""
FROM cloud.""AspNetUsers""
WHERE ""Scope"" = 'super_admin';
");
            // Matches the super_admin view but also exposes GymId and BranchId; CREATE OR REPLACE
            // lets the statement run again over an existing view of the same name.
            migrationBuilder.Sql(@"
CREATE OR REPLACE VIEW cloud.v_gym_owner_users AS
SELECT ""Id"", ""UserName"", ""Email"", ""PhoneNumber"", ""FullName"", ""Scope"", ""GymId"", ""BranchId"", ""IsActive"", ""CreatedAt"", ""UpdatedAt""
FROM cloud.""AspNetUsers""
WHERE ""Scope"" = 'gym_owner';
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS keeps Down from failing when a view is already gone.
            migrationBuilder.Sql("DROP VIEW IF EXISTS cloud.v_gym_owner_users;");
            migrationBuilder.Sql("DROP VIEW IF EXISTS cloud.v_super_admin_users;");
            migrationBuilder.DropIndex(
                name: "IX_CloudSystemSettings_Key",
                schema: "cloud",
                table: "CloudSystemSettings");
            migrationBuilder.DropTable(
                name: "CloudSystemSettings",
                schema: "cloud");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
