/*
 * Declares a partial Entity Framework Core migration for the CloudDb context; EF Core orders
 * migrations by the attribute's identifier.
 */
using CloudServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CloudServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20261013120400_TenantMessagingQueue")]
    public partial class TenantMessagingQueue : Migration
    {
        /// <summary>
        /// EF Core instantiates migrations through a public parameterless constructor.
        /// </summary>
        public TenantMessagingQueue()
        {
        }
    }
}
