/*
 * Schema migration that lets rows in the cloud TenantGateEvents table have a null MemberId, and on
 * rollback puts the non-null rule back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261008101625_RetainUnmatchedGateEvents")]
    public partial class RetainUnmatchedGateEvents : Migration
    {
        // Gate events whose member is not (yet) matched are kept, with no member.
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only nullability changes; the column stays of type uuid.
            migrationBuilder.AlterColumn<Guid>(
                name: "MemberId", schema: "cloud", table: "TenantGateEvents",
                type: "uuid", nullable: true,
                oldClrType: typeof(Guid), oldType: "uuid");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows with a null MemberId are deleted first, because making the column non-null
            // would fail while any remain; rolling back therefore loses those events.
            migrationBuilder.Sql(@"DELETE FROM cloud.""TenantGateEvents"" WHERE ""MemberId"" IS NULL;");
            migrationBuilder.AlterColumn<Guid>(
                name: "MemberId", schema: "cloud", table: "TenantGateEvents",
                type: "uuid", nullable: false,
                oldClrType: typeof(Guid), oldType: "uuid", oldNullable: true);
        }
    }
}
