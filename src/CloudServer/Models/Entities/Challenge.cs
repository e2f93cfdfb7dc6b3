/*
 * Describes a network challenge with paired Ar and En text, a goal type and target, a time window
 * and a credit reward. A new instance counts TotalVisits toward a target of 1, and its Status
 * starts as ChallengeStatus.Active.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Network-wide member challenge (Challenges table).</summary>
public class Challenge : BaseEntity
{
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public ChallengeGoalType GoalType { get; set; } = ChallengeGoalType.TotalVisits;
    public int TargetCount { get; set; } = 1;
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public long RewardCredits { get; set; }
    public ChallengeStatus Status { get; set; }
}
