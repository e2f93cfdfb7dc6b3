/*
 * Adds nullable IdempotencyKey (up to 96 characters) and RequestHash (up to 64 characters) columns
 * to cloud.TenantMemberships, with a unique index on GymId and the key; Down reverses this.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations;

[DbContext(typeof(CloudDb))]
[Migration("20261007190155_HardenTenantMembershipOperations")]
public partial class HardenTenantMembershipOperations : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>("IdempotencyKey", "TenantMemberships", type: "character varying(96)", maxLength: 96, schema: "cloud", nullable: true);
        migrationBuilder.AddColumn<string>("RequestHash", "TenantMemberships", type: "character varying(64)", maxLength: 64, schema: "cloud", nullable: true);
        // The filter leaves rows with a null key out of the index, so keyless rows never clash,
        // while two rows with the same gym and key are rejected.
        migrationBuilder.CreateIndex(
            "IX_TenantMemberships_GymId_IdempotencyKey",
            "TenantMemberships",
            ["GymId", "IdempotencyKey"],
            schema: "cloud",
            unique: true,
            filter: "\"IdempotencyKey\" IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because it covers IdempotencyKey, reversing the order used in
        // Up.
        migrationBuilder.DropIndex("IX_TenantMemberships_GymId_IdempotencyKey", "TenantMemberships", "cloud");
        migrationBuilder.DropColumn("IdempotencyKey", "TenantMemberships", "cloud");
        migrationBuilder.DropColumn("RequestHash", "TenantMemberships", "cloud");
    }
}
