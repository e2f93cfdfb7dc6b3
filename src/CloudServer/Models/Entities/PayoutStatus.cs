namespace CloudServer.Models.Entities;

/// <summary>
/// Two payout states. Pending is zero, the default value.
/// </summary>
public enum PayoutStatus
{
    Pending = 0,
    Paid = 1,
}
