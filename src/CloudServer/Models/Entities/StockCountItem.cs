using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One counted line of a stock count (only its DbSet is referenced so far).</summary>
public class StockCountItem : BaseEntity
{
}
