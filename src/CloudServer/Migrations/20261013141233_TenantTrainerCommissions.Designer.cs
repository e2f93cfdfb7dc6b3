using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261013141233_TenantTrainerCommissions")]
    public partial class TenantTrainerCommissions : Migration
    {
    }
}
