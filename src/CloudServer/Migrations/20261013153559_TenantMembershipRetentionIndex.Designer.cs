using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace CloudServer.Migrations;
[DbContext(typeof(CloudServer.Data.CloudDb))]
[Migration("20261013153559_TenantMembershipRetentionIndex")]
public partial class TenantMembershipRetentionIndex:Migration {}
