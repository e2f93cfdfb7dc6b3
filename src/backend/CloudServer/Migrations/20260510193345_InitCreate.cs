using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class InitCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ActivationCodes",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetRoleClaims",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetUserClaims",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetUserLogins",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetUserRoles",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetUserTokens",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AuditLogs",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "CloudAccessLogs",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "CloudAttendanceLogs",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "CloudDeviceLogs",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "CloudMembers",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "InstallationDevices",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "InstallationValidations",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "LicenseEvents",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "LicenseTokens",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "OwnerNotifications",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "PaymentRequests",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "SuperAdminNotifications",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "SyncBatches",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "SyncQueueItems",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetRoles",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "AspNetUsers",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "Installations",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "Invoices",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "GymBranches",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "Subscriptions",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "Gyms",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "SubscriptionPlans",
                schema: "cloud");
        }
    }
}
