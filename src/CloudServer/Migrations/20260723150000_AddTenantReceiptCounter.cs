/*
 * Adds a per-gym receipt counter table in the cloud schema and seeds it from existing payments, so
 * each gym's LastReceiptNumber starts at the highest ReceiptNumber already in TenantPayments. Up
 * creates the table before running the backfill insert, which needs it; Down drops the table along
 * with its seeded rows.
 */
using System;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20260723150000_AddTenantReceiptCounter")]
    public class AddTenantReceiptCounter : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TenantReceiptCounters",
                schema: "cloud",
                columns: table => new
                {
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    LastReceiptNumber = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // GymId as the key gives one counter row per gym and is the conflict target of
                    // the backfill's ON CONFLICT. Soft-deleted payments count too, so a gym with
                    // receipts 3 and 9 (9 deleted) is seeded with 9.
                    table.PrimaryKey("PK_TenantReceiptCounters", x => x.GymId);
                });

            // Backfill: seed counter to MAX(ReceiptNumber) for each existing tenant
            migrationBuilder.Sql(@"
                INSERT INTO cloud.""TenantReceiptCounters"" (""GymId"", ""LastReceiptNumber"", ""UpdatedAt"")
                SELECT ""GymId"", MAX(""ReceiptNumber""), now()
                FROM cloud.""TenantPayments""
                WHERE ""IsDeleted"" = false OR ""IsDeleted"" = true
                GROUP BY ""GymId""
                ON CONFLICT (""GymId"") DO NOTHING;
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table loses every counter value; running Up again reseeds them from
            // payments.
            migrationBuilder.DropTable(
                name: "TenantReceiptCounters",
                schema: "cloud");
        }
    }
}
