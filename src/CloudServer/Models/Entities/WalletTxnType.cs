namespace CloudServer.Models.Entities;

/// <summary>Kind of a wallet transaction (stored as integer; GymAccessPayment = 9 per the revenue query).</summary>
public enum WalletTxnType
{
    Purchase = 1,
    NetworkAccess = 2,
    DayPass = 3,
    Manual = 4,
    Recharge = 5,
    RechargeApproved = 6,
    HomeAccess = 7,
    HostPayout = 8,
    GymAccessPayment = 9,
    AchievementBonus = 10,
    ReferralBonus = 11,
    ChallengeReward = 12,
    ActivityReward = 13,
    AccessRefund = 14
}
