namespace CloudServer.Models.Entities;

/// <summary>
/// Two payment states. Unpaid is zero, the default value.
/// </summary>
public enum InvoiceStatus
{
    Unpaid = 0,
    Paid = 1,
}
