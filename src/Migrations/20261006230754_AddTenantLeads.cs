/*
 * Entity Framework Core schema migration that adds two tables in the "cloud" schema: one row per
 * lead tied to a gym, and one row per activity logged against a lead. Up creates both tables, and
 * Down drops them in reverse order, discarding any rows stored in them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// Adds the TenantLeads and TenantLeadActivities tables.
    /// </summary>
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261006230754_AddTenantLeads")]
    public partial class AddTenantLeads : Migration
    {
        /// <summary>
        /// Both tables get the same bookkeeping columns (CreatedAt, UpdatedAt, DeletedAt,
        /// IsDeleted), so a row can be marked deleted while staying in the table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Source and Status are stored as plain integers, so the database keeps no names for
            // them, and renumbering their values in code would change the meaning of rows already
            // stored. FullName is the only required text column, while phone, email and notes may
            // be null.
            migrationBuilder.CreateTable(
                name: "TenantLeads",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    FullName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    PhoneNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Source = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    AssignedToId = table.Column<Guid>(type: "uuid", nullable: true),
                    Notes = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    FollowUpDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ConvertedMemberId = table.Column<Guid>(type: "uuid", nullable: true),
                    ConvertedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on Id is the only constraint; GymId, AssignedToId and
                    // ConvertedMemberId are bare uuid columns with no foreign key or index
                    // declared here.
                    table.PrimaryKey("PK_TenantLeads", x => x.Id);
                });

            // Unlike the leads table, Notes is non-nullable here, so every activity row must carry
            // a notes value.
            migrationBuilder.CreateTable(
                name: "TenantLeadActivities",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    LeadId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActivityType = table.Column<int>(type: "integer", nullable: false),
                    ActivityDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Notes = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    CreatedById = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // LeadId links an activity to a lead by value only; with no foreign key, the
                    // database does not reject an activity whose LeadId matches no lead.
                    table.PrimaryKey("PK_TenantLeadActivities", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Activities are dropped before leads, the reverse of the order Up creates them in.
            migrationBuilder.DropTable(name: "TenantLeadActivities", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantLeads", schema: "cloud");
        }
    }
}
