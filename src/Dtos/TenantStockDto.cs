using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>Request body for restock / stock adjust.</summary>
public record TenantStockDto(
    int Delta,
    [MaxLength(500)] string? Reason);
