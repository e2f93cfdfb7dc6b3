/*
 * Handles WhatsApp Business webhook calls. The GET handshake echoes the challenge when the
 * supplied verify token matches configuration. The POST path reads the raw body under a size cap
 * and checks its HMAC-SHA256 signature against the app secret before any parsing. It then turns
 * message status entries into WhatsAppStatusEvent rows. Finally, inside one transaction held under
 * a Postgres advisory lock, it stores the events not seen before and passes each one that matches
 * a tenant outbound message to TenantMessagingService.Apply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/webhooks/whatsapp")]
[AllowAnonymous]
[EnableRateLimiting("whatsapp-webhook")]
public sealed class WhatsAppWebhookController(CloudDb db, IConfiguration config) : ControllerBase
{
    [HttpGet]
    public IActionResult Verify(
        [FromQuery(Name = "hub.mode")] string? mode,
        [FromQuery(Name = "hub.verify_token")] string? token,
        [FromQuery(Name = "hub.challenge")] string? challenge)
    {
        // With no verify token configured, the handshake answers 503 and never compares against an
        // empty value.
        var expected = config["WhatsApp:VerifyToken"];
        if (string.IsNullOrEmpty(expected))
        {
            return StatusCode(503);
        }

        // Hashing both tokens gives two 32-byte inputs, so FixedTimeEquals always compares equal
        // lengths whatever the caller sends.
        if (mode != "subscribe" || token is null || challenge is null || challenge.Length > 200 ||
            !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(token)), SHA256.HashData(Encoding.UTF8.GetBytes(expected))))
        {
            return Forbid();
        }

        return Content(challenge, "text/plain");
    }

    [HttpPost]
    [RequestSizeLimit(4_000_000)]
    public async Task<IActionResult> Status(CancellationToken ct)
    {
        // Without an app secret no signature can be checked, so the request is refused with 503
        // before the body is read.
        var appSecret = config["WhatsApp:AppSecret"];
        if (string.IsNullOrEmpty(appSecret))
        {
            return StatusCode(503);
        }

        using var raw = new MemoryStream();
        var buf = new byte[16 * 1024];
        // The body is read in 16 KiB chunks and rejected once the running total would pass
        // 4,000,000 bytes; for example, 3,990,000 bytes read plus a 16,384-byte chunk gives
        // 4,006,384 and returns 413.
        for (int n; (n = await Request.Body.ReadAsync(buf, ct)) > 0;)
        {
            if (raw.Length + n > 4_000_000)
            {
                return StatusCode(413);
            }

            raw.Write(buf, 0, n);
        }

        var bytes = raw.ToArray();
        var sig = Request.Headers["X-Hub-Signature-256"].ToString();
        // "sha256=" is 7 characters and 64 hex characters decode to 32 bytes, the length of an
        // HMAC-SHA256 result.
        if (!sig.StartsWith("sha256=") || sig.Length != 7 + 64)
        {
            return Unauthorized();
        }

        byte[] signature;
        try
        {
            signature = Convert.FromHexString(sig[7..]);
        }
        catch (FormatException)
        {
            return Unauthorized();
        }

        // The HMAC is taken over the exact bytes received, so it must run on the raw buffer before
        // any JSON handling.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(appSecret), bytes);
        if (!CryptographicOperations.FixedTimeEquals(signature, expected))
        {
            return Unauthorized();
        }

        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(bytes);
        }
        catch (JsonException)
        {
            return BadRequest();
        }

        using var doc = parsed;

        var root = doc.RootElement;
        if (!root.TryGetProperty("object", out var bizObject) || bizObject.GetString() != "whatsapp_business_account")
        {
            return BadRequest();
        }

        var events = new List<WhatsAppStatusEvent>();
        // GetProperty on a missing key, GetString or EnumerateArray on the wrong JSON kind, and
        // FromUnixTimeSeconds out of range all throw, and any of these turns the whole request
        // into 400.
        try
        {
            foreach (var entry in root.GetProperty("entry").EnumerateArray())
            {
                foreach (var change in entry.GetProperty("changes").EnumerateArray())
                {
                    if (change.GetProperty("field").GetString() != "messages")
                    {
                        continue;
                    }

                    var value = change.GetProperty("value");
                    if (!value.TryGetProperty("statuses", out var statuses))
                    {
                        continue;
                    }

                    var senderPhoneId = value.GetProperty("metadata").GetProperty("phone_number_id").GetString() ?? "";
                    foreach (var st in statuses.EnumerateArray())
                    {
                        // Reaching 500 collected events rejects the entire payload with 413, so
                        // nothing from it is stored.
                        if (events.Count >= 500)
                        {
                            return StatusCode(413);
                        }

                        var status = st.GetProperty("status").GetString() switch
                        {
                            "sent" => "Sent",
                            "delivered" => "Delivered",
                            "read" => "Read",
                            "failed" => "Failed",
                            _ => null
                        };
                        if (status is null)
                        {
                            continue;
                        }

                        var id = st.GetProperty("id").GetString() ?? "";
                        var recipient = st.GetProperty("recipient_id").GetString() ?? "";
                        // One entry with an empty or oversized field, or a non-numeric timestamp,
                        // fails the whole request rather than being skipped.
                        if (senderPhoneId.Length == 0 || id.Length == 0 || recipient.Length == 0 ||
                            senderPhoneId.Length > 32 || id.Length > 300 || recipient.Length > 32 ||
                            !long.TryParse(st.GetProperty("timestamp").GetString(), out var ts))
                        {
                            return BadRequest();
                        }

                        var providerTs = DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;
                        // Entries older than seven days or more than ten minutes ahead are dropped
                        // without error.
                        if (providerTs > DateTime.UtcNow.AddMinutes(10) || providerTs < DateTime.UtcNow.AddDays(-7))
                        {
                            continue;
                        }

                        // The hash covers sender, message id, recipient, mapped status and seconds
                        // joined by "|", e.g. "P|M|R|Read|1700000000", so a repeated delivery
                        // yields the same EventHash.
                        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                            string.Join("|", senderPhoneId, id, recipient, status, ts))));
                        events.Add(new WhatsAppStatusEvent
                        {
                            EventHash = hash,
                            SenderPhoneId = senderPhoneId,
                            ProviderMessageId = id,
                            RecipientId = recipient,
                            Status = status,
                            ProviderTimestamp = providerTs
                        });
                    }
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or ArgumentOutOfRangeException)
        {
            return BadRequest();
        }

        // The transaction-scoped advisory lock serializes concurrent deliveries, so the existence
        // check on EventHash and the insert cannot interleave; it is released at commit or
        // rollback.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"whatsapp-status-events"}))", ct);
        // DistinctBy removes duplicates within this payload; the AnyAsync check removes those
        // already stored.
        foreach (var s in events.DistinctBy(s => s.EventHash))
        {
            if (await db.WhatsAppStatusEvents.AnyAsync(x => x.EventHash == s.EventHash, ct))
            {
                continue;
            }

            // Query filters are bypassed so the lookup spans all tenants; SingleOrDefaultAsync
            // throws if two rows share the same id and sender.
            var outbound = await db.TenantOutboundMessages.IgnoreQueryFilters()
                .SingleOrDefaultAsync(m => m.ProviderMessageId == s.ProviderMessageId && m.SenderPhoneId == s.SenderPhoneId, ct);
            // A matching message still in Dispatching to the same number returns 503 before
            // SaveChanges, and the uncommitted transaction stores none of this request's events.
            if (outbound is null && await db.TenantOutboundMessages.IgnoreQueryFilters().AnyAsync(m =>
                    m.Status == "Dispatching" && m.SenderPhoneId == s.SenderPhoneId &&
                    m.PhoneSnapshot == "+" + s.RecipientId, ct))
            {
                return StatusCode(503);
            }

            // Events are stored even without a matching outbound message; only matched ones go to
            // Apply.
            db.WhatsAppStatusEvents.Add(s);
            if (outbound is not null)
            {
                TenantMessagingService.Apply(outbound, s);
            }
        }

        // All inserts and message changes are saved once and then committed together.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        return Ok();
    }
}
