/*
 * Stores one member's portal login state: a login code, an optional password hash, invite and
 * activation fields with expiry times, failed-attempt and lock fields, and version fields for
 * security, sessions and the row itself.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's self-service portal account (one per member).</summary>
public class TenantMemberAccount : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public string LoginCode { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string? PasswordHash { get; set; }
    public string? InviteHash { get; set; }
    public string? InviteCipher { get; set; }
    public DateTime? InviteExpiresAt { get; set; }
    public Guid? InviteRequestId { get; set; }
    public Guid? InviteActorId { get; set; }
    public string? ActivationTokenHash { get; set; }
    public DateTime? ActivationExpiresAt { get; set; }
    public int FailedAttempts { get; set; }
    public DateTime? LockedUntil { get; set; }
    public DateTime? LastLoginAt { get; set; }
    /// <summary>
    /// A Guid rather than a counter; TenantMemberSession carries a SecurityVersion Guid of the same
    /// type.
    /// </summary>
    public Guid SecurityVersion { get; set; }
    public int SessionVersion { get; set; }
    public int Version { get; set; }
}
