/*
 * Adds a PostgreSQL table in the "cloud" schema for workout programs, each tied to a gym and a
 * member and optionally to a trainer. Up creates the table and Down drops it, so rolling back this
 * migration also removes every stored program.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CloudServer.Data;

namespace CloudServer.Migrations
{
    public partial class AddTenantWorkoutPrograms : Migration
    {

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column types (uuid, jsonb, timestamp with time zone) are PostgreSQL names.
            // DaysJson is jsonb, so the database rejects text that is not valid JSON. IsDeleted
            // and DeletedAt are set independently, and nothing here keeps them in step.
            migrationBuilder.CreateTable(
                name: "TenantWorkoutPrograms",
                schema: "cloud",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    GymId = table.Column<Guid>(type: "uuid", nullable: false),
                    MemberId = table.Column<Guid>(type: "uuid", nullable: false),
                    TrainerId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Goal = table.Column<string>(type: "text", nullable: false),
                    Level = table.Column<string>(type: "text", nullable: false),
                    DurationWeeks = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    DaysJson = table.Column<string>(type: "jsonb", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // This primary key on Id is the only constraint. GymId, MemberId and TrainerId
                    // get no foreign key or index.
                    table.PrimaryKey("PK_TenantWorkoutPrograms", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema must match the one used in Up, or the drop would look for the table in
            // the default schema.
            migrationBuilder.DropTable(name: "TenantWorkoutPrograms", schema: "cloud");
        }
    }
}
