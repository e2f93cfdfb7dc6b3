/*
 * Records a supplier invoice received at one branch: supplier name, totals and delivery cost sit
 * on the row, the lines are a JSON array of PurchaseLineSnapshot records, and the reversal fields
 * stay null until set.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A received supplier invoice; its lines are stored as JSON (PurchaseLineSnapshot).</summary>
public class TenantPurchase : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? SupplierReference { get; set; }
    public string Currency { get; set; } = "IQD";
    public decimal Total { get; set; }
    public decimal DeliveryCost { get; set; }
    /// <summary>
    /// Defaults to "[]", an empty JSON array, so a purchase without lines parses as an empty list.
    /// </summary>
    public string LinesJson { get; set; } = "[]";
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    public string Status { get; set; } = "Received";
    public Guid OperatorId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public Guid? ReversalRequestId { get; set; }
    public string? ReversalHash { get; set; }
    public string? ReversalReason { get; set; }
    public DateTime? ReversedAt { get; set; }
}

/// <summary>One received line of a purchase (element of TenantPurchase.LinesJson).</summary>
public sealed record PurchaseLineSnapshot(Guid ProductId, string ProductName, string? Barcode, int Quantity, decimal UnitCost, decimal Total);
