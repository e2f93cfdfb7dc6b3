namespace CloudServer.Controllers;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Controller-side request DTOs for the inventory tenant-API
/// surface.
///
/// <list type="bullet">
/// <item>
/// <description>
/// <c>InventoryOperationDto</c> — moves a quantity of a product
/// out of <c>FromBranchId</c>, optionally into <c>ToBranchId</c>.
/// </description>
/// </item>
/// <item>
/// <description>
/// <c>InventoryReverseDto</c> — reverses a prior operation
/// identified by its <c>RequestId</c>.
/// </description>
/// </item>
/// <item>
/// <description>
/// <c>InventoryEnableDto</c> — opts a product into inventory
/// tracking at an opening branch, with an explicit confirmation.
/// </description>
/// </item>
/// </list>
/// </summary>
public record InventoryOperationDto(
    Guid RequestId,
    Guid ProductId,
    Guid FromBranchId,
    Guid? ToBranchId,
    int Quantity,
    int ExpectedVersion,
    [Required][MaxLength(500)] string Reason);

/// <summary>
/// Reverses a transfer by reusing its RequestId.
/// </summary>
public record InventoryReverseDto(
    Guid RequestId,
    int ExpectedVersion,
    [Required][MaxLength(500)] string Reason);

/// <summary>
/// Wire contract for the explicit opt-in confirmation that
/// enables inventory tracking at an opening branch.
/// </summary>
public record InventoryEnableDto(
    Guid OpeningBranchId,
    bool Confirmed);
