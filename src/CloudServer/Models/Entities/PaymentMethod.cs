namespace CloudServer.Models.Entities;

/// <summary>Payment method of a request body; the values are the TenantPaymentMethod codes stored as int.</summary>
public enum PaymentMethod
{
    Cash = 0,
    Card = 1,
    Transfer = 2,
    Wallet = 3,
    Other = 4
}
