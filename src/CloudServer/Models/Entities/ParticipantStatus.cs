namespace CloudServer.Models.Entities;

/// <summary>Progress of a challenge participant; ordered (code compares with &gt;=).</summary>
public enum ParticipantStatus
{
    InProgress = 0,
    Completed = 1,
    Rewarded = 2
}
