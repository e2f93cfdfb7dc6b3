/*
 * Adds two tables to the "cloud" schema: per-gym gate event records and per-gym checkpoint rows
 * that store a cursor string for an account key. Up creates the events table and then the
 * checkpoints table. Down drops them in the reverse order. Both tables carry CreatedAt, UpdatedAt,
 * DeletedAt and IsDeleted columns, and declare no foreign keys or indexes.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class AddCAccessGateAttendanceFeed : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each event row holds a required MemberId uuid beside an optional ExternalMemberId
            // string. SiteCode and EventId are capped at 128 characters and Type at 32, with
            // DecisionReason as unbounded text.
            migrationBuilder.CreateTable(
                name: "TenantGateEvents",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    SiteCode = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    EventId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    ExternalMemberId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DeviceName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    DecisionReason = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on Id is this table's only constraint, so the database does
                    // not reject repeated EventId or SiteCode values.
                    table.PrimaryKey("PK_TenantGateEvents", x => x.Id);
                });

            // A checkpoint pairs a GymId with an AccountKey of at most 64 characters, and its
            // Cursor text may be null.
            migrationBuilder.CreateTable(
                name: "TenantGateCheckpoints",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountKey = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Cursor = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so several rows with the same GymId and AccountKey can
                    // exist.
                    table.PrimaryKey("PK_TenantGateCheckpoints", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Checkpoints are dropped first, mirroring Up. Neither table references the other, so
            // both drops succeed whatever rows they hold.
            migrationBuilder.DropTable(name: "TenantGateCheckpoints", schema: "cloud");

            migrationBuilder.DropTable(name: "TenantGateEvents", schema: "cloud");
        }
    }
}
