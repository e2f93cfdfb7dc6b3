/*
 * Describes one POS product of a gym with sale price, cost price, tax rate, a whole-unit stock
 * count and an optional low-stock threshold; it starts active.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A product sold at the tenant's point of sale; StockQuantity is the gym-wide total.</summary>
public class TenantProduct : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? CategoryId { get; set; }
    public TenantProductCategory? Category { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Barcode { get; set; }
    public string? Unit { get; set; }
    public string? ImageUrl { get; set; }
    public decimal Price { get; set; }
    public decimal CostPrice { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// An int, so stock is counted in whole units only.
    /// </summary>
    public int StockQuantity { get; set; }
    public int? LowStockThreshold { get; set; }
    public bool IsActive { get; set; } = true;
}
