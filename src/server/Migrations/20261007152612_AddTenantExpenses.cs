using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261007152612_AddTenantExpenses")]
    public partial class AddTenantExpenses : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("TenantExpenses", "cloud");
            migrationBuilder.DropTable("TenantExpenseCategories", "cloud");
        }
    }
}
