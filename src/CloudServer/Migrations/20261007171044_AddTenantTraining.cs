#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class AddTenantTraining : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TenantPayments_TenantTrainingPackages_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropTable(
                name: "TenantTrainingSessions",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantTrainingPackages",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantTrainers",
                schema: "cloud");

            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_GymId_TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropColumn(
                name: "TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropColumn(
                name: "TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");
        }
    }
}
