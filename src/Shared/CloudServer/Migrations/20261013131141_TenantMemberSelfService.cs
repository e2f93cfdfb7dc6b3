/*
 * Extends the "cloud" schema with two new tables for member self-service, accounts and their
 * sessions, and links class bookings to memberships. Up creates both tables, adds a nullable
 * ClassCreditLimit to TenantMemberships and a nullable MembershipId to TenantClassBookings, then
 * indexes that column and constrains it to TenantMemberships. Down undoes every step, removing the
 * foreign key before either table or column is dropped.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantMemberSelfService : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id is constrained here, so nothing in the database stops two rows sharing a
            // LoginCode or a GymId and MemberId pair. GymId and MemberId are not declared as
            // references to any table. LoginCode is capped at 8 characters and PasswordHash at
            // 512. The password, invite, activation, lock and last-login columns are nullable, so
            // a row can exist before any of them is set.
            migrationBuilder.CreateTable(
                name: "TenantMemberAccounts",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    LoginCode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    PasswordHash = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    InviteHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    InviteCipher = table.Column<string>(type: "text", nullable: true),
                    InviteExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    InviteRequestId = table.Column<Guid>(type: "uuid", nullable: true),
                    InviteActorId = table.Column<Guid>(type: "uuid", nullable: true),
                    ActivationTokenHash = table.Column<string>(type: "text", nullable: true),
                    ActivationExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastLoginAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SecurityVersion = table.Column<Guid>(type: "uuid", nullable: false),
                    SessionVersion = table.Column<int>(type: "integer", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint, so soft deletion through IsDeleted
                    // and DeletedAt leaves the row and its key in place.
                    table.PrimaryKey("PK_TenantMemberAccounts", x => x.Id);
                });

            // AccountId is a plain uuid with no foreign key, so the database neither checks it
            // against TenantMemberAccounts nor removes sessions when an account row is deleted.
            // TokenHash is capped at 64 characters and is not indexed or unique.
            migrationBuilder.CreateTable(
                name: "TenantMemberSessions",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    SecurityVersion = table.Column<Guid>(type: "uuid", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so a lookup by TokenHash or AccountId has no index to use.
                    table.PrimaryKey("PK_TenantMemberSessions", x => x.Id);
                });

            // Because the column is nullable, memberships that already exist get NULL instead of a
            // default number.
            migrationBuilder.AddColumn<int>(
                name: "ClassCreditLimit",
                schema: "cloud",
                table: "TenantMemberships",
                type: "integer",
                nullable: true);

            // Existing bookings get NULL here, and the foreign key added below does not check NULL
            // values, so those rows pass without a membership.
            migrationBuilder.AddColumn<Guid>(
                name: "MembershipId",
                schema: "cloud",
                table: "TenantClassBookings",
                type: "uuid",
                nullable: true);

            // The index serves lookups by membership and the Restrict check when a membership row
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TenantClassBookings_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings",
                column: "MembershipId");

            // With Restrict, deleting a membership that any booking still points to is rejected
            // instead of cascading or nulling the booking.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantClassBookings_TenantMemberships_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings",
                column: "MembershipId",
                principalSchema: "cloud",
                principalTable: "TenantMemberships",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up, dropping each object before anything it depends on.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, so the constraint is gone before its column and index
            // are dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_TenantClassBookings_TenantMemberships_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");

            // Sessions are dropped before accounts, the reverse of the order Up creates them in.
            migrationBuilder.DropTable(
                name: "TenantMemberSessions",
                schema: "cloud");

            // Dropping this table discards every stored account row along with its data.
            migrationBuilder.DropTable(
                name: "TenantMemberAccounts",
                schema: "cloud");

            // The index is dropped by name before MembershipId, the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_TenantClassBookings_MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");

            // Any credit limits stored on memberships are lost once this column is dropped.
            migrationBuilder.DropColumn(
                name: "ClassCreditLimit",
                schema: "cloud",
                table: "TenantMemberships");

            // Dropping MembershipId last removes every link from a booking to its membership.
            migrationBuilder.DropColumn(
                name: "MembershipId",
                schema: "cloud",
                table: "TenantClassBookings");
        }
    }
}
