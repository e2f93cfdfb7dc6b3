/*
 * Adds per-branch inventory storage to the cloud schema. Up creates four tables (stock operations,
 * stock movements, inventory configuration and branch stock levels) and then adds a nullable
 * StockBranchId column to TenantSales. Down reverses this: it clears a named foreign key and index
 * on TenantSales, drops the four tables, and finally drops the column. Each new table gets only a
 * primary key on Id, with no foreign keys, unique constraints or secondary indexes declared. Every
 * table carries the same CreatedAt, UpdatedAt, DeletedAt and IsDeleted columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations
{
    public partial class TenantBranchInventory : Migration
    {
        /// <summary>
        /// The four CreateTable calls can run in any order because none of the tables references
        /// another through a database constraint.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only ToBranchId, ReversalOfId, ReversedById, UpdatedAt and DeletedAt accept null
            // here, so inserts must always supply FromBranchId, OperatorId and a RequestHash of at
            // most 64 characters.
            migrationBuilder.CreateTable(
                name: "TenantStockOperations",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    FromBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ToBranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ReversalOfId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReversedById = table.Column<Guid>(type: "uuid", nullable: true),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantStockOperations", x => x.Id);
                });

            // Delta and BalanceAfter are plain signed 32-bit integers, so the schema allows
            // negative values in both columns. Unlike in TenantStockOperations, OperatorId is
            // nullable here, and Reason is optional text capped at 500 characters.
            migrationBuilder.CreateTable(
                name: "TenantStockMovements",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Delta = table.Column<int>(type: "integer", nullable: false),
                    BalanceAfter = table.Column<int>(type: "integer", nullable: false),
                    Kind = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantStockMovements", x => x.Id);
                });

            // GymId has no unique index, so the database itself allows more than one configuration
            // row per gym. OpeningBranchId is required even when BranchStockEnabled is false.
            migrationBuilder.CreateTable(
                name: "TenantInventoryConfigs",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchStockEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    OpeningBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantInventoryConfigs", x => x.Id);
                });

            // No unique index covers GymId, BranchId and ProductId, so duplicate stock rows for
            // the same branch and product are not blocked at the database level. Quantity and
            // Version are both required integers, and existing rows get no default because the
            // table starts empty.
            migrationBuilder.CreateTable(
                name: "TenantBranchStocks",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantBranchStocks", x => x.Id);
                });

            // The column is nullable with no default, so existing TenantSales rows remain valid
            // and simply hold null after the upgrade.
            migrationBuilder.AddColumn<Guid>(
                name: "StockBranchId",
                schema: "cloud",
                table: "TenantSales",
                type: "uuid", nullable: true);
        }

        /// <summary>
        /// The steps run in reverse dependency order: constraint and index cleanup on TenantSales
        /// happens around the table drops, and the column goes last.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS lets this statement succeed whether or not the constraint is present.
            // Running it first means no constraint still points at StockBranchId when that column
            // is dropped.
            migrationBuilder.Sql("ALTER TABLE cloud.\"TenantSales\" DROP CONSTRAINT IF EXISTS \"FK_TenantSales_GymBranches_StockBranchId\";");
            // None of the four tables references another, so their drop order is free.
            migrationBuilder.DropTable("TenantBranchStocks", "cloud");
            migrationBuilder.DropTable("TenantInventoryConfigs", "cloud");
            migrationBuilder.DropTable("TenantStockMovements", "cloud");
            migrationBuilder.DropTable("TenantStockOperations", "cloud");
            // Raw SQL with IF EXISTS is used so the rollback succeeds whether or not this index
            // was ever created.
            migrationBuilder.Sql("DROP INDEX IF EXISTS cloud.\"IX_TenantSales_StockBranchId\";");
            // Dropping the column discards any StockBranchId values already recorded on sales, and
            // they cannot be restored by re-running Up.
            migrationBuilder.DropColumn("StockBranchId", "TenantSales", "cloud");
        }
    }
}
