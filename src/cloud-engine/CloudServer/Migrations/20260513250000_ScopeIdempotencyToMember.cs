/*
 * Replaces the table-wide unique indexes on CreditPurchases.PaymentReference and
 * DayPasses.IdempotencyKey with indexes keyed on member plus value. The partial NULL filter stays
 * the same, and Down swaps the indexes back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20260513250000_ScopeIdempotencyToMember")]
    public class ScopeIdempotencyToMember : Migration
    {
        // The earlier idempotency migration created GLOBAL unique indexes on
        // (PaymentReference) and (IdempotencyKey). Re-scope the indexes to
        // (MemberId, key) so each member has an independent idempotency namespace.
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Example: members A and B may each hold a purchase with PaymentReference 'r1', but a
            // second 'r1' row for member A still fails. Each old index is dropped just before its
            // replacement is built, within one transaction.
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS cloud.""IX_CreditPurchases_PaymentReference"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CreditPurchases_MemberId_PaymentReference""
    ON cloud.""CreditPurchases"" (""MemberId"", ""PaymentReference"")
    WHERE ""PaymentReference"" IS NOT NULL;

DROP INDEX IF EXISTS cloud.""IX_DayPasses_IdempotencyKey"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DayPasses_MemberId_IdempotencyKey""
    ON cloud.""DayPasses"" (""MemberId"", ""IdempotencyKey"")
    WHERE ""IdempotencyKey"" IS NOT NULL;
",
            suppressTransaction: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restoring a table-wide index fails if two members share a value by then. The whole
            // Down batch then rolls back, leaving the member-scoped indexes in place.
            migrationBuilder.Sql(@"
DROP INDEX IF EXISTS cloud.""IX_DayPasses_MemberId_IdempotencyKey"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_DayPasses_IdempotencyKey""
    ON cloud.""DayPasses"" (""IdempotencyKey"")
    WHERE ""IdempotencyKey"" IS NOT NULL;

DROP INDEX IF EXISTS cloud.""IX_CreditPurchases_MemberId_PaymentReference"";
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_CreditPurchases_PaymentReference""
    ON cloud.""CreditPurchases"" (""PaymentReference"")
    WHERE ""PaymentReference"" IS NOT NULL;
",
            suppressTransaction: false);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder) { }
    }
}
