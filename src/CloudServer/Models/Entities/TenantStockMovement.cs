/*
 * Records one signed stock change of a product at a branch, with the balance after it, a kind
 * string and the id of the source that caused it.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One entry of the per-branch stock ledger.</summary>
public class TenantStockMovement : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public int Delta { get; set; }
    public int BalanceAfter { get; set; }
    public string Kind { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    public string? Reason { get; set; }
    public Guid? OperatorId { get; set; }
}
