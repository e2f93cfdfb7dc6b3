using Microsoft.EntityFrameworkCore.Infrastructure;

namespace CloudServer.Migrations;

internal partial class CloudDbModelSnapshot : ModelSnapshot
{
}
