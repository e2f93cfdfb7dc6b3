namespace CloudServer.Models.Entities;

/// <summary>
/// Three states. Pending is zero and therefore the default.
/// </summary>
public enum PurchaseStatus
{
    Pending = 0,
    Completed = 1,
    Failed = 2
}
