using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    /// <summary>
    /// إضافة حقل RegistrationSource إلى جدول الجيمات
    /// يحدد مصدر التسجيل: self = الجيم سجل نفسه | admin = الأدمين أضافه
    /// </summary>
    [DbContext(typeof(CloudDb))]
    [Migration("20260605000002_AddGymRegistrationSource")]
    public class AddGymRegistrationSource : Migration
    {
        /// <summary>
        /// The column is NOT NULL with a default, so every existing gym is marked 'admin'. Inserts
        /// that omit the column also get 'admin'.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // إضافة العمود الجديد مع قيمة افتراضية "admin" للصفوف الحالية
            migrationBuilder.AddColumn<string>(
                name: "RegistrationSource",
                table: "Gyms",
                type: "character varying(32)",
                maxLength: 32,
                schema: "cloud",
                nullable: false,
                defaultValue: "admin");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses the record of which gyms registered themselves.
            migrationBuilder.DropColumn(
                name: "RegistrationSource",
                table: "Gyms",
                schema: "cloud");
        }
    }
}
