/*
 * Records an activated machine for a gym, optionally tied to a branch and a plan, and identified
 * by a required fingerprint hash. A new row starts Active, with ActivatedAt set to the UTC time at
 * construction. ExpiresAt has no initializer, so it stays DateTime.MinValue unless assigned. The
 * last-seen and last-sync times are nullable until set.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An activated desktop installation of a gym.</summary>
public class Installation : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? BranchId { get; set; }
    public GymBranch? Branch { get; set; }
    public Guid? PlanId { get; set; }
    public SubscriptionPlan? Plan { get; set; }
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public string? HardwareFingerprint { get; set; }
    public string? AppVersion { get; set; }
    public string? OsInfo { get; set; }
    public string? Hostname { get; set; }
    public string? Label { get; set; }
    public InstallationStatus Status { get; set; } = InstallationStatus.Active;
    public string? SuspensionReason { get; set; }
    public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public DateTime? LastSyncAt { get; set; }

}
