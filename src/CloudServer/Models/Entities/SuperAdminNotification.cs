/*
 * Scoped to a gym only when GymId is set. Kind is required text while Type is nullable. Severity
 * defaults to info, IsRead starts false and ReadAt is null.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A notification shown to platform super admins.</summary>
public class SuperAdminNotification : BaseEntity
{
    public Guid? GymId { get; set; }
    public Gym? Gym { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string Severity { get; set; } = "info";
    public bool IsRead { get; set; }
    public DateTime? ReadAt { get; set; }
}
