/*
 * Adds database storage for trainers, training packages and training sessions to the "cloud"
 * schema, and links payments to packages. Up creates the three tables first, then extends
 * TenantPayments with a nullable package reference and a nullable idempotency key, then indexes
 * both, and adds the foreign key last, so that its target table already exists. Down removes these
 * objects in an order that drops the foreign key before the table it points to. Existing
 * TenantPayments rows are left in place, and both new columns start as null on them.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class AddTenantTraining : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Trainer rows have only a primary key here, so GymId is an ordinary uuid column and
            // the database does not check it against any other table. IsDeleted and DeletedAt sit
            // beside IsActive, so a row can be flagged as deleted or inactive while staying in the
            // table.
            migrationBuilder.CreateTable(
                name: "TenantTrainers",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Specialty = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantTrainers", x => x.Id);
                });

            // A package row carries GymId, MemberId, MembershipId and an optional TrainerId as
            // plain uuid values with no foreign key declared in this migration. Price and
            // AmountPaid use numeric(18,2), which keeps two decimal places; PostgreSQL rounds
            // 1234.567 to 1234.57 on insert, and a value with more than 16 digits before the point
            // is rejected.
            migrationBuilder.CreateTable(
                name: "TenantTrainingPackages",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: true),
                    MembershipId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    TotalSessions = table.Column<int>(type: "integer", nullable: false),
                    Price = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    StartsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantTrainingPackages", x => x.Id);
                });

            // PackageId, MemberId, MembershipId and the nullable TrainerId and SeriesId are stored
            // without database-level references in this migration. Status is free text, and Rating
            // and CompletedAt may be null. MinutesDeducted is required, so every insert must
            // supply a value, even 0.
            migrationBuilder.CreateTable(
                name: "TenantTrainingSessions",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    PackageId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: true),
                    MembershipId = table.Column<Guid>(type: "uuid", nullable: false),
                    SeriesId = table.Column<Guid>(type: "uuid", nullable: true),
                    StartsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndsAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Rating = table.Column<int>(type: "integer", nullable: true),
                    MinutesDeducted = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenantTrainingSessions", x => x.Id);
                });

            // The column is nullable because existing payment rows have no package. It also lets
            // payments that are unrelated to training keep it empty.
            migrationBuilder.AddColumn<Guid>(
                name: "TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments",
                type: "uuid",
                nullable: true);

            // Unlike the text IdempotencyKey columns on the new tables, this key is capped at 96
            // characters. An insert or update with a 97-character key fails in PostgreSQL instead
            // of being truncated.
            migrationBuilder.AddColumn<string>(
                name: "TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments",
                type: "character varying(96)",
                maxLength: 96,
                nullable: true);

            // Uniqueness applies per gym, and only to rows whose key is not null, so the many
            // existing payments with a null key never collide. For example, two payments in gym A
            // with key "k1" are rejected, but "k1" in gym A and in gym B are both allowed.
            migrationBuilder.CreateIndex(
                name: "IX_TenantPayments_GymId_TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments",
                columns: new[] { "GymId", "TrainingIdempotencyKey" },
                unique: true,
                filter: "\"TrainingIdempotencyKey\" IS NOT NULL");

            // The plain index on the referencing column speeds up lookups of payments by package.
            // It also lets PostgreSQL check restricted deletes of packages without scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_TenantPayments_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments",
                column: "TrainingPackageId");

            // Restrict makes PostgreSQL refuse to delete a TenantTrainingPackages row while any
            // payment still references it. A null TrainingPackageId is not checked against the
            // package table.
            migrationBuilder.AddForeignKey(
                name: "FK_TenantPayments_TenantTrainingPackages_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments",
                column: "TrainingPackageId",
                principalSchema: "cloud",
                principalTable: "TenantTrainingPackages",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Reverses Up. The foreign key comes off first, then the three tables, then the payment
        /// indexes and columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL will not drop TenantTrainingPackages while this constraint still
            // references it. That is why the constraint must be dropped before the tables.
            migrationBuilder.DropForeignKey(
                name: "FK_TenantPayments_TenantTrainingPackages_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");

            // The three tables have no foreign keys between them, so their relative drop order
            // does not matter once the payment constraint is gone.
            migrationBuilder.DropTable(
                name: "TenantTrainingSessions",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantTrainingPackages",
                schema: "cloud");

            migrationBuilder.DropTable(
                name: "TenantTrainers",
                schema: "cloud");

            // The indexes are dropped by name while their columns still exist. This precedes the
            // column drops.
            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_GymId_TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropIndex(
                name: "IX_TenantPayments_TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");

            // Dropping the columns discards any package links and training keys recorded on
            // payments. Running Up again recreates both columns as null.
            migrationBuilder.DropColumn(
                name: "TrainingIdempotencyKey",
                schema: "cloud",
                table: "TenantPayments");

            migrationBuilder.DropColumn(
                name: "TrainingPackageId",
                schema: "cloud",
                table: "TenantPayments");
        }
    }
}
