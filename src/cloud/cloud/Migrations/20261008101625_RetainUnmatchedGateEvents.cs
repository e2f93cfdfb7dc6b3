using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CloudServer.Migrations
{
    [DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261008101625_RetainUnmatchedGateEvents")]
    public partial class RetainUnmatchedGateEvents : Migration
    {
    }
}
