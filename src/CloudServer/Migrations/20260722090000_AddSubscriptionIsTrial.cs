/*
 * Adds a boolean IsTrial column to cloud.Subscriptions through raw SQL, and its default of false
 * makes every existing subscription read as not a trial.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// هل الاشتراك تجربة غير مدفوعة أم اشتراك مدفوع حقيقي.
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260722090000_AddSubscriptionIsTrial")]
    public class AddSubscriptionIsTrial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS lets this succeed when the column is already present, and NOT NULL
            // holds because the default fills existing rows.
            migrationBuilder.Sql(@"ALTER TABLE cloud.""Subscriptions""
ADD COLUMN IF NOT EXISTS ""IsTrial"" BOOLEAN NOT NULL DEFAULT false;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // IF EXISTS makes rollback a no-op when the column is already gone.
            migrationBuilder.Sql(@"ALTER TABLE cloud.""Subscriptions""
DROP COLUMN IF EXISTS ""IsTrial"";");
        }
    }
}
