/*
 * Request records for equipment and maintenance entries, whose parameter attributes set the length
 * and range limits used by data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>
/// Callers may omit BranchId and Version, which then default to null and 0.
/// </summary>
public record EquipmentDto(
    Guid RequestId,
    [Required][MaxLength(200)] string Name,
    [MaxLength(100)] string? SerialNumber,
    string? Status,
    DateTime? PurchasedAt,
    DateTime? WarrantyEndsAt,
    DateTime? NextServiceAt,
    [MaxLength(2000)] string? Notes,
    Guid? BranchId = null,
    int Version = 0);

/// <summary>
/// Cost must lie between 0 and 10,000,000 inclusive, and Version has no default here.
/// </summary>
public record MaintenanceDto(
    Guid RequestId,
    [Required][MaxLength(2000)] string Notes,
    string? ResultStatus,
    [Range(typeof(decimal), "0", "10000000")] decimal Cost,
    DateTime? NextServiceAt,
    int Version);
