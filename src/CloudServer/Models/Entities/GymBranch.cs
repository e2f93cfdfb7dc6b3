/*
 * Belongs to one gym through GymId. Gym stays null when it is not loaded, and a new branch starts
 * active.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A physical branch of a gym.</summary>
public class GymBranch : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
}
