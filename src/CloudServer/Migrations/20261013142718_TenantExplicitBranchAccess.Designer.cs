using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261013142718_TenantExplicitBranchAccess")]
    public partial class TenantExplicitBranchAccess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TenantMembershipAccessBranches",
                schema: "cloud",
                columns: table => new
                {
                    MembershipId = table.Column<int>(type: "integer", nullable: false),
                    BranchId = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantMembershipAccessBranches", x => new { x.MembershipId, x.BranchId });
                    table.ForeignKey(
                        name: "FK_TenantMembershipAccessBranches_GymBranches_BranchId",
                        column: x => x.BranchId,
                        principalSchema: "cloud",
                        principalTable: "GymBranches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_TenantMembershipAccessBranches_TenantMemberships_Membership~",
                        column: x => x.MembershipId,
                        principalSchema: "cloud",
                        principalTable: "TenantMemberships",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
