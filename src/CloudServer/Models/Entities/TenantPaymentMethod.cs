namespace CloudServer.Models.Entities;

/// <summary>Payment method codes stored as int on sales payments, sale refunds and expenses (0..4).</summary>
public static class TenantPaymentMethod
{
    public const int Cash = 0;
    public const int Card = 1;
    public const int Transfer = 2;
    public const int Wallet = 3;
    public const int Other = 4;
}
