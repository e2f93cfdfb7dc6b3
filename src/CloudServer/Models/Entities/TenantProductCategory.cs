using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A POS product category of a tenant gym.</summary>
public class TenantProductCategory : BaseEntity
{
    public Guid GymId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Color { get; set; }
    public string? Icon { get; set; }
}
