/*
 * Creates four tables in the cloud schema for trainer commissions: policies holding a percentage
 * and version per gym and trainer, entries recording an amount per payment, settlements recording
 * a paid amount per trainer with an expense and operator, and claims pairing settlements with
 * entries. Down drops the tables in the reverse of the order Up creates them. The tables share
 * matching Guid columns, but only primary keys are declared here, with no foreign keys or other
 * indexes. Every table but claims carries IsDeleted and DeletedAt for soft deletion.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantTrainerCommissions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Settlement rows require TrainerId, ExpenseId, OperatorId and a RequestHash of at
            // most 64 characters, while BranchId may be null. Amount is numeric(18,2), so
            // PostgreSQL rounds it to two decimals: 10.005 is stored as 10.01.
            migrationBuilder.CreateTable(
                name: "TenantCommissionSettlements",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    ExpenseId = table.Column<Guid>(type: "uuid", nullable: false),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, so the other Guid columns and RequestHash are plain
                    // values with no uniqueness enforced by this table.
                    table.PrimaryKey("PK_TenantCommissionSettlements", x => x.Id);
                });

            // Each entry keeps ReceiptAmount, Percentage and PolicyVersion beside Amount, so the
            // row holds the figures it was recorded with. Unlike settlements and policies,
            // TrainerId may be null here, and Kind is text of at most 32 characters.
            migrationBuilder.CreateTable(
                name: "TenantCommissionEntries",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ReceiptAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Percentage = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    PolicyVersion = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Currency = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id alone, so one PaymentId may appear on several entries, for
                    // example with different Kind values.
                    table.PrimaryKey("PK_TenantCommissionEntries", x => x.Id);
                });

            // Percentage is numeric(5,2), so it holds at most three integer digits and two
            // decimals: 12.5 is stored as 12.50, and 1000 or more fails with a numeric overflow
            // error.
            migrationBuilder.CreateTable(
                name: "TenantCommissionPolicies",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Percentage = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // With Id as the only key, several policies for one gym and trainer can
                    // coexist, told apart by Version.
                    table.PrimaryKey("PK_TenantCommissionPolicies", x => x.Id);
                });

            // Claims have no soft-delete or UpdatedAt columns, so a claim row is either present or
            // removed.
            migrationBuilder.CreateTable(
                name: "TenantCommissionClaims",
                schema: "cloud",
                columns: table => new
                {
                    SettlementId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntryId = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each settlement and entry pair at most once. A
                    // repeated pair fails with a duplicate key error, but the same entry with a
                    // different SettlementId is accepted.
                    table.PrimaryKey("PK_TenantCommissionClaims", x => new { x.SettlementId, x.EntryId });
                });
        }

        /// <summary>
        /// Reverts Up by dropping all four tables with their data, so stored policies, entries,
        /// settlements and claims are lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Claims are dropped first because Up creates them last.
            migrationBuilder.DropTable(
                name: "TenantCommissionClaims",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCommissionPolicies",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCommissionEntries",
                schema: "cloud");

            // Settlements are dropped last because Up creates them first.
            migrationBuilder.DropTable(
                name: "TenantCommissionSettlements",
                schema: "cloud");
        }
    }
}
