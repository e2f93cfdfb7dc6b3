/*
 * Adds a nullable text Timezone column to cloud.TenantSettings and drops it on rollback.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20260723160000_AddTimezoneToTenantSettings")]
    public class AddTimezoneToTenantSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing settings rows need no default and read as null until a
            // timezone is set.
            migrationBuilder.AddColumn<string>(
                name: "Timezone",
                schema: "cloud",
                table: "TenantSettings",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored timezones, so rolling back and reapplying
            // leaves every row null.
            migrationBuilder.DropColumn(
                name: "Timezone",
                schema: "cloud",
                table: "TenantSettings");
        }
    }
}
