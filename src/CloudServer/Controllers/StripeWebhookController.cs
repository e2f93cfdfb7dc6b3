/*
 * Receives Stripe webhook calls. It reads the raw request body and the Stripe-Signature header and
 * hands both to IStripeService.HandleWebhookEvent. A missing header or a StripeException produces
 * 400, any other exception produces 500, and success produces an empty 200.
 */
using CloudServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace CloudServer.Controllers;

/// <summary>
/// Stripe webhook receiver. Stripe sends server-to-server requests without a bearer token.
/// </summary>
[ApiController]
[Route("cloud-api/stripe")]
public class StripeWebhookController : ControllerBase
{
    private readonly IStripeService _stripe;
    private readonly ILogger<StripeWebhookController> _log;

    public StripeWebhookController(IStripeService stripe, ILogger<StripeWebhookController> log)
    {
        _stripe = stripe;
        _log = log;
    }

    [HttpPost("webhook")]
    public async Task<IActionResult> Webhook()
    {
        // The body is read as an unparsed string because Stripe signatures are computed over the
        // exact bytes sent, so any model binding or reformatting would make verification fail.
        string payload;
        using (var reader = new StreamReader(Request.Body))
            payload = await reader.ReadToEndAsync();

        // A request with no signature is rejected before the service is called, so unsigned
        // payloads never reach event handling.
        var signature = Request.Headers["Stripe-Signature"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(signature))
        {
            _log.LogWarning("Stripe webhook received without Stripe-Signature header");
            return BadRequest("Missing Stripe-Signature header");
        }

        // Exceptions are split by type so callers get a distinction: Stripe library errors such as
        // verification failures are 400 client errors, and anything else is logged with its stack
        // trace as a 500.
        try
        {
            await _stripe.HandleWebhookEvent(payload, signature);
            return Ok();
        }
        catch (Stripe.StripeException ex)
        {
            _log.LogWarning("Stripe webhook verification failed: {Message}", ex.Message);
            return BadRequest("Webhook signature verification failed: " + ex.Message);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Stripe webhook processing error");
            return StatusCode(500, "Webhook processing error");
        }
    }
}
