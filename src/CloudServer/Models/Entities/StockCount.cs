using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A stock count session (only its DbSet is referenced so far).</summary>
public class StockCount : BaseEntity
{
}
