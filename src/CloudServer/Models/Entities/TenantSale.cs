/*
 * Stores a POS sale with its money totals as columns and its lines, payments and returns as JSON
 * strings; NotMapped properties deserialize those strings on every read, and NetTotal subtracts
 * returned money from Total.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A POS sale; lines, payments and returns are stored as JSON snapshots.</summary>
public class TenantSale : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? StockBranchId { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public string? IdempotencyKey { get; set; }
    public string? CashierName { get; set; }
    public string? Notes { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal ChangeDue { get; set; }
    public decimal ReturnedAmount { get; set; }
    /// <summary>0 = completed, 1 = partially returned, 2 = fully returned.</summary>
    public int Status { get; set; }
    /// <summary>
    /// Each of the three JSON columns defaults to "[]", an empty array.
    /// </summary>
    public string ItemsJson { get; set; } = "[]";
    public string PaymentsJson { get; set; } = "[]";
    public string ReturnsJson { get; set; } = "[]";

    /// <summary>
    /// Computed, not stored: a sale with Total 100 and ReturnedAmount 30 gives NetTotal 70.
    /// </summary>
    [NotMapped] public decimal NetTotal => Total - ReturnedAmount;
    /// <summary>
    /// Each read deserializes ItemsJson afresh, so changing the returned list leaves ItemsJson as
    /// it was; an edit persists only when the JSON string itself is written back.
    /// </summary>
    [NotMapped] public List<TenantSaleLine> Items => Read<TenantSaleLine>(ItemsJson);
    [NotMapped] public List<TenantSalePaymentSnapshot> Payments => Read<TenantSalePaymentSnapshot>(PaymentsJson);
    /// <summary>
    /// Returns parse in the same way, each TenantSaleReturnSnapshot bringing its nested Items list.
    /// </summary>
    [NotMapped] public List<TenantSaleReturnSnapshot> Returns => Read<TenantSaleReturnSnapshot>(ReturnsJson);

    /// <summary>
    /// Null, empty or whitespace text and a literal JSON null all give an empty list; malformed
    /// JSON throws from JsonSerializer.
    /// </summary>
    private static List<T> Read<T>(string? json)
        => string.IsNullOrWhiteSpace(json) ? new List<T>() : JsonSerializer.Deserialize<List<T>>(json) ?? new List<T>();
}

/// <summary>One line of a sale (element of TenantSale.ItemsJson).</summary>
public class TenantSaleLine
{
    /// <summary>
    /// A new line gets a fresh Guid; deserialization overwrites it with the stored Id when the JSON
    /// has one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string? Unit { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public decimal RefundableTotal { get; set; }
    public int ReturnedQuantity { get; set; }
}

/// <summary>One payment of a sale (element of TenantSale.PaymentsJson); Method is a TenantPaymentMethod code.</summary>
public sealed record TenantSalePaymentSnapshot(Guid Id, decimal Amount, int Method, string? Reference, DateTime PaidAt);

/// <summary>One return against a sale (element of TenantSale.ReturnsJson).</summary>
public sealed record TenantSaleReturnSnapshot(
    Guid Id,
    Guid SaleId,
    Guid GymId,
    string? CashierName,
    string? Reason,
    string? Notes,
    decimal Amount,
    DateTime CreatedAt,
    List<TenantSaleReturnLineSnapshot> Items,
    string? IdempotencyKey,
    int PaymentMethod,
    Guid? RequestedStockReturnBranchId,
    Guid? StockReturnBranchId);

/// <summary>One returned line of a sale return.</summary>
public sealed record TenantSaleReturnLineSnapshot(
    Guid Id,
    Guid SaleItemId,
    Guid ProductId,
    string ProductName,
    int Quantity,
    decimal UnitPrice,
    decimal Total,
    bool Restocked);
