/*
 * Adds a PostgreSQL phone-normalizing function, a partial index on gym members keyed by gym and
 * normalized phone, and a nullable 32-character phone snapshot column on communication consents;
 * Down removes all three.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CloudServer.Data;
#nullable disable
namespace CloudServer.Migrations {
    [DbContext(typeof(CloudDb))][Migration("20261013011042_ConsentPhoneBinding")]
    public partial class ConsentPhoneBinding:Migration{
        /// <summary>
        /// The function maps Arabic-Indic and Persian digits to ASCII, strips hyphens, whitespace
        /// and parentheses, then rewrites prefixes, e.g. "0770 123 4567" becomes "07701234567" then
        /// "+9647701234567". It must be IMMUTABLE to back an expression index, and queries must
        /// repeat the WHERE predicate to use it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder){migrationBuilder.Sql("CREATE OR REPLACE FUNCTION cloud.cgym_canonical_phone(value text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$ WITH cleaned AS (SELECT regexp_replace(translate(COALESCE(value,''), '٠١٢٣٤٥٦٧٨٩۰۱۲۳۴۵۶۷۸۹', '01234567890123456789'), '[-[:space:]()]', '', 'g') AS v) SELECT CASE WHEN v LIKE '00964%' THEN '+964' || substring(v FROM 6) WHEN v LIKE '07%' THEN '+964' || substring(v FROM 2) WHEN v LIKE '964%' THEN '+' || v ELSE v END FROM cleaned; $$; CREATE INDEX \"IX_TenantGymMembers_GymId_CanonicalPhone\" ON cloud.\"TenantGymMembers\" (\"GymId\",cloud.cgym_canonical_phone(\"PhoneNumber\")) WHERE NOT \"IsDeleted\" AND \"PhoneNumber\" IS NOT NULL;",false);migrationBuilder.AddColumn<string>("PhoneSnapshot","TenantCommunicationConsents","character varying(32)",maxLength:32,nullable:true,schema:"cloud");}
        /// <summary>
        /// The index is dropped first because it depends on the function.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder){migrationBuilder.Sql("DROP INDEX cloud.\"IX_TenantGymMembers_GymId_CanonicalPhone\"; DROP FUNCTION cloud.cgym_canonical_phone(text);",false);migrationBuilder.DropColumn("PhoneSnapshot","TenantCommunicationConsents","cloud");}
    }
}
