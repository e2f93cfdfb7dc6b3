/*
 * Adds nullable text columns PaymentSource to PaymentRequests and Invoices, and StripeSessionId to
 * Invoices, in the cloud schema; Down drops them again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::CloudServer.Data.CloudDb))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20260723141516_FixSnapshotDrift")]
    public partial class FixSnapshotDrift : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS makes each statement do nothing where the column already exists, so
            // this also succeeds on databases that have it; suppressTransaction false keeps the
            // statements in the migration transaction.
            migrationBuilder.Sql(
                @"ALTER TABLE cloud.""PaymentRequests"" ADD COLUMN IF NOT EXISTS ""PaymentSource"" text;
ALTER TABLE cloud.""Invoices"" ADD COLUMN IF NOT EXISTS ""PaymentSource"" text;
ALTER TABLE cloud.""Invoices"" ADD COLUMN IF NOT EXISTS ""StripeSessionId"" text;",
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS skips columns that are absent, and dropping a column discards any values
            // stored in it.
            migrationBuilder.Sql(
                @"ALTER TABLE cloud.""PaymentRequests"" DROP COLUMN IF EXISTS ""PaymentSource"";
ALTER TABLE cloud.""Invoices"" DROP COLUMN IF EXISTS ""PaymentSource"";
ALTER TABLE cloud.""Invoices"" DROP COLUMN IF EXISTS ""StripeSessionId"";",
                suppressTransaction: false);
        }
    }
}
