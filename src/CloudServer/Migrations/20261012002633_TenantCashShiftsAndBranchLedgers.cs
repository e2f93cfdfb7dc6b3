using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantCashShiftsAndBranchLedgers : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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

            migrationBuilder.DropTable(
                name: "TenantCashMovements",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCashShifts",
                schema: "cloud");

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

            migrationBuilder.DropColumn(
                name: "CashControlEnabled",
                schema: "cloud",
                table: "TenantSettings");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSales");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropColumn(
                name: "PaymentMethod",
                schema: "cloud",
                table: "TenantSaleRefunds");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "TenantExpenses");
        }
    }
}
