using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations;

// Adds a monotonic ConcurrencyToken to TenantMembership (optimistic concurrency) and
// enforces "exactly one Owner per tenant" at the database level when the provider
// supports it (PostgreSQL / SQL Server). The application-level transactional check
// remains as a second line of defense on other providers.
[DbContext(typeof(CloudDb))]
[Migration("20261007190155_HardenTenantMembershipOperations")]
public partial class HardenTenantMembershipOperations : Migration
{
    public HardenTenantMembershipOperations()
    {
    }

    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A non-nullable column added to a table that already holds rows needs this default. Every
        // existing membership starts at token 0.
        migrationBuilder.AddColumn<long>(
            name: "ConcurrencyToken",
            table: "CloudTenantUserMemberships",
            type: "bigint",
            nullable: false,
            defaultValue: 0L);

        // Creating the index fails if any tenant already has two rows with Role 3, and that aborts
        // the migration, so such duplicates must be resolved first. The index allows at most one
        // Owner per tenant but does not require one.
        if (migrationBuilder.ActiveProvider == "Npgsql.EntityFrameworkCore.PostgreSQL")
        {
            // Exactly one Owner membership per tenant.
            migrationBuilder.Sql("""
                CREATE UNIQUE INDEX IF NOT EXISTS "IX_CloudTenantUserMemberships_TenantId_OneOwner"
                    ON "CloudTenantUserMemberships" ("TenantId")
                    WHERE "Role" = 3;
                """);
        }
        else if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.SqlServer")
        {
            // Exactly one Owner membership per tenant (filtered unique index, role = Owner = 3).
            migrationBuilder.Sql("""
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CloudTenantUserMemberships_TenantId_OneOwner')
                    CREATE UNIQUE INDEX IX_CloudTenantUserMemberships_TenantId_OneOwner
                        ON CloudTenantUserMemberships(TenantId)
                        WHERE Role = 3;
                """);
        }
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS and IF NOT EXISTS let both directions re-run when the index is already absent
        // or present.
        if (migrationBuilder.ActiveProvider == "Npgsql.EntityFrameworkCore.PostgreSQL")
        {
            migrationBuilder.Sql("""
                DROP INDEX IF EXISTS "IX_CloudTenantUserMemberships_TenantId_OneOwner";
                """);
        }
        else if (migrationBuilder.ActiveProvider == "Microsoft.EntityFrameworkCore.SqlServer")
        {
            migrationBuilder.Sql("""
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CloudTenantUserMemberships_TenantId_OneOwner')
                    DROP INDEX IX_CloudTenantUserMemberships_TenantId_OneOwner ON CloudTenantUserMemberships;
                """);
        }

        // Dropping the column discards every stored token, so a later Up restarts all rows at 0.
        migrationBuilder.DropColumn(
            name: "ConcurrencyToken",
            table: "CloudTenantUserMemberships");
    }
}
