/*
 * Holds a code string and a credit value. IsUsed starts false, while UsedAt and UsedByMemberId are
 * nullable for unused vouchers. A null ExpiresAt sets no expiry time.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A one-time code that recharges a wallet with credits.</summary>
public class RechargeVoucher : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public long Credits { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsUsed { get; set; }
    public DateTime? UsedAt { get; set; }
    public Guid? UsedByMemberId { get; set; }
    public string? NoteAr { get; set; }
    public string? NoteEn { get; set; }
    public Guid? CreatedByGymId { get; set; }
}
