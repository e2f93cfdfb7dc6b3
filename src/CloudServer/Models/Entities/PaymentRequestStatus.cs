namespace CloudServer.Models.Entities;

/// <summary>
/// Review outcomes. Pending is zero, the default value.
/// </summary>
public enum PaymentRequestStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
}
