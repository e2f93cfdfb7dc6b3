using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A pending member scan intent (only mapped as a DbSet so far).</summary>
public class TenantScanIntent : BaseEntity
{
}
