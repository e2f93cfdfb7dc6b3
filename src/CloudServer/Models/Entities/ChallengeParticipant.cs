/*
 * Tracks one member in one challenge: an integer progress count, status, completion and reward
 * times, and the reward's wallet transaction. Challenge is declared with null!, so it stays null
 * until set or loaded.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One member's progress in a challenge.</summary>
public class ChallengeParticipant : BaseEntity
{
    public Guid ChallengeId { get; set; }
    public Challenge Challenge { get; set; } = null!;
    public Guid MemberId { get; set; }
    public Guid HomeGymId { get; set; }
    public int Progress { get; set; }
    public ParticipantStatus Status { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? RewardedAt { get; set; }
    public Guid? WalletTransactionId { get; set; }
}
