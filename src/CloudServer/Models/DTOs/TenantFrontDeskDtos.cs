using System.ComponentModel.DataAnnotations;

namespace CloudServer.Models.DTOs;

// The tenant front desk's request bodies not declared beside their controllers.

/// <summary>A tenant membership plan, created or updated (/cloud-api/tenant/plans).</summary>
public record TenantPlanUpsertDto(
    [Required, MaxLength(256)] string Name,
    int DurationDays,
    decimal Price,
    [MaxLength(8)] string? Currency,
    int? ClassCredits,
    [MaxLength(4000)] string? Notes);

/// <summary>Turns an item on or off.</summary>
public record SetActiveDto(bool IsActive);
