using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantMemberSelfService : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TenantClassBookings_TenantMemberships_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");

            migrationBuilder.DropTable(
                name: "TenantMemberSessions",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantMemberAccounts",
                schema: "cloud");

            migrationBuilder.DropIndex(
                name: "IX_TenantClassBookings_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");

            migrationBuilder.DropColumn(
                name: "ClassCreditLimit",
                schema: "cloud",
                table: "TenantMemberships");

            migrationBuilder.DropColumn(
                name: "MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");
        }
    }
}
