using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantTrainerCommissions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "TenantCommissionClaims",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCommissionPolicies",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCommissionEntries",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantCommissionSettlements",
                schema: "cloud");
        }
    }
}
