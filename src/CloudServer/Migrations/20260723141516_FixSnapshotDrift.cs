using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    public partial class FixSnapshotDrift : Migration
    {
    }
}
