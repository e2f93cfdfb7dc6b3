/*
 * Records one session of a package for a member and membership, optionally in a series, with start
 * and end times, a status starting at "Scheduled", an optional rating and the minutes deducted.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One booked personal-training session of a package.</summary>
public class TenantTrainingSession : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid PackageId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? TrainerId { get; set; }
    public Guid MembershipId { get; set; }
    public Guid? SeriesId { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public string Status { get; set; } = "Scheduled";
    public int? Rating { get; set; }
    public int MinutesDeducted { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Nullable, so it stays null until the session is given a completion time.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
}
