/*
 * Talks to the WhatsApp Cloud API for one gym. Every call goes through Request, which checks the
 * configuration and attaches that gym's access token. Every response body that gets parsed goes
 * through Read's size cap. Templates first confirms through VerifySender that the configured phone
 * number belongs to the business account. It then pages through the message templates and keeps
 * only those the app can fill with positional body text. Send posts one template message and turns
 * the HTTP outcome into a status string.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CloudServer.Models.Entities;

namespace CloudServer.Integrations.WhatsApp;

public sealed class WhatsAppProvider(IHttpClientFactory clients, WhatsAppRegistry registry, IConfiguration config)
{
    IHttpClientFactory factory = clients; WhatsAppRegistry store = registry;
    // WhatsApp:ApiBase points the Cloud API calls at another host (a stand-in); empty: graph.facebook.com.
    string apiBase = config["WhatsApp:ApiBase"] is { Length: > 0 } b ? b.TrimEnd('/') : "https://graph.facebook.com";
    /// <summary>
    /// Throws before any network call when WhatsAppRegistry.Valid rejects the configuration. The
    /// URL is apiBase, then the configuration's API version, then the resource path. The bearer
    /// token comes from store.Unprotect for the given gym.
    /// </summary>
    HttpRequestMessage Request(WhatsAppConfiguration c, Guid gym, HttpMethod method, string resource)
    {
        if (!WhatsAppRegistry.Valid(c)) throw new InvalidOperationException("Invalid WhatsApp configuration");
        var message = new HttpRequestMessage(method, $"{apiBase}/{c.ApiVersion}/{resource}");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", store.Unprotect(c.ProtectedToken, gym));
        return message;
    }
    /// <summary>
    /// Parses at most 2,000,000 bytes of response body, whatever the server claims.
    /// </summary>
    static async Task<JsonDocument> Read(HttpResponseMessage res, CancellationToken ct)
    {
        // The declared length rejects large bodies early. The chunked count below still enforces
        // the cap when the header is missing or too low.
        if ((res.Content.Headers.ContentLength ?? 0) > 2_000_000) throw new InvalidOperationException("Oversized provider response");
        await using var source = await res.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024]; int count;
        while ((count = await source.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + count > 2_000_000) throw new InvalidOperationException("Oversized provider response");
            buffer.Write(chunk, 0, count);
        }
        return JsonDocument.Parse(buffer.ToArray());
    }
    /// <summary>
    /// Checks up to 5 pages of 100 numbers, so at most 500 phone numbers. It returns as soon as one
    /// id equals PhoneNumberId.
    /// </summary>
    async Task VerifySender(WhatsAppConfiguration c, Guid gym, CancellationToken ct)
    {
        string? after = null;
        for (var page = 0; page < 5; page++)
        {
            using var request = Request(c, gym, HttpMethod.Get, $"{c.BusinessAccountId}/phone_numbers?limit=100{(after == null ? "" : "&after=" + Uri.EscapeDataString(after))}");
            using var response = await factory.CreateClient("whatsapp-cloud").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Provider rejected sender verification");
            using var payload = await Read(response, ct);
            var root = payload.RootElement;
            if (root.GetProperty("data").EnumerateArray().Any(phone => phone.GetProperty("id").GetString() == c.PhoneNumberId)) return;
            // It follows the after cursor only when paging.next is also present. A missing or
            // empty cursor ends the search, which then falls through to the throw.
            if (root.TryGetProperty("paging", out var paging) && paging.TryGetProperty("next", out _) && paging.TryGetProperty("cursors", out var cursors) && cursors.TryGetProperty("after", out var next))
            {
                after = next.GetString(); if (string.IsNullOrEmpty(after)) break;
            }
            else break;
        }
        throw new InvalidOperationException("The sender is not part of the configured WhatsApp business account");
    }
    /// <summary>
    /// Rejection status codes, oversized bodies and a failed sender check all throw rather than
    /// returning a partial list.
    /// </summary>
    public async Task<List<ProviderTemplate>> Templates(WhatsAppConfiguration c, Guid gym, CancellationToken ct)
    {
        await VerifySender(c, gym, ct);
        var result = new List<ProviderTemplate>();
        string? after = null;
        for (var page = 0; page < 5; page++)
        {
            using var request = Request(c, gym, HttpMethod.Get, $"{c.BusinessAccountId}/message_templates?limit=100{(after == null ? "" : "&after=" + Uri.EscapeDataString(after))}");
            using var response = await factory.CreateClient("whatsapp-cloud").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Provider rejected template synchronization");
            using var payload = await Read(response, ct);
            var root = payload.RootElement;
            foreach (var item in root.GetProperty("data").EnumerateArray())
            {
                if (item.GetProperty("status").GetString() != "APPROVED") continue;
                // A template with no parameter_format is kept. Only an explicit non-positional
                // format is skipped.
                if (item.TryGetProperty("parameter_format", out var format) && format.GetString() != "POSITIONAL") continue;
                string? body = null; var compatible = true;
                foreach (var component in item.GetProperty("components").EnumerateArray())
                {
                    switch (component.GetProperty("type").GetString())
                    {
                        case "BODY": body = component.GetProperty("text").GetString(); break;
                        // A header is allowed only when it has format TEXT and no placeholder.
                        // FOOTER and an allowed HEADER fall through with no change. BUTTONS and
                        // every other component type mark the template incompatible.
                        case "HEADER" when !component.TryGetProperty("format", out var headerFormat) || headerFormat.GetString() != "TEXT" || component.GetProperty("text").GetString()!.Contains("{{"):
                        case "BUTTONS":
                        case not ("HEADER" or "FOOTER"): compatible = false; break;
                    }
                }
                if (!compatible || body == null || body.Length > 6000) continue;
                // Placeholder numbers are deduplicated and sorted. For example, "{{2}} {{1}}
                // {{2}}" gives [1, 2] and a parameter count of 2.
                var numbers = System.Text.RegularExpressions.Regex.Matches(body, @"\{\{([0-9]+)\}\}").Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order().ToArray();
                // The numbers must run 1..n without gaps, with n at most 10. For example, [1, 3]
                // fails at index 1 (3 ≠ 2), and [0] fails at once.
                if (numbers.Length > 10 || numbers.Where((n, i) => n != i + 1).Any()) continue;
                // Once the numeric placeholders are removed, any "{{" left over, such as a named
                // "{{name}}", rejects the template.
                if (System.Text.RegularExpressions.Regex.Replace(body, @"\{\{[0-9]+\}\}", "").Contains("{{")) continue;
                result.Add(new ProviderTemplate(item.GetProperty("id").GetString()!, item.GetProperty("name").GetString()!, item.GetProperty("language").GetString()!, body, numbers.Length));
            }
            // When a further cursor exists, it is stored in after for the next request. On the
            // fifth page (index 4) that throws instead, so a truncated template list is never
            // returned.
            if (root.TryGetProperty("paging", out var paging) && paging.TryGetProperty("next", out _) && paging.TryGetProperty("cursors", out var cursors) && cursors.TryGetProperty("after", out var after2) && !string.IsNullOrEmpty(after = after2.GetString()))
            { if (page == 4) throw new InvalidOperationException("Too many provider templates for bounded synchronization"); continue; }
            break;
        }
        return result;
    }
    /// <summary>
    /// Parameters are stored as a JSON string array and are sent in array order as one body
    /// component. With none, components is an empty array.
    /// </summary>
    public async Task<(string Status, string? ProviderMessageId)> Send(WhatsAppConfiguration c, Guid gym, TenantOutboundMessage message, CancellationToken ct)
    {
        using var request = Request(c, gym, HttpMethod.Post, $"{c.PhoneNumberId}/messages");
        var values = JsonSerializer.Deserialize<string[]>(message.ParametersJson)!;
        request.Content = JsonContent.Create(new
        {
            messaging_product = "whatsapp",
            recipient_type = "individual",
            to = message.PhoneSnapshot.TrimStart('+'),
            type = "template",
            template = new
            {
                name = message.TemplateName,
                language = new { code = message.Language },
                components = values.Length == 0 ? Array.Empty<object>() : [new { type = "body", parameters = values.Select(text => new { type = "text", text }) }]
            }
        });
        using var response = await factory.CreateClient("whatsapp-cloud").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 5xx or 429 response is reported as "Unknown" rather than "Failed". Both carry no
        // provider id.
        if (!response.IsSuccessStatusCode)
            return ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "Unknown" : "Failed", null);
        using var payload = await Read(response, ct);
        // Only the first entry of messages is read. An empty id, or one longer than 300
        // characters, throws instead of returning "Accepted".
        var identifier = payload.RootElement.GetProperty("messages")[0].GetProperty("id").GetString();
        if (string.IsNullOrEmpty(identifier) || identifier.Length > 300) throw new InvalidOperationException("Provider response did not identify the message");
        return ("Accepted", identifier);
    }
}
