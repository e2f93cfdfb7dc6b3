using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations
{
    public partial class TenantBranchInventory : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey("FK_TenantSales_GymBranches_StockBranchId", "TenantSales", "cloud");
            migrationBuilder.DropTable("TenantBranchStocks", "cloud");
            migrationBuilder.DropTable("TenantInventoryConfigs", "cloud");
            migrationBuilder.DropTable("TenantStockMovements", "cloud");
            migrationBuilder.DropTable("TenantStockOperations", "cloud");
            migrationBuilder.DropIndex("IX_TenantSales_StockBranchId", "TenantSales", "cloud");
            migrationBuilder.DropColumn("StockBranchId", "TenantSales", "cloud");
        }
    }
}
