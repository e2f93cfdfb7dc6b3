/*
 * Each row ties a credit amount to one wallet and one member. Type and Direction classify the
 * movement, and BalanceAfter stores a balance figure next to it.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One credit movement on a wallet.</summary>
public class CloudWalletTransaction : BaseEntity
{
    public Guid WalletId { get; set; }
    /// <summary>
    /// null! only silences the nullability warning. The navigation is null until it is loaded or
    /// attached, even though its type is non-nullable.
    /// </summary>
    public CloudWallet Wallet { get; set; } = null!;
    public Guid MemberId { get; set; }
    public WalletTxnType Type { get; set; }
    public WalletTxnDirection Direction { get; set; }
    public long Credits { get; set; }
    public long BalanceAfter { get; set; }
    public Guid? GymId { get; set; }
    public string? Reference { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public string? NoteAr { get; set; }
    public string? NoteEn { get; set; }
}
