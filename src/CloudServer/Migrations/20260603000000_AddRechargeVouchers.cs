/*
 * Up creates RechargeVouchers in the cloud schema with Id as its only key, and Down drops it. Code
 * is required and capped at 64 characters but is not made unique here; the unique
 * IX_RechargeVouchers_Code index comes from CompleteModel. Credits is a 64-bit count, and IsUsed
 * and IsDeleted are required booleans. Expiry, use, update and deletion times, which may never
 * occur, are nullable timestamps with time zone, alongside a nullable UsedByMemberId.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>Creates the recharge voucher table that AddVoucherCreatedByGymId extends.</summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260603000000_AddRechargeVouchers")]
    public partial class AddRechargeVouchers : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "RechargeVouchers",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Credits = table.Column<long>(type: "bigint", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsUsed = table.Column<bool>(type: "boolean", nullable: false),
                    UsedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UsedByMemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    NoteAr = table.Column<string>(type: "text", nullable: true),
                    NoteEn = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RechargeVouchers", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DROP TABLE also removes the table's key and its indexes, including
            // IX_RechargeVouchers_Code if it still exists, so nothing else needs undoing here.
            migrationBuilder.DropTable(name: "RechargeVouchers", schema: "cloud");
        }
    }
}
