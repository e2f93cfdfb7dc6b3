/*
 * Schema migration for the PostgreSQL-backed CloudDb that lets a tenant membership carry explicit
 * branch access. Up adds to memberships a nullable home-branch column, an access mode and an
 * access version. It adds a nullable visit-branch column to gate events and attendance logs, and
 * creates a table of membership-to-branch grants. It then indexes and links these to GymBranches
 * and fills each membership's home branch from its member record. Down removes the same objects in
 * reverse, dropping foreign keys first, and the values held in the removed columns and table are
 * lost.
 */
using System;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20261013142718_TenantExplicitBranchAccess")]
    public partial class TenantExplicitBranchAccess : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so the column can be added to existing memberships without a value; the SQL
            // step at the end of Up fills it where a matching member exists.
            migrationBuilder.AddColumn<Guid>(
                name: "AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships",
                type: "uuid",
                nullable: true);

            // Existing rows receive the default, so every membership present before this migration
            // reads as mode Home; values are capped at 32 characters.
            migrationBuilder.AddColumn<string>(
                name: "AccessMode",
                schema: "cloud",
                table: "TenantMemberships",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "Home");

            // Non-null with default 1, so each existing membership starts at version 1.
            migrationBuilder.AddColumn<int>(
                name: "AccessVersion",
                schema: "cloud",
                table: "TenantMemberships",
                type: "integer",
                nullable: false,
                defaultValue: 1);

            // Nullable, so gate events recorded before this migration keep no visit branch.
            migrationBuilder.AddColumn<Guid>(
                name: "VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs",
                type: "uuid",
                nullable: true);

            // Each row grants one membership access to one branch; GymId is stored on every row
            // and is covered by the composite index created below.
            migrationBuilder.CreateTable(
                name: "TenantMembershipAccessBranches",
                schema: "cloud",
                columns: table => new
                {
                    MembershipId = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows a branch to appear at most once per membership; for
                    // example, inserting (M, B) a second time fails.
                    table.PrimaryKey("PK_TenantMembershipAccessBranches", x => new { x.MembershipId, x.BranchId });
                    // Cascade means deleting a branch also deletes every access row naming it,
                    // unlike the Restrict links added further down.
                    table.ForeignKey(
                        name: "FK_TenantMembershipAccessBranches_GymBranches_BranchId",
                        column: x => x.BranchId,
                        principalSchema: "cloud",
                        principalTable: "GymBranches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_TenantMemberships_AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships",
                column: "AccessHomeBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantGateEvents_VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents",
                column: "VisitBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantAttendanceLogs_VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs",
                column: "VisitBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_TenantMembershipAccessBranches_BranchId",
                schema: "cloud",
                table: "TenantMembershipAccessBranches",
                column: "BranchId");

            // Orders entries by GymId then BranchId, serving queries that filter on a gym and
            // branch together or on the gym alone.
            migrationBuilder.CreateIndex(
                name: "IX_TenantMembershipAccessBranches_GymId_BranchId",
                schema: "cloud",
                table: "TenantMembershipAccessBranches",
                columns: new[] { "GymId", "BranchId" });

            // Restrict makes deleting a GymBranches row fail while any attendance log still names
            // it as its visit branch; the two keys that follow apply the same rule to gate events
            // and memberships.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantAttendanceLogs_GymBranches_VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs",
                column: "VisitBranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_TenantGateEvents_GymBranches_VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents",
                column: "VisitBranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_TenantMemberships_GymBranches_AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships",
                column: "AccessHomeBranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Runs after the foreign key on AccessHomeBranchId exists, so each copied BranchId
            // must match a GymBranches Id or the update fails. Example: a membership with MemberId
            // M and GymId G takes BranchId from the TenantGymMembers row whose Id is M and GymId
            // is G. A membership with no such row keeps NULL.
            migrationBuilder.Sql("""
UPDATE cloud."TenantMemberships" AS membership
SET "AccessHomeBranchId" = member."BranchId"
FROM cloud."TenantGymMembers" AS member
WHERE member."Id" = membership."MemberId" AND member."GymId" = membership."GymId";
""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first, reversing Up, where they were added last.
            migrationBuilder.DropForeignKey(
                name: "FK_TenantAttendanceLogs_GymBranches_VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs");

            migrationBuilder.DropForeignKey(
                name: "FK_TenantGateEvents_GymBranches_VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents");

            migrationBuilder.DropForeignKey(
                name: "FK_TenantMemberships_GymBranches_AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships");

            // Dropping the table also removes its primary key, its foreign key and both of its
            // indexes, so none of them is dropped separately.
            migrationBuilder.DropTable(
                name: "TenantMembershipAccessBranches",
                schema: "cloud");

            migrationBuilder.DropIndex(
                name: "IX_TenantMemberships_AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships");

            migrationBuilder.DropIndex(
                name: "IX_TenantGateEvents_VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents");

            migrationBuilder.DropIndex(
                name: "IX_TenantAttendanceLogs_VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs");

            // Dropping these columns discards the home branches, modes, versions and visit
            // branches recorded since Up ran.
            migrationBuilder.DropColumn(
                name: "AccessHomeBranchId",
                schema: "cloud",
                table: "TenantMemberships");

            migrationBuilder.DropColumn(
                name: "AccessMode",
                schema: "cloud",
                table: "TenantMemberships");

            migrationBuilder.DropColumn(
                name: "AccessVersion",
                schema: "cloud",
                table: "TenantMemberships");

            migrationBuilder.DropColumn(
                name: "VisitBranchId",
                schema: "cloud",
                table: "TenantGateEvents");

            migrationBuilder.DropColumn(
                name: "VisitBranchId",
                schema: "cloud",
                table: "TenantAttendanceLogs");
        }
    }
}
