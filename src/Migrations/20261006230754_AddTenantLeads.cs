using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// Adds the TenantLeads and TenantLeadActivities tables.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261006230754_AddTenantLeads")]
    public partial class AddTenantLeads : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "TenantLeadActivities", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantLeads", schema: "cloud");
        }
    }
}
