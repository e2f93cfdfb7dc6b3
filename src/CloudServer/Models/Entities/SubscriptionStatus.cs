namespace CloudServer.Models.Entities;

/// <summary>
/// Six states. Pending is zero and therefore the default.
/// </summary>
public enum SubscriptionStatus
{
    Pending = 0,
    Active = 1,
    Suspended = 2,
    Expired = 3,
    Cancelled = 4,
    PendingPayment = 5,
}
