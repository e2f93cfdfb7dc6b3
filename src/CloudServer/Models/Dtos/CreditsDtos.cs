/*
 * Shape the data of the credits system: member wallets and their ledger, credit packages and
 * purchases, day passes, entry-cost quotes, cross-gym network access, staff adjustments, per-gym
 * service pricing, recharge vouchers and requests, and rewards such as achievements, challenges,
 * referrals and a monthly leaderboard. Credit amounts are long counts and money amounts are
 * decimal IQD. Write DTOs omit server-set fields such as Id and CreatedAt. Several read DTOs
 * inherit from their write DTO, so a read only adds those fields. Challenge enums come in on
 * writes but go out as strings on reads.
 */
using CloudServer.Models.Entities;

namespace CloudServer.Models.Dtos;

// ── Wallets and their ledger ──

public class WalletDto
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public Guid GymId { get; set; }
    /// <summary>
    /// The balance, the paid credits and the free credits are separate fields. This class does not
    /// tie them together, so any sum rule belongs to the code that fills them.
    /// </summary>
    public long BalanceCredits { get; set; }
    public long PaidCredits { get; set; }
    public long FreeCredits { get; set; }
    /// <summary>
    /// Nullable, so free credits may have no expiry time.
    /// </summary>
    public DateTime? FreeCreditsExpiresAt { get; set; }
    /// <summary>
    /// These lifetime totals are stored, not computed here, and they sit beside the current
    /// balance.
    /// </summary>
    public long LifetimeEarnedCredits { get; set; }
    public long LifetimeSpentCredits { get; set; }
    public string Currency { get; set; } = string.Empty;
    public DateTime? LastActivityAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class WalletTransactionDto
{
    public Guid Id { get; set; }
    public Guid WalletId { get; set; }
    public Guid MemberId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    /// <summary>
    /// Credits, SignedCredits and Direction are filled independently. This class does not derive
    /// one from another.
    /// </summary>
    public long Credits { get; set; }
    public long SignedCredits { get; set; }
    /// <summary>
    /// Stores the wallet balance with each ledger entry, so a reader can show the running balance
    /// without adding up earlier entries.
    /// </summary>
    public long BalanceAfter { get; set; }
    public Guid? GymId { get; set; }
    public string? Reference { get; set; }
    public string? NoteAr { get; set; }
    public string? NoteEn { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class WalletTransactionListDto
{
    public WalletDto Wallet { get; set; } = new();
    /// <summary>
    /// Total is a separate count from Items, so one page of Items can hold fewer entries than
    /// Total.
    /// </summary>
    public int Total { get; set; }
    public List<WalletTransactionDto> Items { get; set; } = new();
}

// ── Credit packages and purchases ──

public class CreditPackageDto
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public long Credits { get; set; }
    public long BonusCredits { get; set; }
    /// <summary>
    /// TotalCredits is a stored field beside Credits and BonusCredits. This DTO does not compute it
    /// from them.
    /// </summary>
    public long TotalCredits { get; set; }
    public decimal PriceIqd { get; set; }
    public bool IsActive { get; set; }
    public bool IsFeatured { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Text fields are nullable here. IsActive starts as true, so a package written without IsActive is
/// active.
/// </summary>
public class CreditPackageWriteDto
{
    public string? Code { get; set; }
    public string? NameAr { get; set; }
    public string? NameEn { get; set; }
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public long Credits { get; set; }
    public long BonusCredits { get; set; }
    public decimal PriceIqd { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsFeatured { get; set; }
    public int SortOrder { get; set; }
}

public class PurchaseRequestDto
{
    /// <summary>
    /// PackageId is a non-nullable Guid, so a request that omits it arrives with Guid.Empty rather
    /// than null.
    /// </summary>
    public Guid PackageId { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentReference { get; set; }
}

public class CreditPurchaseDto
{
    public Guid Id { get; set; }
    public Guid PackageId { get; set; }
    public string? PackageCode { get; set; }
    public string? PackageNameEn { get; set; }
    public Guid MemberId { get; set; }
    public decimal PriceIqd { get; set; }
    public long CreditsAdded { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string? PaymentReference { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? CompletedAt { get; set; }
    public string? FailureReason { get; set; }
    /// <summary>
    /// Nullable. It is set only when a ledger entry is linked to this purchase.
    /// </summary>
    public Guid? WalletTransactionId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class DayPassDto
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public Guid GymId { get; set; }
    public long CreditsCharged { get; set; }
    public DateTime PurchasedAt { get; set; }
    /// <summary>
    /// The pass runs from ValidFromUtc to ValidUntilUtc. EntryCount and LastUsedAt record how it
    /// was used within that window.
    /// </summary>
    public DateTime ValidFromUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public int EntryCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public string Status { get; set; } = string.Empty;
}

// ── Entry cost and network access ──

public class ComputeCostRequestDto
{
    public Guid GymId { get; set; }
    /// <summary>
    /// Nullable, so a caller may leave out the access time. Services lists extra service codes to
    /// price on top of the base entry.
    /// </summary>
    public DateTime? AccessTimeUtc { get; set; }
    public List<string> Services { get; set; } = new();
}

public class ComputeCostResultDto
{
    public Guid GymId { get; set; }
    public string GymName { get; set; } = string.Empty;
    public string GymType { get; set; } = string.Empty;
    public long BaseEntryCredits { get; set; }
    public long ServiceCredits { get; set; }
    public long TotalCredits { get; set; }
    /// <summary>
    /// IsPeak and PricingRuleApplied report which pricing was used. PricingRuleApplied is nullable,
    /// for quotes where no named rule applied.
    /// </summary>
    public bool IsPeak { get; set; }
    public string? PricingRuleApplied { get; set; }
    public long CurrentBalance { get; set; }
    /// <summary>
    /// Reported beside CurrentBalance, so a client can show both the verdict and the number it came
    /// from.
    /// </summary>
    public bool HasSufficientBalance { get; set; }
}

public class NetworkAccessRequest
{
    public Guid HostGymId { get; set; }
    /// <summary>1 = phone, 2 = email, anything else = either.</summary>
    public int CredentialType { get; set; }
    /// <summary>
    /// Read according to CredentialType above, and nullable.
    /// </summary>
    public string? CredentialValue { get; set; }
    /// <summary>
    /// Nullable here, while ManualWalletAdjustDto's key is a non-null string that starts empty.
    /// </summary>
    public string? IdempotencyKey { get; set; }
}

public class NetworkAccessResponse
{
    public bool Allowed { get; set; }
    public string DecisionType { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public Guid? MemberId { get; set; }
    public string? MemberFullName { get; set; }
    public Guid? HomeGymId { get; set; }
    /// <summary>
    /// CreditsCharged is a plain long that reads 0 unless set. The balance and the ids are
    /// nullable, for decisions that touch no wallet or day pass.
    /// </summary>
    public long CreditsCharged { get; set; }
    public long? BalanceAfter { get; set; }
    public Guid? WalletTransactionId { get; set; }
    public Guid? DayPassId { get; set; }
    public DateTime? DayPassValidUntilUtc { get; set; }
}

// ── Credits administration: manual adjustments, service pricing, vouchers, recharge requests ──

public class ManualWalletAdjustDto
{
    public Guid MemberId { get; set; }
    public Guid HomeGymId { get; set; }
    /// <summary>"credit" (default) or "debit".</summary>
    public string? Direction { get; set; }
    /// <summary>
    /// A magnitude. The Direction string above says whether it is added or taken away.
    /// </summary>
    public long Credits { get; set; }
    /// <summary>
    /// A non-null string that starts empty, so a request without a key arrives with empty text
    /// rather than null.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public string? Reason { get; set; }
}

public class CreditServicePricingWriteDto
{
    public string? ServiceCode { get; set; }
    public string? NameAr { get; set; }
    public string? NameEn { get; set; }
    public long CreditsPerSession { get; set; }
    /// <summary>
    /// Both ends are nullable, so the window can be open at the start, the end or both.
    /// </summary>
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}

/// <summary>
/// Inherits every write field and adds the server-assigned Id, the owning GymId and CreatedAt.
/// </summary>
public class CreditServicePricingDto : CreditServicePricingWriteDto
{
    public Guid Id { get; set; }
    public Guid GymId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RechargeVoucherWriteDto
{
    public string? Code { get; set; }
    public long Credits { get; set; }
    /// <summary>
    /// Null means the voucher has no expiry date.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string? NoteAr { get; set; }
    public string? NoteEn { get; set; }
}

public class RechargeVoucherDto : RechargeVoucherWriteDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// These three fields record redemption: whether the voucher was used, when it was used, and by
    /// which member.
    /// </summary>
    public bool IsUsed { get; set; }
    public DateTime? UsedAt { get; set; }
    public Guid? UsedByMemberId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class RechargeRequestAdminDto
{
    public Guid Id { get; set; }
    public Guid MemberId { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public long Credits { get; set; }
    /// <summary>
    /// Credits is a count and AmountIqd is a decimal amount of money. Both are kept for one
    /// request.
    /// </summary>
    public decimal AmountIqd { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public string? ReviewNotes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable until the request has been reviewed, like ReviewNotes.
    /// </summary>
    public DateTime? ReviewedAt { get; set; }
}

// ── Rewards: achievements, challenges, referrals, leaderboard, configuration ──

public class AchievementDefDto
{
    /// <summary>
    /// Type is a string key. Unlocked, UnlockedAt and CreditsEarned describe one member's state for
    /// this definition.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string DescriptionAr { get; set; } = string.Empty;
    public string DescriptionEn { get; set; } = string.Empty;
    public long RewardCredits { get; set; }
    public string Icon { get; set; } = string.Empty;
    public bool Unlocked { get; set; }
    public DateTime? UnlockedAt { get; set; }
    public long CreditsEarned { get; set; }
}

public class AchievementListDto
{
    public List<AchievementDefDto> Items { get; set; } = new();
    /// <summary>
    /// Totals stored beside Items rather than computed from them here.
    /// </summary>
    public int TotalUnlocked { get; set; }
    public long TotalCreditsEarned { get; set; }
}

public class ChallengeWriteDto
{
    public string? TitleAr { get; set; }
    public string? TitleEn { get; set; }
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    /// <summary>
    /// GoalType and Status start as TotalVisits and Active, so a write that omits them gets these
    /// values.
    /// </summary>
    public ChallengeGoalType GoalType { get; set; } = ChallengeGoalType.TotalVisits;
    public int TargetCount { get; set; }
    /// <summary>
    /// Both dates are non-nullable, so an omitted date arrives as DateTime.MinValue.
    /// </summary>
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public long RewardCredits { get; set; }
    public ChallengeStatus Status { get; set; } = ChallengeStatus.Active;
}

public class ChallengeDto
{
    public Guid Id { get; set; }
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    /// <summary>
    /// The goal type and status go out as strings, while ChallengeWriteDto takes the enum values.
    /// </summary>
    public string GoalType { get; set; } = string.Empty;
    public int TargetCount { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public long RewardCredits { get; set; }
    public string Status { get; set; } = string.Empty;
    public int ParticipantCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ChallengeProgressDto
{
    public Guid Id { get; set; }
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public string GoalType { get; set; } = string.Empty;
    public int TargetCount { get; set; }
    /// <summary>
    /// Progress is reported beside TargetCount. This DTO does not compare the two.
    /// </summary>
    public int Progress { get; set; }
    public long RewardCredits { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string ParticipantStatus { get; set; } = string.Empty;
    /// <summary>
    /// IsJoined and ParticipantStatus describe the current member's participation.
    /// </summary>
    public bool IsJoined { get; set; }
}

public class ChallengeListDto
{
    /// <summary>
    /// Splits one member's challenges into two lists by state.
    /// </summary>
    public List<ChallengeProgressDto> Active { get; set; } = new();
    public List<ChallengeProgressDto> Completed { get; set; } = new();
}

public class ReferralFriendDto
{
    public string Status { get; set; } = string.Empty;
    public DateTime JoinedAt { get; set; }
    public DateTime? FirstVisitAt { get; set; }
    public long CreditsEarned { get; set; }
}

public class ReferralCodeDto
{
    public string Code { get; set; } = string.Empty;
    public int TimesUsed { get; set; }
    /// <summary>
    /// TimesUsed and TimesConverted are separate counts for the same code.
    /// </summary>
    public int TimesConverted { get; set; }
    public long TotalCreditsEarned { get; set; }
    public List<ReferralFriendDto> Friends { get; set; } = new();
}

public class LeaderboardEntryDto
{
    /// <summary>
    /// Rank and IsCurrentMember let a client mark the member's own row in Entries.
    /// </summary>
    public int Rank { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public int VisitCount { get; set; }
    public bool IsCurrentMember { get; set; }
}

public class LeaderboardDto
{
    public List<LeaderboardEntryDto> Entries { get; set; } = new();
    /// <summary>
    /// Nullable, so the member's own rank and visit count may be absent.
    /// </summary>
    public int? CurrentMemberRank { get; set; }
    public int? CurrentMemberVisits { get; set; }
    /// <summary>
    /// Month and Year name the period the leaderboard covers.
    /// </summary>
    public int Month { get; set; }
    public int Year { get; set; }
}

public class RewardConfigDto
{
    public long CredentialPer1000Steps { get; set; }
    public long ReferrerBonusCredits { get; set; }
    public long RefereeBonusCredits { get; set; }
    public long LeaderboardTop1Credits { get; set; }
    public long LeaderboardTop2Credits { get; set; }
    public long LeaderboardTop3Credits { get; set; }
}

/// <summary>Reward settings to change; a null field keeps its current value.</summary>
public class RewardConfigWriteDto
{
    public long? CreditsPer1000Steps { get; set; }
    public long? ReferrerBonusCredits { get; set; }
    public long? RefereeBonusCredits { get; set; }
    public long? LeaderboardTop1Credits { get; set; }
    public long? LeaderboardTop2Credits { get; set; }
    public long? LeaderboardTop3Credits { get; set; }
}

public class HealthReportDto
{
    /// <summary>
    /// One weekly step report. StepCount is a long and Source is optional.
    /// </summary>
    public DateTime WeekStartDate { get; set; }
    public long StepCount { get; set; }
    public string? Source { get; set; }
}
