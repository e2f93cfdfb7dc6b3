namespace CloudServer.Models.Entities;

/// <summary>Progress of a referral; ordered (code compares with &gt;=).</summary>
public enum ReferralStatus
{
    Joined = 0,
    FirstVisitDone = 1,
    RewardPaid = 2
}
