/*
 * Records a day pass at one gym: credits charged, a UTC validity window, an entry counter and the
 * last use. Its status starts as Active and it has an optional idempotency key. PurchasedAt
 * defaults to DateTime.UtcNow when the object is created.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A day pass a member bought at a host gym with credits.</summary>
public class CloudDayPass : BaseEntity
{
    public Guid MemberId { get; set; }
    public Guid WalletId { get; set; }
    public Guid GymId { get; set; }
    public Gym Gym { get; set; } = null!;
    public long CreditsCharged { get; set; }
    public DateTime PurchasedAt { get; set; } = DateTime.UtcNow;
    public DateTime ValidFromUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public int EntryCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DayPassStatus Status { get; set; } = DayPassStatus.Active;
    public Guid? WalletTransactionId { get; set; }
    public string? IdempotencyKey { get; set; }
}
