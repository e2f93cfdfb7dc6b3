using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace CloudServer.Migrations
{
    public partial class LinkOperationalBranchesAndClassTrainers : Migration { }
}
