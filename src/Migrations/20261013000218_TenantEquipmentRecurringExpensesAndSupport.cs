using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantEquipmentRecurringExpensesAndSupport : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "TenantMaintenanceEvents", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantRecurringExpenseOccurrences", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantSupportMessages", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantEquipment", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantRecurringExpenses", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantSupportTickets", schema: "cloud");
        }
    }
}
