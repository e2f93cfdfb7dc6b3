#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CloudServer.Data.CloudDb))]
    [Migration("20261012235105_TenantRetentionFollowUpAndConsent")]
    public partial class TenantRetentionFollowUpAndConsent : Migration
    {
    }
}
