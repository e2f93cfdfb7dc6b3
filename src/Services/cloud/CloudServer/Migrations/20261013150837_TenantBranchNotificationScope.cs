/*
 * Up adds an optional branch reference to cloud.OwnerNotifications (a nullable uuid column, two
 * indexes on it and a foreign key to cloud.GymBranches), and Down removes the same objects in the
 * reverse order.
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
    [Migration("20261013150837_TenantBranchNotificationScope")]
    public partial class TenantBranchNotificationScope : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so existing rows get null and stay valid
            // without a backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                schema: "cloud",
                table: "OwnerNotifications",
                type: "uuid",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_OwnerNotifications_BranchId",
                schema: "cloud",
                table: "OwnerNotifications",
                column: "BranchId");

            // Column order matters here: the index serves lookups on GymId, or on GymId plus
            // BranchId, sorted by CreatedAt, but not lookups on BranchId alone.
            migrationBuilder.CreateIndex(
                name: "IX_OwnerNotifications_GymId_BranchId_CreatedAt",
                schema: "cloud",
                table: "OwnerNotifications",
                columns: new[] { "GymId", "BranchId", "CreatedAt" });

            // Restrict makes deleting a GymBranches row fail while any notification still points
            // at it; rows with a null BranchId are not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_OwnerNotifications_GymBranches_BranchId",
                schema: "cloud",
                table: "OwnerNotifications",
                column: "BranchId",
                principalSchema: "cloud",
                principalTable: "GymBranches",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped before the column and indexes that it depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_OwnerNotifications_GymBranches_BranchId",
                schema: "cloud",
                table: "OwnerNotifications");

            migrationBuilder.DropIndex(
                name: "IX_OwnerNotifications_BranchId",
                schema: "cloud",
                table: "OwnerNotifications");

            migrationBuilder.DropIndex(
                name: "IX_OwnerNotifications_GymId_BranchId_CreatedAt",
                schema: "cloud",
                table: "OwnerNotifications");

            // Dropping the column permanently discards every stored branch value.
            migrationBuilder.DropColumn(
                name: "BranchId",
                schema: "cloud",
                table: "OwnerNotifications");
        }
    }
}
