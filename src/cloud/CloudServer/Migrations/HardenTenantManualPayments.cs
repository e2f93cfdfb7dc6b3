/*
 * Migration for the cloud TenantPayments table: Up adds two optional text columns and a per-gym
 * uniqueness rule on IdempotencyKey, and Down removes them in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(CloudServer.Data.CloudDb))]
    [Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261007182848_HardenTenantManualPayments")]
    public partial class HardenTenantManualPayments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing payment rows get null and need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "IdempotencyKey",
                schema: "cloud",
                table: "TenantPayments",
                type: "character varying(96)",
                maxLength: 96,
                nullable: true);

            // Capped at 64 characters; nothing here links it to IdempotencyKey or checks its
            // values.
            migrationBuilder.AddColumn<string>(
                name: "RequestHash",
                schema: "cloud",
                table: "TenantPayments",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // The same gym cannot reuse a key: (GymId 7, "abc") may appear once, but another gym
            // may use "abc"; the filter leaves null-key rows out, so any number of keyless
            // payments stay allowed.
            migrationBuilder.CreateIndex(
                name: "IX_TenantPayments_GymId_IdempotencyKey",
                schema: "cloud",
                table: "TenantPayments",
                columns: new[] { "GymId", "IdempotencyKey" },
                unique: true,
                filter: "\"IdempotencyKey\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because it covers IdempotencyKey, undoing Up's last step first.
            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_GymId_IdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropColumn(
                name: "IdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            // Rolling back discards any stored RequestHash and IdempotencyKey values.
            migrationBuilder.DropColumn(
                name: "RequestHash",
                schema: "cloud",
                table: "TenantPayments");
        }
    }
}
