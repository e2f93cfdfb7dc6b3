using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations;

/// <summary>
/// 삭제되지 않은 회원 행을 기준으로 한 stable cursor 목록을 지원하는 keyset 인덱스.
/// 인덱스가 이미 존재하면 CREATE INDEX IF NOT EXISTS 는 no-op; rollback 은
/// migration Down 이 인덱스만 제거하며 데이터 행에는 손대지 않는다.
/// </summary>
[DbContext(typeof(CloudServer.Data.CloudDb))]
[Migration("20261107000000_TenantMemberStablePaging")]
public class TenantMemberStablePaging : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id follows each sort column so rows with equal CreatedAt or FullName still get a unique
        // cursor order. Queries must filter NOT IsDeleted, or these partial indexes go unused.
        migrationBuilder.Sql(@"CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_CreatedAt_Id_Active""
ON cloud.""TenantGymMembers"" (""GymId"", ""CreatedAt"", ""Id"") WHERE NOT ""IsDeleted"";
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_FullName_Id_Active""
ON cloud.""TenantGymMembers"" (""GymId"", ""FullName"", ""Id"") WHERE NOT ""IsDeleted"";");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets Down succeed when an index is already gone.
        migrationBuilder.Sql(@"DROP INDEX IF EXISTS cloud.""IX_TenantGymMembers_GymId_CreatedAt_Id_Active"";
DROP INDEX IF EXISTS cloud.""IX_TenantGymMembers_GymId_FullName_Id_Active"";");
    }
}
