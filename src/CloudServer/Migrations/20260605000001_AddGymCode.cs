using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// إضافة حقل GymCode إلى جدول الجيمات وإنشاء فهرس فريد
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260605000001_AddGymCode")]
    public class AddGymCode : Migration
    {
        /// <summary>
        /// Existing gyms get NULL here. The filter keeps NULLs out of the unique index, so any
        /// number of gyms may lack a code, while two equal non-null codes are rejected.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // إضافة العمود الجديد - قابل للقيم الفارغة (Nullable) للسماح بقيم NULL
            migrationBuilder.AddColumn<string>(
                name: "GymCode",
                table: "Gyms",
                type: "character varying(16)",
                maxLength: 16,
                schema: "cloud",
                nullable: true);

            // إنشاء فهرس فريد على GymCode - مع تجاهل القيم الفارغة لتفادي انتهاك القيود
            migrationBuilder.CreateIndex(
                name: "IX_Gyms_GymCode",
                table: "Gyms",
                column: "GymCode",
                schema: "cloud",
                unique: true,
                filter: "\"GymCode\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before its column. Dropping the column first would already
            // remove the index, and this call would then fail.
            migrationBuilder.DropIndex(
                name: "IX_Gyms_GymCode",
                table: "Gyms",
                schema: "cloud");

            migrationBuilder.DropColumn(
                name: "GymCode",
                table: "Gyms",
                schema: "cloud");
        }
    }
}
