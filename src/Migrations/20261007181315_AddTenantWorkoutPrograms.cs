using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CloudServer.Data;

namespace CloudServer.Migrations
{
    public partial class AddTenantWorkoutPrograms : Migration
    {

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "TenantWorkoutPrograms", schema: "cloud");
        }
    }
}
