using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>Request body for category create / update.</summary>
public record TenantProductCategoryDto(
    [Required][MaxLength(100)] string Name,
    [MaxLength(500)] string? Description,
    [MaxLength(20)] string? Color,
    [MaxLength(50)] string? Icon);
