using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>Create/edit branch.</summary>
public record TenantBranchDto(
    [Required][MaxLength(200)] string Name,
    [MaxLength(500)] string? Address,
    [MaxLength(32)] string? Phone,
    bool IsActive = true);

/// <summary>Assign a user to at most one branch (null = no assignment).</summary>
public record BranchAssignmentDto(Guid? BranchId);
