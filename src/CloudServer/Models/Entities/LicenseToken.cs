/*
 * Stores a TokenHash string tied to an installation and, optionally, a gym. Revoked starts false
 * and RevokedReason is nullable. IssuedAt defaults to the UTC time at construction, while
 * ExpiresAt has no default.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A signed license token issued to an installation (stored by hash).</summary>
public class LicenseToken : BaseEntity
{
    public Guid InstallationId { get; set; }
    public Installation? Installation { get; set; }
    public Guid? GymId { get; set; }
    public Gym? Gym { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
    public bool Revoked { get; set; }
    public string? RevokedReason { get; set; }
}
