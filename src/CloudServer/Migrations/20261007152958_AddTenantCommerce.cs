/*
 * Creates four tenant-scoped commerce tables in the cloud schema (sales, product categories, sale
 * refunds and products) and drops them again on rollback. Every table has a Guid Id primary key, a
 * GymId column and the same CreatedAt, UpdatedAt, DeletedAt and IsDeleted columns. This migration
 * declares no foreign keys and no indexes, so links such as SaleId and CategoryId, and any per-gym
 * uniqueness, are not enforced by the database here. Nothing here creates the cloud schema, so
 * PostgreSQL needs it to exist before Up runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    public partial class AddTenantCommerce : Migration
    {
        /// <summary>
        /// Runs the four CreateTable operations in order. None of them depends on another, because
        /// no constraint points between tables.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each sale is one row. Its line items, payments and returns are kept as serialized
            // text in the three non-nullable Json columns rather than in child tables, so every
            // insert has to supply a string for each of them. The money columns are numeric(18,2):
            // 16 digits before the point and 2 after, so PostgreSQL rounds a value such as 12.345
            // to two places when storing it. Status is stored as a plain integer. IdempotencyKey
            // is nullable and has no unique index in this migration, so the database does not
            // reject duplicate keys.
            migrationBuilder.CreateTable(
                name: "TenantSales",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleNumber = table.Column<string>(type: "text", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    CashierName = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ChangeDue = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ReturnedAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ItemsJson = table.Column<string>(type: "text", nullable: false),
                    PaymentsJson = table.Column<string>(type: "text", nullable: false),
                    ReturnsJson = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint on sales. Lookups by GymId,
                    // SaleNumber or IdempotencyKey get no index from this migration.
                    table.PrimaryKey("PK_TenantSales", x => x.Id);
                });

            // Categories carry only display data (name, description, color and icon) apart from
            // the shared tenant and lifecycle columns.
            migrationBuilder.CreateTable(
                name: "TenantProductCategories",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Color = table.Column<string>(type: "text", nullable: true),
                    Icon = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantProductCategories", x => x.Id);
                });

            // A refund row records one Amount against a SaleId. With no foreign key, a refund can
            // reference a sale id that has no row, and deleting a sale leaves its refunds in
            // place. The sale's own ReturnedAmount column is separate and is not kept in step with
            // these rows by the database.
            migrationBuilder.CreateTable(
                name: "TenantSaleRefunds",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantSaleRefunds", x => x.Id);
                });

            // CategoryId is nullable, so a product can exist without a category. TaxRate is
            // numeric(5,2), which allows at most 999.99: a rate of 16 is stored as 16.00, and a
            // value of 1000 or more makes PostgreSQL raise an overflow error. LowStockThreshold is
            // nullable, while StockQuantity is a required integer.
            migrationBuilder.CreateTable(
                name: "TenantProducts",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Barcode = table.Column<string>(type: "text", nullable: true),
                    Unit = table.Column<string>(type: "text", nullable: true),
                    ImageUrl = table.Column<string>(type: "text", nullable: true),
                    Price = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CostPrice = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(5,2)", precision: 5, scale: 2, nullable: false),
                    StockQuantity = table.Column<int>(type: "integer", nullable: false),
                    LowStockThreshold = table.Column<int>(type: "integer", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantProducts", x => x.Id);
                });
        }

        /// <summary>
        /// Reverses Up by dropping all four tables, which permanently removes every row they hold.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables are dropped in the reverse of their creation order. Since none references
            // another, any order would succeed.
            migrationBuilder.DropTable("TenantProducts", "cloud");
            migrationBuilder.DropTable("TenantSaleRefunds", "cloud");
            migrationBuilder.DropTable("TenantProductCategories", "cloud");
            migrationBuilder.DropTable("TenantSales", "cloud");
        }
    }
}
