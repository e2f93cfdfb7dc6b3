/*
 * Adds a TenantExpenses table to the CloudDb schema through raw SQL, holding dated expense amounts
 * keyed by a grant key id, plus an index over grant key and expense date.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261007152612_AddTenantExpenses")]
    public partial class AddTenantExpenses : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder m)
        {
            // IF NOT EXISTS turns both statements into no-ops when the table or index is already
            // there, so an existing table keeps its own columns. GENERATED ALWAYS rejects inserts
            // that supply Id. The composite index serves lookups by GrantKeyId, optionally
            // narrowed to an ExpenseDate range.
            m.Sql(@"
                CREATE TABLE IF NOT EXISTS ""TenantExpenses"" (
                    ""Id"" bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
                    ""GrantKeyId"" text NOT NULL,
                    ""Category"" text NOT NULL,
                    ""Amount"" numeric NOT NULL,
                    ""ExpenseDate"" date NOT NULL,
                    ""Notes"" text NULL,
                    ""CreatedAt"" timestamp with time zone NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
                CREATE INDEX IF NOT EXISTS ""IX_TenantExpenses_GrantKeyId_ExpenseDate""
                    ON ""TenantExpenses"" (""GrantKeyId"", ""ExpenseDate"");
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
