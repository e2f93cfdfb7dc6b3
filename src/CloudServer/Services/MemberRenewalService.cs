/*
 * Loads the member and an active plan of the given name in the member's gym, then builds a pending
 * membership from them. It opens a Stripe Checkout session for the amount passed in. The
 * membership is saved only after Stripe has created the session, with the session id stored as its
 * IdempotencyKey. The session URL and the membership id are returned together.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Stripe;
using Stripe.Checkout;

namespace CloudServer.Services;

/// <summary>
/// A member's renewal started from the member portal (renew-checkout): a Stripe Checkout session for the plan's price
/// (Stripe.net pointed at Stripe:ApiBase as StripeService does) and the membership it pays for, kept in status
/// PendingPayment until the payment is taken; its id is the renewal's transaction id.
/// </summary>
public sealed class MemberRenewalService(CloudDb db, IConfiguration cfg, IHttpContextAccessor http)
{
    public const string PendingPayment = "PendingPayment";

    /// <summary>
    /// The request's Origin header is used if present, otherwise scheme and host of the current
    /// request.
    /// </summary>
    string Origin => http.HttpContext?.Request.Headers.Origin.FirstOrDefault()
        ?? $"{http.HttpContext?.Request.Scheme}://{http.HttpContext?.Request.Host}";

    /// <summary>Where the member portal's pages are served (MemberPortal:FrontendUrl, else the calling page's origin).</summary>
    public string FrontendUrl => cfg["MemberPortal:FrontendUrl"] is { Length: > 0 } url ? url.TrimEnd('/') : Origin;

    /// <summary>
    /// The amount charged is cost, not a plan price. The plan contributes only its currency,
    /// duration, class credits, name and id.
    /// </summary>
    public async Task<(string? checkoutUrl, Guid? transactionId)> RenewWithPayment(
        string stripeKey, Guid memberId, string planName, decimal cost, CancellationToken ct,
        string? cancelUrl, string source, DateTime? renewalStartDate)
    {
        // SingleAsync throws when the member is missing or deleted. FirstAsync throws when the gym
        // has no active, undeleted plan of that name.
        var member = await db.TenantMembers.AsNoTracking().SingleAsync(m => m.Id == memberId && !m.IsDeleted, ct);
        var plan = await db.TenantPlans.AsNoTracking()
            .FirstAsync(p => p.GymId == member.GymId && p.Name == planName && p.IsActive && !p.IsDeleted, ct);
        // Without a start date the membership begins today, UTC. For example, starting 1 March
        // with a 30-day plan makes EndDate 31 March.
        var start = renewalStartDate ?? DateTime.UtcNow.Date;
        var membership = new TenantMembership
        {
            GymId = member.GymId, MemberId = memberId, PlanId = plan.Id, TotalAmount = cost, Currency = plan.Currency,
            StartDate = start, EndDate = start.AddDays(plan.DurationDays), Status = PendingPayment,
            ClassCreditLimit = plan.ClassCredits, Notes = source
        };

        var currency = plan.Currency.ToLowerInvariant();
        // Listed currencies have no minor unit, so Stripe takes their amount unscaled.
        var zeroDecimal = currency is "iqd" or "jpy" or "krw" or "vnd" or "clp" or "xaf" or "xof";
        var options = new SessionCreateOptions
        {
            Mode = "payment",
            LineItems =
            [
                new()
                {
                    Quantity = 1,
                    PriceData = new SessionLineItemPriceDataOptions
                    {
                        Currency = currency,
                        UnitAmount = (long)Math.Round(zeroDecimal ? cost : cost * 100),
                        ProductData = new SessionLineItemPriceDataProductDataOptions { Name = plan.Name }
                    }
                }
            ],
            SuccessUrl = $"{FrontendUrl}/member-portal?renewal=success",
            CancelUrl = cancelUrl ?? $"{FrontendUrl}/member-portal?renewal=cancelled",
            CustomerEmail = member.Email,
            Metadata = new Dictionary<string, string>
            {
                ["gymId"] = member.GymId.ToString(),
                ["memberId"] = memberId.ToString(),
                ["membershipId"] = membership.Id.ToString(),
                ["source"] = source
            }
        };
        var apiBase = cfg["Stripe:ApiBase"];
        // Without Stripe:ApiBase the client is null, so Stripe.net's globally configured client
        // and key are used. With a base set, a client is built from stripeKey and that base.
        var session = await new SessionService(string.IsNullOrWhiteSpace(apiBase) ? null : new StripeClient(stripeKey, apiBase: apiBase))
            .CreateAsync(options, cancellationToken: ct);

        // Storing the session id ties the pending membership to this Checkout session.
        membership.IdempotencyKey = session.Id;
        db.TenantMemberships.Add(membership);
        // If Stripe throws, nothing has been added yet, so no pending membership is left behind.
        await db.SaveChangesAsync(ct);
        return (session.Url, membership.Id);
    }
}
