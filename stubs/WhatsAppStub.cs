// Stands for the WhatsApp Cloud API (graph.facebook.com), the host WhatsAppProvider calls. The program points it here
// with the setting WhatsApp:ApiBase (env WhatsApp__ApiBase=http://127.0.0.1:5080).
// It answers what the provider calls, from the business accounts it is given and with their access token as bearer:
//   GET  /{version}/{businessAccountId}/phone_numbers      the account's sender numbers (one page)
//   GET  /{version}/{businessAccountId}/message_templates  the account's templates (one page)
//   POST /{version}/{phoneNumberId}/messages               a template send; kept, answered with a wamid. Refused (400)
//                                                          when the template is not an approved one of the account or
//                                                          its parameter count differs, as Graph refuses it.
// Its own calls:
//   PUT  /whatsapp/accounts/{businessAccountId}   { accessToken, phoneNumbers: [{ id, displayPhoneNumber }],
//                                                   templates: [{ name, language, body, status? (APPROVED) }] }
//   GET  /whatsapp/messages                       the sends it kept, newest last
//   POST /whatsapp/messages/{wamid}/status        { status: sent|delivered|read|failed, webhookUrl? } posts a delivery
//        status callback for that send to the program's webhook (default WhatsApp:WebhookUrl), signed in
//        X-Hub-Signature-256 with the app secret WhatsApp:AppSecret (env WhatsApp__AppSecret), and answers with
//        the webhook's status code.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps the registered accounts and every kept send in process memory, shared by all its
/// endpoints, so they are lost on restart and a send or status call only works after the account is
/// registered.
/// </summary>
public static class WhatsAppStub
{
    public sealed record Phone(string Id, string? DisplayPhoneNumber);
    public sealed record Template(string Name, string Language, string Body, string? Status);
    public sealed record Account(string AccessToken, Phone[] PhoneNumbers, Template[] Templates);
    public sealed record StatusCall(string Status, string? WebhookUrl);
    public sealed record Sent(string Id, string PhoneNumberId, string To, string Template, string Language,
        string[] Parameters, string Text, DateTime At);

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();
    private static readonly ConcurrentQueue<Sent> Messages = new();
    private static readonly HttpClient Http = new();

