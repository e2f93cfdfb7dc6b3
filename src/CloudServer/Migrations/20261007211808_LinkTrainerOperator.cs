/*
 * An Entity Framework Core migration that gives each TenantTrainers row an optional link to one
 * AspNetUsers account, both in the cloud schema. Up adds the column, then a unique index on it,
 * then the foreign key; Down undoes these steps in reverse order.
 */
using System;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20261007211808_LinkTrainerOperator")]
    public partial class LinkTrainerOperator : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing trainer rows stay valid with no linked user.
            migrationBuilder.AddColumn<Guid>(
                name: "UserId",
                schema: "cloud",
                table: "TenantTrainers",
                type: "uuid",
                nullable: true);

            // Being unique, the index lets a user link to at most one trainer, while PostgreSQL
            // still allows many unlinked rows with NULL.
            migrationBuilder.CreateIndex(
                name: "IX_TenantTrainers_UserId",
                schema: "cloud",
                table: "TenantTrainers",
                column: "UserId",
                unique: true);

            // SetNull means deleting a user clears UserId but keeps the trainer row.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantTrainers_AspNetUsers_UserId",
                schema: "cloud",
                table: "TenantTrainers",
                column: "UserId",
                principalSchema: "cloud",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because it depends on the column and index created
            // earlier.
            migrationBuilder.DropForeignKey(
                name: "FK_TenantTrainers_AspNetUsers_UserId",
                schema: "cloud",
                table: "TenantTrainers");

            migrationBuilder.DropIndex(
                name: "IX_TenantTrainers_UserId",
                schema: "cloud",
                table: "TenantTrainers");

            // Rolling back discards every stored trainer-to-user link.
            migrationBuilder.DropColumn(
                name: "UserId",
                schema: "cloud",
                table: "TenantTrainers");
        }
    }
}
