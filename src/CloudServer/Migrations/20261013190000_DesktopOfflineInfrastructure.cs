/*
 * Adds a table that stores one numbered range per installation, linked to a gym, and removes it
 * again on rollback.
 */
using Microsoft.EntityFrameworkCore;using Microsoft.EntityFrameworkCore.Infrastructure;using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace CloudServer.Migrations;
[DbContext(typeof(CloudServer.Data.CloudDb))]
[Migration("20261013190000_DesktopOfflineInfrastructure")]
public sealed class DesktopOfflineInfrastructure:Migration
{
    protected override void Up(MigrationBuilder b)
    {
        // With InstallationId as the primary key, each installation gets at most one range. The
        // checks reject a Start of 0 and an End below Start, but allow a single-value range such
        // as 5..5.
        b.Sql("CREATE TABLE cloud.\"DesktopReceiptRanges\" (\n    \"InstallationId\" uuid PRIMARY KEY REFERENCES cloud.\"Installations\"(\"Id\"),\n    \"GymId\" uuid NOT NULL REFERENCES cloud.\"Gyms\"(\"Id\"),\n    \"Start\" bigint NOT NULL CHECK (\"Start\">0), \"End\" bigint NOT NULL CHECK (\"End\">=\"Start\")\n);");
    }

    protected override void Down(MigrationBuilder b)
    {
        // Dropping the table also discards every stored range.
        b.Sql("DROP TABLE cloud.\"DesktopReceiptRanges\"");
    }
}
