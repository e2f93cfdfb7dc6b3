/*
 * Records one payment from a member of a gym, optionally tied to a branch, membership or training
 * package, with a long receipt number, currency "IQD" and method "Cash" by default.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A receipt: money received from a member.</summary>
public class TenantPayment : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? MembershipId { get; set; }
    public Guid? TrainingPackageId { get; set; }
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "IQD";
    public string Method { get; set; } = "Cash";
    public string? Reference { get; set; }
    public long ReceiptNumber { get; set; }
    /// <summary>
    /// Defaults to DateTime.UtcNow at construction, so an unset value records when the object was
    /// built.
    /// </summary>
    public DateTime PaidAt { get; set; } = DateTime.UtcNow;
    public string? Notes { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? RequestHash { get; set; }
    public string? TrainingIdempotencyKey { get; set; }

    public Gym? Gym { get; set; }
    public TenantGymMember? Member { get; set; }
}
