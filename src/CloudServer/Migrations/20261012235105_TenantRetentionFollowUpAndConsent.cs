/*
 * Adds two tables to the "cloud" schema on upgrade and drops them on downgrade: one holds
 * follow-up records per member, the other holds WhatsApp opt-in consent records per member. Both
 * tables carry the same audit and soft-delete columns (CreatedAt, UpdatedAt, DeletedAt,
 * IsDeleted). Each table is keyed only by Id, with no foreign keys or extra indexes declared here.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantRetentionFollowUpAndConsent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Cohort and Outcome are required strings of at most 32 characters. Notes is required,
            // so an empty note must be stored as an empty string rather than null. NextFollowUpAt
            // is nullable, so a follow-up can exist with no next contact scheduled.
            migrationBuilder.CreateTable(
                name: "TenantMemberFollowUps",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    Cohort = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Outcome = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    NextFollowUpAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // GymId, MemberId and OperatorId get no foreign key or index in this
                    // migration, so the database does not check that they refer to existing rows.
                    table.PrimaryKey("PK_TenantMemberFollowUps", x => x.Id);
                });

            // Evidence is optional, up to 1000 characters, while Version is a required integer, so
            // every insert must supply a value for it.
            migrationBuilder.CreateTable(
                name: "TenantCommunicationConsents",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    WhatsAppOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    Evidence = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    RecordedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // No unique constraint covers GymId and MemberId, so the database accepts
                    // several consent rows for the same member.
                    table.PrimaryKey("PK_TenantCommunicationConsents", x => x.Id);
                });
        }

        /// <summary>
        /// Rolling back deletes both tables and every row in them, soft-deleted rows included.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops happen in the reverse order of creation.
            migrationBuilder.DropTable(
                name: "TenantCommunicationConsents",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantMemberFollowUps",
                schema: "cloud");
        }
    }
}
