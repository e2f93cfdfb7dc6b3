using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(CloudDb))]
[Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20261013133611_TenantBranchInventory")]
public partial class TenantBranchInventory : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    public TenantBranchInventory()
    {
    }
}
