using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations;

public partial class TenantPurchasingAndExpenseCurrencies : Migration {
    protected override void Down(MigrationBuilder migrationBuilder) {
        migrationBuilder.DropTable("TenantSupplierPayments", "cloud");
        migrationBuilder.DropTable("TenantPurchases", "cloud");
        migrationBuilder.DropTable("TenantSuppliers", "cloud");
        migrationBuilder.DropColumn("Currency", "TenantExpenses", "cloud");
        migrationBuilder.DropColumn("SourceKind", "TenantExpenses", "cloud");
    }
}