    public static void Map(WebApplication app)
    {
        app.MapPut("/whatsapp/accounts/{account}", (string account, Account given) =>
        {
            Accounts[account] = given with { Templates = given.Templates ?? [], PhoneNumbers = given.PhoneNumbers ?? [] };
            return Results.Ok(new { account, phoneNumbers = given.PhoneNumbers?.Length ?? 0, templates = given.Templates?.Length ?? 0 });
        });
        app.MapGet("/whatsapp/messages", () => Results.Ok(Messages.ToArray()));
        app.MapPost("/whatsapp/messages/{id}/status", async (string id, StatusCall call) =>
        {
            var sent = Messages.FirstOrDefault(m => m.Id == id);
            var url = call.WebhookUrl ?? app.Configuration["WhatsApp:WebhookUrl"];
            var secret = app.Configuration["WhatsApp:AppSecret"] ?? "";
            if (sent is null || string.IsNullOrEmpty(url)) return Results.NotFound(new { message = "No such send or no webhook URL" });
            var payload = JsonSerializer.Serialize(new
            {
                @object = "whatsapp_business_account",
                entry = new[] { new { id = Accounts.FirstOrDefault(a => a.Value.PhoneNumbers.Any(p => p.Id == sent.PhoneNumberId)).Key, changes = new[] { new
                {
                    field = "messages",
                    value = new
                    {
                        messaging_product = "whatsapp",
                        metadata = new { phone_number_id = sent.PhoneNumberId },
                        statuses = new[] { new { id, status = call.Status, timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), recipient_id = sent.To } }
                    }
                } } } }
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(payload, Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Hub-Signature-256", "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload))));
            using var response = await Http.SendAsync(request);
            return Results.Ok(new { webhookStatus = (int)response.StatusCode });
        });

        app.MapGet("/{version}/{account}/phone_numbers", (HttpRequest request, string account) =>
            !Accounts.TryGetValue(account, out var a) ? NoObject(account)
            : !Authorized(request, a) ? BadToken()
            : Results.Json(new { data = a.PhoneNumbers.Select(p => new { id = p.Id, display_phone_number = p.DisplayPhoneNumber }) }));

        app.MapGet("/{version}/{account}/message_templates", (HttpRequest request, string account) =>
            !Accounts.TryGetValue(account, out var a) ? NoObject(account)
            : !Authorized(request, a) ? BadToken()
            : Results.Json(new
            {
                data = a.Templates.Select(t => new
                {
                    id = Id(account + t.Name + t.Language), name = t.Name, language = t.Language, status = t.Status ?? "APPROVED",
                    category = "UTILITY", parameter_format = "POSITIONAL", components = new[] { new { type = "BODY", text = t.Body } }
                })
            }));

        // Only template sends are understood here; a body without a template object fails with a
        // server error, while Graph also accepts text and other message types.
        app.MapPost("/{version}/{phone}/messages", async (HttpRequest request, string phone) =>
        {
            var a = Accounts.Values.FirstOrDefault(x => x.PhoneNumbers.Any(p => p.Id == phone));
            if (a is null) return NoObject(phone);
            if (!Authorized(request, a)) return BadToken();
            using var body = await JsonDocument.ParseAsync(request.Body);
            var root = body.RootElement;
            var to = root.GetProperty("to").GetString()!;
            var name = root.GetProperty("template").GetProperty("name").GetString()!;
            var language = root.GetProperty("template").GetProperty("language").GetProperty("code").GetString()!;
            var parameters = root.GetProperty("template").GetProperty("components").EnumerateArray()
                .SelectMany(c => c.GetProperty("parameters").EnumerateArray()).Select(p => p.GetProperty("text").GetString()!).ToArray();
            var template = a.Templates.FirstOrDefault(t => t.Name == name && t.Language == language && (t.Status ?? "APPROVED") == "APPROVED");
            if (template is null)
                return GraphError(132001, "(#132001) Template name does not exist in the translation");
            if (Regex.Matches(template.Body, @"\{\{[0-9]+\}\}").Select(m => m.Value).Distinct().Count() != parameters.Length)
                return GraphError(132000, "(#132000) Number of parameters does not match the expected number of params");
            var text = Regex.Replace(template.Body, @"\{\{([0-9]+)\}\}", m => parameters[int.Parse(m.Groups[1].Value) - 1]);
            var sent = new Sent("wamid." + Id(Guid.NewGuid().ToString()), phone, to, name, language, parameters, text, DateTime.UtcNow);
            Messages.Enqueue(sent);
            // The wa_id just echoes the number as sent, while Graph answers with the recipient's
            // normalized WhatsApp ID.
            return Results.Json(new { messaging_product = "whatsapp", contacts = new[] { new { input = to, wa_id = to } }, messages = new[] { new { id = sent.Id } } });
        });
    }

    /// <summary>
    /// Only the Authorization header is checked, while Graph also accepts the token as an
    /// access_token query parameter.
    /// </summary>
    private static bool Authorized(HttpRequest request, Account account) =>
        request.Headers.Authorization.ToString() == "Bearer " + account.AccessToken;

    private static string Id(string seed) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..24];

    private static IResult GraphError(int code, string message, int status = 400) =>
        Results.Json(new { error = new { message, type = "OAuthException", code } }, statusCode: status);

    private static IResult BadToken() => GraphError(190, "Invalid OAuth access token - Cannot parse access token", 401);

    private static IResult NoObject(string id) =>
        GraphError(100, $"Unsupported request - Object with ID '{id}' does not exist");
}
