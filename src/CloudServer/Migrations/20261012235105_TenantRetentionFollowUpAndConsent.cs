using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantRetentionFollowUpAndConsent : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "TenantCommunicationConsents",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantMemberFollowUps",
                schema: "cloud");
        }
    }
}
