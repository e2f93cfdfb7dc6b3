/*
 * Adds an optional idempotency key to cloud attendance log rows and makes every non-null key
 * unique across the whole table. Down removes the index first and then the column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513230000_AddNetworkAccessIdempotency")]
    public class AddNetworkAccessIdempotency : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The partial index skips NULLs, so existing rows and rows written without a key are
            // unconstrained. A second row carrying a key that is already stored fails with a
            // unique violation.
            migrationBuilder.Sql(@"
ALTER TABLE cloud.""CloudAttendanceLogs""
    ADD COLUMN IF NOT EXISTS ""IdempotencyKey"" text NULL;

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CloudAttendanceLogs_IdempotencyKey""
    ON cloud.""CloudAttendanceLogs"" (""IdempotencyKey"")
    WHERE ""IdempotencyKey"" IS NOT NULL;
",
            suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS cloud.""IX_CloudAttendanceLogs_IdempotencyKey"";
ALTER TABLE cloud.""CloudAttendanceLogs"" DROP COLUMN IF EXISTS ""IdempotencyKey"";
",
            suppressTransaction: false);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
