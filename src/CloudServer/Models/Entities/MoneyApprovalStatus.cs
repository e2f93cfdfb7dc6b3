namespace CloudServer.Models.Entities;

/// <summary>An expense's approval state, stored as int in TenantExpense.ApprovalStatus.</summary>
public enum MoneyApprovalStatus
{
    PendingOwner = 0,
    Approved = 1,
    Rejected = 2,
}
