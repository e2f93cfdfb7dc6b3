/*
 * Creates a composite index on the cloud schema's TenantMemberships table that holds only
 * undeleted rows, and Down drops it again so the step can be reversed.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    /// <summary>
    /// Partial index `IX_TenantMemberships_GymId_MemberId_Status_EndDate` for the retention sweep.
    /// Covers rows matching `"IsDeleted" = FALSE`.
    /// </summary>
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261013153559_TenantMembershipRetentionIndex")]
    public partial class TenantMembershipRetentionIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters: lookups can seek on GymId, then MemberId, then Status and
            // EndDate, and only queries that also filter on IsDeleted = FALSE can use this index.
            migrationBuilder.CreateIndex(
                name: "IX_TenantMemberships_GymId_MemberId_Status_EndDate",
                schema: "cloud",
                table: "TenantMemberships",
                columns: new[] { "GymId", "MemberId", "Status", "EndDate" },
                filter: "\"IsDeleted\" = FALSE");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Name, schema and table must match those in Up, or the index is not found.
            migrationBuilder.DropIndex(
                name: "IX_TenantMemberships_GymId_MemberId_Status_EndDate",
                schema: "cloud",
                table: "TenantMemberships");
        }
    }
}
