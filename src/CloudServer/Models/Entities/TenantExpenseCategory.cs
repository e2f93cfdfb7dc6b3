/*
 * Holds a name, an optional description and a colour string per gym. IsActive starts true, so new
 * categories are active.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A gym-defined expense category.</summary>
public class TenantExpenseCategory : BaseEntity
{
    public Guid GymId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Color { get; set; }
    public bool IsActive { get; set; } = true;
}
