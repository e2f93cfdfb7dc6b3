namespace CloudServer.Models.Entities;

/// <summary>What a challenge counts (column default 1 = TotalVisits).</summary>
public enum ChallengeGoalType
{
    TotalVisits = 1,
    UniqueGymVisits = 2,
    WeeklyStreak = 3
}
