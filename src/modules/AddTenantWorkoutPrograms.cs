using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261007181315_AddTenantWorkoutPrograms")]
    public partial class AddTenantWorkoutPrograms : Migration
    {
    }
}
