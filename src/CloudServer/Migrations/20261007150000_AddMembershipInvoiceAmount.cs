/*
 * Adds a required TotalAmount column to cloud.TenantMemberships and fills it from each
 * membership's plan Price, and Down drops the column again.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261007150000_AddMembershipInvoiceAmount")]
    public class AddMembershipInvoiceAmount : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 gives existing rows a value so the column can be created as
            // non-nullable before the backfill runs.
            migrationBuilder.AddColumn<decimal>(
                name: "TotalAmount",
                schema: "cloud",
                table: "TenantMemberships",
                type: "numeric(18,2)",
                nullable: false,
                defaultValue: 0m);

            // The join matches on both plan Id and GymId, so a membership with no matching plan in
            // its own gym keeps 0.
            migrationBuilder.Sql("UPDATE cloud.\"TenantMemberships\" m SET \"TotalAmount\" = p.\"Price\"\n" +
                "FROM cloud.\"TenantPlans\" p WHERE p.\"Id\" = m.\"PlanId\" AND p.\"GymId\" = m.\"GymId\";");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any amounts stored here are lost, and running Up again refills them from the plan
            // prices at that time.
            migrationBuilder.DropColumn(
                name: "TotalAmount",
                schema: "cloud",
                table: "TenantMemberships");
        }
    }
}
