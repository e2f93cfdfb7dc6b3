/*
 * Adds two tables to the cloud schema with Entity Framework Core: Up creates an expense-category
 * table and an expense table, and Down drops both in reverse order. Both tables key on a uuid Id
 * and carry a GymId, created, updated and deleted timestamps and an IsDeleted flag. The only
 * constraints declared are the two primary keys, so the database itself does not check an
 * expense's CategoryId, ApprovedById or CreatedById against any other row.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261007152612_AddTenantExpenses")]
    public partial class AddTenantExpenses : Migration
    {
        /// <summary>
        /// Runs when the migration is applied, creating the category table before the expense
        /// table, the reverse of the order Down drops them in.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Name is required while Description and Color may be null; IsActive and IsDeleted are
            // non-null booleans with no default set here, so every insert must supply both.
            migrationBuilder.CreateTable(
                name: "TenantExpenseCategories",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Color = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantExpenseCategories", x => x.Id);
                });

            // Amount is numeric(18,2), so PostgreSQL rounds stored values to two decimals (12.345
            // becomes 12.35) and allows at most 16 digits before the point. PaymentMethod and
            // ApprovalStatus are plain integers with no range check in the database.
            migrationBuilder.CreateTable(
                name: "TenantExpenses",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PaymentMethod = table.Column<int>(type: "integer", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    AttachmentUrl = table.Column<string>(type: "text", nullable: true),
                    ReferenceNumber = table.Column<string>(type: "text", nullable: true),
                    ApprovalStatus = table.Column<int>(type: "integer", nullable: false),
                    ApprovedById = table.Column<Guid>(type: "uuid", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovalNote = table.Column<string>(type: "text", nullable: true),
                    CreatedById = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantExpenses", x => x.Id);
                });
        }

        /// <summary>
        /// Undoes Up by dropping expenses first and then categories, which deletes every row in
        /// both tables.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable("TenantExpenses", "cloud");
            migrationBuilder.DropTable("TenantExpenseCategories", "cloud");
        }
    }
}
