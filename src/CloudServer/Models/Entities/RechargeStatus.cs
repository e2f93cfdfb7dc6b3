namespace CloudServer.Models.Entities;

/// <summary>
/// Three review states. Pending is zero, the default value.
/// </summary>
public enum RechargeStatus
{
    Pending = 0,
    Completed = 1,
    Rejected = 2
}
