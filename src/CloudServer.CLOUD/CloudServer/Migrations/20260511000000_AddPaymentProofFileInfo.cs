/*
 * Adds nullable ProofFileName and ProofContentType columns to PaymentRequests in the cloud schema,
 * and Down removes them.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20260511000000_AddPaymentProofFileInfo")]
    public class AddPaymentProofFileInfo : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS lets this run against a table that already has either column; existing
            // rows get null in both.
            migrationBuilder.Sql(@"
ALTER TABLE cloud.""PaymentRequests""
    ADD COLUMN IF NOT EXISTS ""ProofFileName"" character varying(512),
    ADD COLUMN IF NOT EXISTS ""ProofContentType"" character varying(256);
");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any file names and content types stored in them.
            migrationBuilder.Sql(@"
ALTER TABLE cloud.""PaymentRequests""
    DROP COLUMN IF EXISTS ""ProofFileName"",
    DROP COLUMN IF EXISTS ""ProofContentType"";
");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
        }
    }
}
