/*
 * Records a training package sold to a member under a membership, with an optional trainer, a
 * session count, price and amount paid, a time window and an idempotency key.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A personal-training package sold to a member (sessions with one trainer).</summary>
public class TenantTrainingPackage : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? TrainerId { get; set; }
    public Guid MembershipId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int TotalSessions { get; set; }
    public decimal Price { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object is constructed.
    /// </summary>
    public DateTime StartsAt { get; set; } = DateTime.UtcNow;
    public DateTime EndsAt { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
}
