using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>Request body for product create / update.</summary>
public record TenantProductDto(
    Guid? CategoryId,
    [Required][MaxLength(200)] string Name,
    [MaxLength(1000)] string? Description,
    [MaxLength(100)] string? Barcode,
    [MaxLength(50)] string? Unit,
    [MaxLength(500)] string? ImageUrl,
    [Range(typeof(decimal), "0", "10000000")] decimal Price,
    [Range(typeof(decimal), "0", "10000000")] decimal CostPrice,
    [Range(typeof(decimal), "0", "100")] decimal TaxRate,
    [Range(0, 1_000_000)] int StockQuantity,
    [Range(1, 1_000_000)] int? LowStockThreshold,
    bool IsActive = true);
