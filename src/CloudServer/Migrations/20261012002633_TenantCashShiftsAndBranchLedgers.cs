/*
 * Adds cash-shift tracking and branch attribution to the tenant ledger in the PostgreSQL "cloud"
 * schema. Up creates two new tables for cash shifts and cash movements and adds a
 * CashControlEnabled flag to TenantSettings. It adds a PaymentMethod column to TenantSaleRefunds.
 * It also gives sales, refunds, payments and expenses a nullable BranchId, which is indexed and
 * tied to GymBranches by a foreign key. Down reverses these steps, removing the foreign keys
 * before the tables, indexes and columns.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantCashShiftsAndBranchLedgers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each shift row stores its own Currency, and its amounts as numeric(18,2), which
            // holds up to 16 digits before the point and exactly 2 after. PostgreSQL rounds extra
            // decimals on insert, so 10.005 is stored as 10.01. OpeningAmount is required from the
            // start. CountedAmount, ExpectedAmount, ClosedAt and the approval columns are nullable
            // with no default, so they start null unless the insert sets them.
            migrationBuilder.CreateTable(
                name: "TenantCashShifts",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    OpeningAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CountedAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ExpectedAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovedById = table.Column<Guid>(type: "uuid", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    ApprovalNote = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only the primary key is declared for this table. GymId, BranchId, OperatorId
                    // and ApprovedById are plain uuid columns with no foreign key or index created
                    // here.
                    table.PrimaryKey("PK_TenantCashShifts", x => x.Id);
                });

            // Movement rows carry their own GymId, BranchId and Currency, so filters on these
            // columns need no join to TenantCashShifts. ShiftId and ActorId are required.
            // SourceKey is required text while SourceId is an optional uuid, so a row can hold a
            // key even with no source id.
            migrationBuilder.CreateTable(
                name: "TenantCashMovements",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActorId = table.Column<Guid>(type: "uuid", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    SourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceKey = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // ShiftId is a plain uuid here rather than a foreign key to TenantCashShifts,
                    // so matching movements to their shift rests on the application.
                    table.PrimaryKey("PK_TenantCashMovements", x => x.Id);
                });

            // The column is NOT NULL, so a default is needed for rows already in TenantSettings,
            // and each existing tenant gets false.
            migrationBuilder.AddColumn<bool>(
                name: "CashControlEnabled",
                schema: "cloud",
                table: "TenantSettings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // This column is nullable with no default, so every existing sale gets null. Rows with
            // a null BranchId are not checked by the foreign key added further down.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSales",
                type: "uuid",
                nullable: true);

            // Same pattern as TenantSales: existing refunds start with a null BranchId.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds",
                type: "uuid",
                nullable: true);

            // Existing refunds all receive 0, because the column is NOT NULL.
            migrationBuilder.AddColumn<int>(
                name: "PaymentMethod",
                schema: "cloud",
                table: "TenantSaleRefunds",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing payments start with a null BranchId.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                schema: "cloud",
                table: "TenantPayments",
                type: "uuid",
                nullable: true);

            // Existing expenses start with a null BranchId.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                schema: "cloud",
                table: "TenantExpenses",
                type: "uuid",
                nullable: true);

            // Each of the four tables gets two indexes. The one on BranchId alone serves lookups
            // by branch, such as the check PostgreSQL runs on referencing rows when a GymBranches
            // row is deleted. The one on (GymId, BranchId) serves queries that filter by gym and
            // then branch, but it cannot help a filter on BranchId alone because BranchId is its
            // second column.
            migrationBuilder.CreateIndex(
                name: "IX_TenantSales_BranchId",
                schema: "cloud",
                table: "TenantSales",
                column: "BranchId");

            // Example: WHERE GymId = g AND BranchId = b uses this index, and WHERE GymId = g on
            // its own can also use it through its leading column.
            migrationBuilder.CreateIndex(
                name: "IX_TenantSales_GymId_BranchId",
                schema: "cloud",
                table: "TenantSales",
                columns: new[] { "GymId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_TenantSaleRefunds_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds",
                column: "BranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantSaleRefunds_GymId_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds",
                columns: new[] { "GymId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_TenantPayments_BranchId",
                schema: "cloud",
                table: "TenantPayments",
                column: "BranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantPayments_GymId_BranchId",
                schema: "cloud",
                table: "TenantPayments",
                columns: new[] { "GymId", "BranchId" });

            migrationBuilder.CreateIndex(
                name: "IX_TenantExpenses_BranchId",
                schema: "cloud",
                table: "TenantExpenses",
                column: "BranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantExpenses_GymId_BranchId",
                schema: "cloud",
                table: "TenantExpenses",
                columns: new[] { "GymId", "BranchId" });

            // Restrict makes deleting a GymBranches row fail while any expense still points at it,
            // rather than nulling or deleting the expense. The key is added after the column and
            // its indexes exist.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantExpenses_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantExpenses",
                column: "BranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same restrict rule for payments: a branch with payments assigned to it cannot be
            // deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantPayments_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantPayments",
                column: "BranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same restrict rule for refunds that name a branch.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantSaleRefunds_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds",
                column: "BranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same restrict rule for sales that name a branch.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantSales_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantSales",
                column: "BranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Rolls the schema back to its state before Up, and the data held in everything Up added
        /// is lost with it. That covers shift and movement rows, CashControlEnabled flags, branch
        /// assignments and refund PaymentMethod values. Running Up again brings back only empty
        /// tables, false, null and 0.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first, so no constraint still depends on the BranchId
            // columns and indexes removed below.
            migrationBuilder.DropForeignKey(
                name: "FK_TenantExpenses_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantExpenses");

            migrationBuilder.DropForeignKey(
                name: "FK_TenantPayments_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropForeignKey(
                name: "FK_TenantSaleRefunds_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropForeignKey(
                name: "FK_TenantSales_GymBranches_BranchId",
                schema: "cloud",
                table: "TenantSales");

            // Movements are dropped before shifts, the reverse of creation order. No foreign key
            // links the two tables, so neither drop is blocked by the other.
            migrationBuilder.DropTable(
                name: "TenantCashMovements",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCashShifts",
                schema: "cloud");

            // Each index created in Up is dropped by name here, before the column it covers is
            // removed.
            migrationBuilder.DropIndex(
                name: "IX_TenantSales_BranchId",
                schema: "cloud",
                table: "TenantSales");

            migrationBuilder.DropIndex(
                name: "IX_TenantSales_GymId_BranchId",
                schema: "cloud",
                table: "TenantSales");

            migrationBuilder.DropIndex(
                name: "IX_TenantSaleRefunds_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropIndex(
                name: "IX_TenantSaleRefunds_GymId_BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_BranchId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_GymId_BranchId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropIndex(
                name: "IX_TenantExpenses_BranchId",
                schema: "cloud",
                table: "TenantExpenses");

            migrationBuilder.DropIndex(
                name: "IX_TenantExpenses_GymId_BranchId",
                schema: "cloud",
                table: "TenantExpenses");

            // Removing the flag discards each tenant's stored setting.
            migrationBuilder.DropColumn(
                name: "CashControlEnabled",
                schema: "cloud",
                table: "TenantSettings");

            // Dropping BranchId discards which branch each sale was assigned to. Its foreign key
            // and both indexes were already removed above.
            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSales");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds");

            // PaymentMethod values recorded on refunds are lost with this column.
            migrationBuilder.DropColumn(
                name: "PaymentMethod",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantPayments");

            // This is the last step of Down, and after it the four ledger tables have the same
            // columns as before Up.
            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantExpenses");
        }
    }
}
