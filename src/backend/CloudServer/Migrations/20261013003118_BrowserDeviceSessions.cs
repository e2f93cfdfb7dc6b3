/*
 * Defines a schema migration for the CloudDb context: applying it creates the BrowserSessions
 * table in the cloud schema, and reverting it drops that table. Down must remove exactly what Up
 * adds.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(Data.CloudDb))]
    [Migration("20261013003118_BrowserDeviceSessions")]
    public partial class BrowserDeviceSessions : Migration
    {
        /// <summary>
        /// Only Id, UserId, ExpiresAt, CreatedAt and IsDeleted are required; every other column
        /// accepts null.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DeviceLabel is the only length-limited column, capped at 160 characters, and the
            // timestamps use PostgreSQL's time-zone-aware type.
            migrationBuilder.CreateTable(
                name: "BrowserSessions",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: true),
                    Username = table.Column<string>(type: "text", nullable: true),
                    TokenHash = table.Column<string>(type: "text", nullable: true),
                    DeviceLabel = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key; UserId and GymId get no index or foreign key here.
                    table.PrimaryKey("PK_BrowserSessions", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored session row.
            migrationBuilder.DropTable(name: "BrowserSessions", schema: "cloud");
        }
    }
}
