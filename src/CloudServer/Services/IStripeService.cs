namespace CloudServer.Services;

/// <summary>Subscription billing through Stripe Checkout and its signed webhook.</summary>
public interface IStripeService
{
    /// <summary>Issues an unpaid invoice for the subscription and answers the hosted checkout URL.</summary>
    Task<string> CreateCheckoutSession(Guid gymId, Guid subscriptionId, string successUrl, string cancelUrl);

    /// <summary>Verifies the signature (throws <see cref="Stripe.StripeException"/>) and applies a completed checkout.</summary>
    Task HandleWebhookEvent(string json, string stripeSignature);
}
