/*
 * Adds six tables to the PostgreSQL "cloud" schema: support tickets and their messages, recurring
 * expense rules and their occurrences, and equipment with its maintenance events. Entity Framework
 * Core runs Up when this migration is applied and Down when it is reverted. The two methods must
 * stay mirror images, so a table added to one needs a matching change in the other. Every table
 * gets a uuid primary key, a required GymId, CreatedAt, UpdatedAt, DeletedAt and an IsDeleted
 * flag. Links between tables exist only as plain uuid columns such as TicketId, RuleId and
 * EquipmentId, with no foreign keys declared.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class TenantEquipmentRecurringExpensesAndSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only BranchId, UpdatedAt and DeletedAt may be null; every other column needs a value
            // on insert. PostgreSQL enforces the varchar limits, so a Subject of 201 non-space
            // characters, or a Priority of 17, makes the insert fail rather than being cut short.
            migrationBuilder.CreateTable(
                name: "TenantSupportTickets",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    Subject = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Category = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Priority = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreationHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint here, so GymId, CreatedBy and
                    // CreationHash are neither indexed nor unique at the database level.
                    table.PrimaryKey("PK_TenantSupportTickets", x => x.Id);
                });

            // Amount is numeric(18,2), which allows at most 16 digits before the point and two
            // after. A value of 1234.567 is therefore stored rounded to 1234.57. IntervalDays,
            // IntervalMonths and AnchorDay are required integers, and nothing declared here limits
            // their range. A row with zeros or negatives in them is accepted by the database.
            migrationBuilder.CreateTable(
                name: "TenantRecurringExpenses",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Description = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    PaymentMethod = table.Column<int>(type: "integer", nullable: false),
                    IntervalDays = table.Column<int>(type: "integer", nullable: false),
                    IntervalMonths = table.Column<int>(type: "integer", nullable: false),
                    AnchorDay = table.Column<int>(type: "integer", nullable: false),
                    NextDueAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreatedBy = table.Column<Guid>(type: "uuid", nullable: false),
                    CreationHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // CategoryId is a nullable uuid with no constraint tying it to another table,
                    // so a row with no category and a row with an unknown category both insert
                    // successfully.
                    table.PrimaryKey("PK_TenantRecurringExpenses", x => x.Id);
                });

            // SerialNumber is nullable and has no unique index, so several rows may share one
            // serial number and any number of rows may have none. Status is required text of up to
            // 32 characters.
            migrationBuilder.CreateTable(
                name: "TenantEquipment",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SerialNumber = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    PurchasedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    WarrantyEndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    NextServiceAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    CreationHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so lookups by GymId or BranchId scan the table unless an
                    // index is created elsewhere.
                    table.PrimaryKey("PK_TenantEquipment", x => x.Id);
                });

            // Body is required and holds up to 4000 characters, so an empty string is accepted but
            // null is not. TicketId and ActorId are required, but the database does not check that
            // a matching ticket row exists. Unlike the ticket table, this table has no Version or
            // CreationHash column; it stores a RequestHash instead.
            migrationBuilder.CreateTable(
                name: "TenantSupportMessages",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActorId = table.Column<Guid>(type: "uuid", nullable: false),
                    Body = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    FromPlatform = table.Column<bool>(type: "boolean", nullable: false),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // A message row survives the deletion of its ticket row, because no constraint
                    // cascades between them.
                    table.PrimaryKey("PK_TenantSupportMessages", x => x.Id);
                });

            // Each row pairs a RuleId and a DueAt with a required ExpenseId. Nothing declared here
            // makes (RuleId, DueAt) unique, so the database would accept two occurrences for the
            // same rule and due time.
            migrationBuilder.CreateTable(
                name: "TenantRecurringExpenseOccurrences",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    DueAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpenseId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // ExpenseId is not unique either, so one expense id may appear in several
                    // occurrence rows.
                    table.PrimaryKey("PK_TenantRecurringExpenseOccurrences", x => x.Id);
                });

            // Cost is a required numeric(18,2), while ExpenseId is nullable, so an event can
            // record any cost without a linked expense row. The NextServiceAt column here is
            // separate from the column of the same name on TenantEquipment, and nothing in this
            // schema keeps the two values in step.
            migrationBuilder.CreateTable(
                name: "TenantMaintenanceEvents",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    EquipmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    ResultStatus = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Cost = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    NextServiceAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ExpenseId = table.Column<Guid>(type: "uuid", nullable: true),
                    OperatorId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // OperatorId and RequestHash are required but unindexed; only Id is enforced
                    // unique.
                    table.PrimaryKey("PK_TenantMaintenanceEvents", x => x.Id);
                });
        }

        /// <summary>
        /// Reverts Up by dropping all six tables, which permanently deletes every row they hold.
        /// The drops run in the reverse of creation order. Because no foreign keys link these
        /// tables, the order is not forced by constraints.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // In PostgreSQL, DropTable removes the table together with its primary key constraint
            // and the index behind it, so no separate DropPrimaryKey call is needed.
            migrationBuilder.DropTable(name: "TenantMaintenanceEvents", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantRecurringExpenseOccurrences", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantSupportMessages", schema: "cloud");
            // The equipment table is dropped after its maintenance events, matching the
            // reverse-creation sequence.
            migrationBuilder.DropTable(name: "TenantEquipment", schema: "cloud");
            migrationBuilder.DropTable(name: "TenantRecurringExpenses", schema: "cloud");
            // The ticket table, created first in Up, is dropped last, after its messages are
            // already gone.
            migrationBuilder.DropTable(name: "TenantSupportTickets", schema: "cloud");
        }
    }
}
