/*
 * Adds uniqueness guards for credit purchases and day passes. Up creates a partial unique index on
 * CreditPurchases.PaymentReference, then a new nullable DayPasses.IdempotencyKey column with its
 * own partial unique index. Down drops the DayPasses index, then its column, then the purchase
 * index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513240000_AddPurchaseAndDayPassIdempotency")]
    public class AddPurchaseAndDayPassIdempotency : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Building a unique index fails if the table already holds duplicate non-null values.
            // Because the batch runs in the migration transaction, such a failure rolls back every
            // statement in it, including the new column.
            migrationBuilder.Sql(@"
-- CreditPurchases: enforce uniqueness of PaymentReference when set so two
-- concurrent purchases sharing the same caller-supplied idempotency key
-- collapse to a single row instead of double-crediting the wallet.
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CreditPurchases_PaymentReference""
    ON cloud.""CreditPurchases"" (""PaymentReference"")
    WHERE ""PaymentReference"" IS NOT NULL;

-- DayPasses: add a caller-supplied idempotency key + uniquely index it so
-- concurrent retries collapse to a single pass + single wallet debit.
ALTER TABLE cloud.""DayPasses""
    ADD COLUMN IF NOT EXISTS ""IdempotencyKey"" text NULL;

CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DayPasses_IdempotencyKey""
    ON cloud.""DayPasses"" (""IdempotencyKey"")
    WHERE ""IdempotencyKey"" IS NOT NULL;
",
            suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS cloud.""IX_DayPasses_IdempotencyKey"";
ALTER TABLE cloud.""DayPasses"" DROP COLUMN IF EXISTS ""IdempotencyKey"";
DROP INDEX IF EXISTS cloud.""IX_CreditPurchases_PaymentReference"";
",
            suppressTransaction: false);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
