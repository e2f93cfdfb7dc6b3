using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CloudServer.Migrations
{
    [DbContext(typeof(Data.CloudDb))]
    [Migration("20261013003118_BrowserDeviceSessions")]
    public partial class BrowserDeviceSessions : Migration
    {
    }
}
