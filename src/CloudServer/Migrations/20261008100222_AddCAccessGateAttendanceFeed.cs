using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class AddCAccessGateAttendanceFeed : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "TenantGateCheckpoints", schema: "cloud");

            migrationBuilder.DropTable(name: "TenantGateEvents", schema: "cloud");
        }
    }
}
