/*
 * Adds a check constraint that rejects any cloud.Subscriptions row whose GymId is the all-zero
 * uuid, and removes it on rollback.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations;

[DbContext(typeof(CloudDb))]
[Migration("20260723160000_AddSubscriptionGymIdCheckConstraint")]
public class AddSubscriptionGymIdCheckConstraint : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // PostgreSQL checks existing rows when adding the constraint, so Up fails if any
        // subscription already holds that GymId.
        migrationBuilder.Sql(@"
                ALTER TABLE cloud.""Subscriptions""
                ADD CONSTRAINT chk_subscriptions_gymid_not_empty
                CHECK (""GymId"" != '00000000-0000-0000-0000-000000000000'::uuid);
            ");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets Down succeed even when the constraint is already gone.
        migrationBuilder.Sql(@"
                ALTER TABLE cloud.""Subscriptions""
                DROP CONSTRAINT IF EXISTS chk_subscriptions_gymid_not_empty;
            ");
    }
}
