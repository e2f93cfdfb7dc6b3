/*
 * Adds a nullable uuid BranchId column to cloud.AuditLogs on upgrade and removes it on rollback.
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
    [Migration("20260722050000_AddBranchIdToAuditLogs")]
    public class AddBranchIdToAuditLogs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing audit rows stay valid with NULL. No index
            // or foreign key is created, so filtering by branch gets no index support and branch
            // ids are not checked.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "AuditLogs",
                type: "uuid",
                schema: "cloud",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every branch id recorded in the audit log.
            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "AuditLogs",
                schema: "cloud");
        }
    }
}
