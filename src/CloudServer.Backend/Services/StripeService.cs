/*
 * Charges for a gym's subscription through Stripe Checkout and records the result when Stripe
 * reports payment. CreateCheckoutSession saves an Unpaid invoice and opens a hosted Checkout
 * session whose metadata carries the gym, subscription and invoice ids. Stripe later posts a
 * signed event to HandleWebhookEvent, which reads those ids back to mark the invoice Paid and
 * extend the subscription by a year. The same event also adds an approved payment request and a
 * notification. Both paths read keys resolved once in the constructor and set the global Stripe
 * API key before calling Stripe.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Stripe;
using Stripe.Checkout;
using Invoice = CloudServer.Models.Entities.Invoice;

namespace CloudServer.Services
{
    public class StripeService : IStripeService
    {
        private readonly CloudDb _db;
        private readonly IAuditService _audit;
        /// <summary>
        /// Empty string when neither source supplies a key; CreateCheckoutSession refuses to run in
        /// that case.
        /// </summary>
        private readonly string _secretKey;
        /// <summary>
        /// Null when unset, which makes HandleWebhookEvent log a warning and ignore every incoming
        /// event.
        /// </summary>
        private readonly string? _webhookSecret;
        private readonly string? _apiBase;
        private readonly ILogger<StripeService> _log;

        public StripeService(
            CloudDb db,
            IAuditService audit,
            IConfiguration cfg,
            ILogger<StripeService> log)
        {
            _db   = db;
            _audit = audit;
            _log  = log;

            // Prefer env-var style (Stripe CLI / docker-compose), fall back to appsettings
            _secretKey   = Environment.GetEnvironmentVariable("STRIPE_SECRET_KEY")
                        ?? cfg["Stripe:SecretKey"]
                        ?? string.Empty;
            _webhookSecret = Environment.GetEnvironmentVariable("STRIPE_WEBHOOK_SECRET")
                        ?? cfg["Stripe:WebhookSecret"];
            // Where Stripe.net sends its calls when not api.stripe.com (the stand-in in stubs/).
            _apiBase = cfg["Stripe:ApiBase"];
        }

        /// <summary>
        /// Creates an invoice for the subscription and returns a Stripe
        /// hosted Checkout session URL the gym admin should redirect to.
        /// </summary>
        public async Task<string> CreateCheckoutSession(
            Guid gymId, Guid subscriptionId, string successUrl, string cancelUrl)
        {
            if (string.IsNullOrWhiteSpace(_secretKey))
                throw new InvalidOperationException("Stripe is not configured. Set the STRIPE_SECRET_KEY environment secret.");

            // Needed even when a custom client is built later: with no ApiBase, SessionService is
            // given a null client and falls back to this global key.
            StripeConfiguration.ApiKey = _secretKey;

            var sub = await _db.Subscriptions
                .Include(s => s.Plan)
                .Include(s => s.Gym)
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == subscriptionId && s.GymId == gymId);

            // Filtering on both ids means a subscription that belongs to another gym is reported
            // as not found.
            if (sub is null)
                throw new InvalidOperationException("Subscription not found for this gym.");

            // Use per-gym amount override if set; otherwise fall back to plan annual price
            decimal amount   = sub.Amount > 0 ? sub.Amount : (sub.Plan?.AnnualPrice ?? 0m);
            // Currency follows the amount's source, except when the override amount is set but its
            // currency is blank. Example: Amount 0, plan price 300 EUR gives 300 EUR; Amount 250
            // with blank Currency and plan EUR gives 250 EUR; no plan gives 0 USD.
            string currency  = sub.Amount <= 0 || string.IsNullOrWhiteSpace(sub.Currency)
                               ? (sub.Plan?.Currency ?? "USD")
                               : sub.Currency;

            string planName  = sub.Plan?.Name ?? "valvoVio Subscription";
            string gymName   = sub.Gym?.Name ?? gymId.ToString();

            // Create a valvoVio invoice in Unpaid state — webhook will mark it Paid
            var invoiceNumber = $"INV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString()[..6].ToUpperInvariant()}";

            // The number is INV-, the UTC date as yyyyMMdd, then the first six GUID characters in
            // upper case.
            var invoice = new Invoice
            {
                GymId          = gymId,
                SubscriptionId = subscriptionId,
                Number         = invoiceNumber,
                Amount         = amount,
                Currency       = currency.ToUpper(),
                Status         = InvoiceStatus.Unpaid,
                Notes          = $"Stripe Checkout · plan: {planName}",
                PaymentSource  = "Stripe",
            };

            _db.Invoices.Add(invoice);
            // Saved before calling Stripe so the invoice row exists before its Id goes into the
            // session metadata. If session creation then throws, the Unpaid invoice stays without
            // a StripeSessionId.
            await _db.SaveChangesAsync();

            // Stripe expects amounts in the smallest currency unit.
            // For zero-decimal currencies (IQD, JPY, etc.) the amount is already in the right unit.
            var stripeCurr   = NormalizeStripeCurrency(currency);
            // Math.Round on a decimal rounds halves to even. Example: 120.50 USD becomes 12050,
            // 10.005 USD becomes 1000, and 150000 IQD stays 150000.
            var unitAmount   = IsZeroDecimalCurrency(stripeCurr)
                               ? (long)Math.Round(amount)
                               : (long)Math.Round(amount * 100);

            // Use the gym's contact email as the Stripe customer email (prefills the field)
            var gym = await _db.Gyms.AsNoTracking().FirstOrDefaultAsync(g => g.Id == gymId);

            // Quantity 1 with inline price data means Stripe charges exactly unitAmount. No Stripe
            // product or price needs to exist in advance.
            var options = new SessionCreateOptions
            {
                AllowedPaymentMethodTypes = new List<string> { "card" },
                LineItems = new List<SessionLineItemOptions>
                {
                    new()
                    {
                        PriceData = new SessionLineItemPriceDataOptions
                        {
                            Currency     = stripeCurr,
                            UnitAmount   = unitAmount,
                            ProductData  = new SessionLineItemPriceDataProductDataOptions
                            {
                                Name        = $"valvoVio Subscription — {planName}",
                                Description = $"{gymName} · Invoice {invoiceNumber}",
                            },
                        },
                        Quantity = 1,
                    }
                },
                Mode             = "payment", // one-time annual payment
                SuccessUrl       = successUrl,
                CancelUrl        = cancelUrl,
                CustomerEmail    = gym?.ContactEmail,
                Metadata         = new Dictionary<string, string>
                {
                    ["gymId"]        = gymId.ToString(),
                    ["subscriptionId"] = subscriptionId.ToString(),
                    ["invoiceId"]    = invoice.Id.ToString(),
                },
            };

            // A configured ApiBase gets its own StripeClient carrying the key; otherwise null
            // selects the default client.
            var svc     = new SessionService(string.IsNullOrWhiteSpace(_apiBase) ? null : new StripeClient(_secretKey, apiBase: _apiBase));
            var session = await svc.CreateAsync(options);

            // Stored after the second save so the invoice can be linked to its Checkout session.
            invoice.StripeSessionId = session.Id;
            await _db.SaveChangesAsync();

            _log.LogInformation(
                "Stripe Checkout session created: {SessionId} for gym {GymId} invoice {InvoiceId}",
                session.Id, gymId, invoice.Id);

            // The caller redirects the payer to this hosted page.
            return session.Url!;
        }

        /// <summary>
        /// Processes a verified Stripe webhook event.
        /// Call this from a dedicated unauthenticated webhook endpoint.
        /// </summary>
        public async Task HandleWebhookEvent(string json, string stripeSignature)
        {
            if (string.IsNullOrWhiteSpace(_webhookSecret))
            {
                _log.LogWarning("Stripe webhook received but STRIPE_WEBHOOK_SECRET is not configured — skipping.");
                return;
            }

            // Sets the global key as CreateCheckoutSession does, before any Stripe library call.
            StripeConfiguration.ApiKey = _secretKey;

            Event stripeEvent;
            try
            {
                // Checks the signature header against the webhook secret. With
                // throwOnApiVersionMismatch set, it also throws when the event's API version
                // differs from the library's.
                stripeEvent = EventUtility.ConstructEvent(
                    json,
                    stripeSignature,
                    _webhookSecret,
                    throwOnApiVersionMismatch: true);
            }
            catch (StripeException ex)
            {
                _log.LogWarning("Stripe webhook signature verification failed: {Message}", ex.Message);
                // Rethrown so the calling endpoint can answer with an error instead of success.
                throw;
            }

            _log.LogInformation("Stripe webhook event received: {Type}", stripeEvent.Type);

            // Only completed Checkout sessions change state; every other event type is logged and
            // dropped.
            if (stripeEvent.Type != EventTypes.CheckoutSessionCompleted)
                return;

            var session = stripeEvent.Data.Object as Session;
            if (session is null) return;

            // Without a parsable invoiceId there is nothing to update, so the event is ignored
            // silently.
            if (!session.Metadata.TryGetValue("invoiceId", out var invoiceIdStr) ||
                !Guid.TryParse(invoiceIdStr, out var invoiceId))
            {
                return;
            }

            session.Metadata.TryGetValue("gymId", out var gymIdStr);
            // A missing or malformed gymId leaves gymId as Guid.Empty, which then flows into the
            // subscription filter, the payment request and the notification.
            Guid.TryParse(gymIdStr, out var gymId);

            session.Metadata.TryGetValue("subscriptionId", out var subIdStr);
            Guid.TryParse(subIdStr, out var subId);

            var invoice = await _db.Invoices
                .FirstOrDefaultAsync(i => i.Id == invoiceId);

            if (invoice is null)
            {
                _log.LogWarning("Stripe webhook: invoice {InvoiceId} not found", invoiceId);
                return;
            }

            // Repeated deliveries of the same event stop here, so the subscription is extended
            // only once per invoice.
            if (invoice.Status == InvoiceStatus.Paid)
            {
                _log.LogInformation("Stripe webhook: invoice {InvoiceId} already marked Paid — skipping", invoiceId);
                return;
            }

            // Mark invoice as Paid
            invoice.Status = InvoiceStatus.Paid;
            invoice.PaidAt = DateTime.UtcNow;

            // Extend subscription period by 1 year on payment
            var sub = subId != Guid.Empty
                ? await _db.Subscriptions
                    .Include(s => s.Plan)
                    .FirstOrDefaultAsync(s => s.Id == subId && s.GymId == gymId)
                : null;

            if (sub is not null)
            {
                int durationDays = 365;
                // Extends from whichever is later, the current end or now. Example: an end 30 days
                // ahead becomes about 395 days from now; an already expired end becomes 365 days
                // from now.
                sub.EndsAt = (sub.EndsAt > DateTime.UtcNow ? sub.EndsAt : DateTime.UtcNow).AddDays(durationDays);
                sub.Status = SubscriptionStatus.Active;
                // Links the invoice to the subscription that was actually extended.
                invoice.SubscriptionId = sub.Id;
            }

            // Create an approved PaymentRequest for audit trail
            var reference = session.PaymentIntentId ?? session.Id;
            // The reference is the PaymentIntent id when Stripe supplies one, otherwise the
            // session id.
            var prReq = new PaymentRequest
            {
                GymId            = gymId,
                InvoiceId        = invoice.Id,
                SubmittedByUserId = Guid.Empty, // system action
                Amount           = invoice.Amount,
                Currency         = invoice.Currency,
                Method           = "Stripe",
                ReferenceNumber  = reference,
                Status           = PaymentRequestStatus.Approved,
                PaymentSource    = "Stripe",
                ReviewNotes      = "Auto-approved via Stripe Checkout",
                ReviewedAt       = DateTime.UtcNow,
            };
            _db.PaymentRequests.Add(prReq);

            // Create a SuperAdmin notification
            var notif = new SuperAdminNotification
            {
                Kind     = "stripe.payment_completed",
                Title    = $"Stripe payment received ({invoice.Amount} {invoice.Currency})",
                Severity = "info",
                GymId    = gymId,
            };
            _db.SuperAdminNotifications.Add(notif);

            // Invoice, subscription, payment request and notification changes are all written in
            // this one call.
            await _db.SaveChangesAsync();

            // Written only after the save succeeds; a failure here does not undo the saved
            // payment.
            await _audit.Log("stripe.checkout_completed", "invoice", invoice.Id, null,
                new { invoiceId, gymId, amount = invoice.Amount, session.Id });

            _log.LogInformation(
                "Stripe webhook: invoice {InvoiceId} marked Paid, subscription {SubId} extended",
                invoiceId, sub?.Id);
        }

        /// <summary>
        /// Every branch yields the lower-case form of the input, which is the form used for the
        /// Stripe price currency.
        /// </summary>
        private static string NormalizeStripeCurrency(string currency) =>
            currency.ToUpper() switch
            {
                "IQD" => "iqd",
                "USD" => "usd",
                "EUR" => "eur",
                "GBP" => "gbp",
                _     => currency.ToLower()
            };

        /// <summary>
        /// Codes in this set are charged in whole units, not hundredths. The set is built on each
        /// call and compared case-insensitively.
        /// </summary>
        private static bool IsZeroDecimalCurrency(string stripeCurrency)
        {
            // Zero-decimal currencies per Stripe docs (IQD is zero-decimal for fiat)
            var zeroDecimal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "bif","clp","gnf","jpy","kmf","krw","mga","pyg",
                "rwf","ugx","vnd","vuv","xaf","xof","xpf","iqd"
            };
            return zeroDecimal.Contains(stripeCurrency);
        }
    }
}
