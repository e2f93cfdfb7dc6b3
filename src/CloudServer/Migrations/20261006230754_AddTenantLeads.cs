using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudDb))]
    [Migration("20261006230754_AddTenantLeads")]
    public partial class AddTenantLeads : Migration
    {
    }
}
