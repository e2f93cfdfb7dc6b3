using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using CloudServer.Data;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261008100222_AddCAccessGateAttendanceFeed")]
    public partial class AddCAccessGateAttendanceFeed : Migration
    {
    }
}
