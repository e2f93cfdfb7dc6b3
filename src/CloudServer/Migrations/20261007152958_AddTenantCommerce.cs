using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    public partial class AddTenantCommerce : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("TenantProducts", "cloud");
            migrationBuilder.DropTable("TenantSaleRefunds", "cloud");
            migrationBuilder.DropTable("TenantProductCategories", "cloud");
            migrationBuilder.DropTable("TenantSales", "cloud");
        }
    }
}
