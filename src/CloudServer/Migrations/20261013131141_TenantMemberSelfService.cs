/*
 * Registers an Entity Framework Core migration, keyed by its attribute id, against the CloudDb
 * context.
 */
namespace CloudServer.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(CloudServer.Data.CloudDb))]
[Migration("20261013131141_TenantMemberSelfService")]
public partial class TenantMemberSelfService : Migration
{
    /// <summary>
    /// The public parameterless constructor lets Entity Framework create this migration through
    /// reflection.
    /// </summary>
    public TenantMemberSelfService()
    {
    }
}
