/*
 * Adds a nullable uuid column CreatedByGymId to cloud.RechargeVouchers on upgrade and drops it on
 * rollback; because it is nullable, existing voucher rows need no value and simply hold NULL.
 */
using System;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20260604000001_AddVoucherCreatedByGymId")]
    public class AddVoucherCreatedByGymId : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "CreatedByGymId",
                table: "RechargeVouchers",
                type: "uuid",
                schema: "cloud",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any gym ids already stored in it, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "CreatedByGymId",
                table: "RechargeVouchers",
                schema: "cloud");
        }
    }
}
