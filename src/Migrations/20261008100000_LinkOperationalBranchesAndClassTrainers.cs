/*
 * Links gym members and class sessions to branches, and class sessions to trainers, as an Entity
 * Framework Core migration on the "cloud" schema. Up adds the nullable key columns first, then
 * indexes them, then adds the foreign keys that point at rows in GymBranches and TenantTrainers.
 * Down undoes these steps in reverse: foreign keys, then indexes, then columns. Up needs those two
 * principal tables to exist already.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations;

[DbContext(typeof(CloudDb))]
[Migration("20261008100000_LinkOperationalBranchesAndClassTrainers")]
public partial class LinkOperationalBranchesAndClassTrainers : Migration
{
    /// <summary>
    /// Every new column is nullable, so existing rows get NULL and no backfill is needed; a NULL
    /// foreign key satisfies its constraint, so the constraints can be added to tables that already
    /// hold data.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A member with a NULL BranchId is not tied to any branch.
        migrationBuilder.AddColumn<Guid>(
            name: "BranchId",
            schema: "cloud",
            table: "TenantGymMembers",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "BranchId",
            schema: "cloud",
            table: "TenantClassSessions",
            type: "uuid",
            nullable: true);

        // TrainerId is optional in the same way, so sessions without a trainer stay valid.
        migrationBuilder.AddColumn<Guid>(
            name: "TrainerId",
            schema: "cloud",
            table: "TenantClassSessions",
            type: "uuid",
            nullable: true);

        // The single-column indexes on BranchId and TrainerId serve lookups by the referenced key,
        // including the check that Restrict makes when a branch or trainer is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_TenantGymMembers_BranchId",
            schema: "cloud",
            table: "TenantGymMembers",
            column: "BranchId");

        // GymId leads this composite index, so it also serves queries filtered by GymId alone, as
        // well as queries by gym and branch together.
        migrationBuilder.CreateIndex(
            name: "IX_TenantGymMembers_GymId_BranchId",
            schema: "cloud",
            table: "TenantGymMembers",
            columns: new[] { "GymId", "BranchId" });

        migrationBuilder.CreateIndex(
            name: "IX_TenantClassSessions_BranchId",
            schema: "cloud",
            table: "TenantClassSessions",
            column: "BranchId");

        migrationBuilder.CreateIndex(
            name: "IX_TenantClassSessions_GymId_BranchId",
            schema: "cloud",
            table: "TenantClassSessions",
            columns: new[] { "GymId", "BranchId" });

        // Column order lets a query fix gym and trainer and then scan or sort by StartsAt, for
        // example to list one trainer's sessions in a gym by start time.
        migrationBuilder.CreateIndex(
            name: "IX_TenantClassSessions_GymId_TrainerId_StartsAt",
            schema: "cloud",
            table: "TenantClassSessions",
            columns: new[] { "GymId", "TrainerId", "StartsAt" });

        migrationBuilder.CreateIndex(
            name: "IX_TenantClassSessions_TrainerId",
            schema: "cloud",
            table: "TenantClassSessions",
            column: "TrainerId");

        // Restrict makes deleting a branch fail while any session still refers to it, instead of
        // cascading or nulling the link.
        migrationBuilder.AddForeignKey(
            name: "FK_TenantClassSessions_GymBranches_BranchId",
            schema: "cloud",
            table: "TenantClassSessions",
            column: "BranchId",
            principalSchema: "cloud",
            principalTable: "GymBranches",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_TenantClassSessions_TenantTrainers_TrainerId",
            schema: "cloud",
            table: "TenantClassSessions",
            column: "TrainerId",
            principalSchema: "cloud",
            principalTable: "TenantTrainers",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);

        migrationBuilder.AddForeignKey(
            name: "FK_TenantGymMembers_GymBranches_BranchId",
            schema: "cloud",
            table: "TenantGymMembers",
            column: "BranchId",
            principalSchema: "cloud",
            principalTable: "GymBranches",
            principalColumn: "Id",
            onDelete: ReferentialAction.Restrict);
    }

    /// <summary>
    /// Running Down deletes the branch and trainer links stored in these columns, and they cannot
    /// be recovered by running Up again.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The foreign keys are dropped first, so no constraint still refers to the indexes and
        // columns removed later.
        migrationBuilder.DropForeignKey(
            name: "FK_TenantClassSessions_GymBranches_BranchId",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropForeignKey(
            name: "FK_TenantClassSessions_TenantTrainers_TrainerId",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropForeignKey(
            name: "FK_TenantGymMembers_GymBranches_BranchId",
            schema: "cloud",
            table: "TenantGymMembers");

        migrationBuilder.DropIndex(
            name: "IX_TenantGymMembers_BranchId",
            schema: "cloud",
            table: "TenantGymMembers");

        migrationBuilder.DropIndex(
            name: "IX_TenantGymMembers_GymId_BranchId",
            schema: "cloud",
            table: "TenantGymMembers");

        migrationBuilder.DropIndex(
            name: "IX_TenantClassSessions_BranchId",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropIndex(
            name: "IX_TenantClassSessions_GymId_BranchId",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropIndex(
            name: "IX_TenantClassSessions_GymId_TrainerId_StartsAt",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropIndex(
            name: "IX_TenantClassSessions_TrainerId",
            schema: "cloud",
            table: "TenantClassSessions");

        // Columns go last, after every index that lists them has been dropped.
        migrationBuilder.DropColumn(
            name: "BranchId",
            schema: "cloud",
            table: "TenantGymMembers");

        migrationBuilder.DropColumn(
            name: "BranchId",
            schema: "cloud",
            table: "TenantClassSessions");

        migrationBuilder.DropColumn(
            name: "TrainerId",
            schema: "cloud",
            table: "TenantClassSessions");
    }
}
