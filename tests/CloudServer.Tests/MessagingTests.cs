/*
 * Exercises tenant WhatsApp messaging end to end, against a running server process and a stub
 * WhatsApp host. MessagingProgram starts the server with sending on and its API base pointed at
 * the stub. It gives the server and the stub the same app secret, so callbacks the stub signs pass
 * the server's check. NewGym provisions each named gym once, signs in its owner and registers a
 * business account with templates at the stub. Ready then saves the configuration, syncs templates
 * and writes a consent row straight to the database. The tests queue messages, poll the message
 * list until the status changes, and drive the webhook.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Models.Entities;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>The program with WhatsApp sending on, pointed at the WhatsApp stand-in (stubs/), which signs its callbacks with the app secret.</summary>
public sealed class MessagingProgram : StubbedProgram
{
    /// <summary>
    /// The app secret goes to both the server and the stub; the verify token is what the
    /// verification-challenge test sends.
    /// </summary>
    public const string AppSecret = "whatsapp-app-secret-tests", VerifyToken = "whatsapp-verify-tests";

    /// <summary>
    /// Double underscores map to nested configuration sections when read from environment
    /// variables, so these become WhatsApp:EnableSending and so on; ApiBase makes the server's
    /// outgoing provider calls land on the stub.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["WhatsApp__EnableSending"] = "true",
        ["WhatsApp__AppSecret"] = AppSecret,
        ["WhatsApp__VerifyToken"] = VerifyToken,
        ["WhatsApp__ApiBase"] = Stubs.Url,
    };

    /// <summary>
    /// With the same secret, the signatures the stub puts on its callbacks match what the server
    /// computes.
    /// </summary>
    protected override IDictionary<string, string> StubSettings => new Dictionary<string, string> { ["WhatsApp__AppSecret"] = AppSecret };

    /// <summary>
    /// Account and Sender are the business account id and phone number id registered at the stub;
    /// Owner is a client that already carries the owner's token.
    /// </summary>
    public sealed record Gym(Guid Id, Guid OwnerId, HttpClient Owner, string Account, string Sender);
    /// <summary>
    /// Caches the task rather than the gym, so concurrent callers with one name await a single
    /// provisioning; a faulted task stays cached as well.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<Gym>> _gyms = new();
    /// <summary>
    /// Incremented atomically, so parallel NewGym calls never get the same account or sender id.
    /// </summary>
    private int _accounts;

    /// <summary>A provisioned gym, signed in as its owner, with a business account at the stand-in (two templates, one of them pending).</summary>
    public Task<Gym> NewGym(string name) => _gyms.GetOrAdd(name, async n =>
    {
        // Lowering the gym name keeps each owner's sign-in email distinct per name.
        var email = $"owner-{n.ToLowerInvariant()}@wa.test";
        // SuperAdmin and ProvisionGym come through the static import of FrontDeskTests; only the
        // gym id and owner user id are kept.
        var (id, ownerId, _) = await (await this.SuperAdmin()).ProvisionGym(n + " Gym", email, "Owner!2026pass");
        // The third gym provisioned gets 3, so its account is 102030403 and its sender 555003.
        var number = Interlocked.Increment(ref _accounts);
        var gym = new Gym(id, ownerId, Client.WithToken(await Client.SignIn(email, "Owner!2026pass")), $"10203040{number}", $"55500{number}");
        // Two approved templates, renewal with two placeholders and welcome with none, plus a
        // pending one that sync should drop.
        await Account(gym, ("renewal", "Hello {{1}}, your membership ends on {{2}}", "APPROVED"), ("welcome", "Welcome!", "APPROVED"), ("promo", "Draft {{1}}", "PENDING"));
        return gym;
    });

    /// <summary>
    /// The PUT replaces the stub account with exactly these templates, so calling it again with
    /// fewer withdraws the rest. The access token here is the one Configuration sends by default. A
    /// failed request throws.
    /// </summary>
    public async Task Account(Gym gym, params (string Name, string Body, string Status)[] templates) =>
        (await Stubs.Client.PutAsJsonAsync($"/whatsapp/accounts/{gym.Account}", new
        {
            accessToken = "token-" + gym.Account,
            phoneNumbers = new[] { new { id = gym.Sender } },
            templates = templates.Select(t => new { name = t.Name, language = "en_US", body = t.Body, status = t.Status }),
        })).EnsureSuccessStatusCode();
}

/// <summary>
/// Member messaging over WhatsApp (/cloud-api/tenant/communications and the webhook), against the WhatsApp stand-in.
/// A member's messaging consent is set by the retention endpoints, not in this build yet, so it is written to the
/// database directly.
/// </summary>
public class MessagingTests : IClassFixture<MessagingProgram>
{
    /// <summary>
    /// Route prefixes for the tenant communications API and the provider webhook.
    /// </summary>
    private const string C = "/cloud-api/tenant/communications", Webhook = "/cloud-api/webhooks/whatsapp";
    private readonly MessagingProgram _program;
    public MessagingTests(MessagingProgram program) => _program = program;

    /// <summary>
    /// With no token given, it sends the token the stub knows. An empty string sends a blank token,
    /// and any other value sends a token the stub does not recognise. version is sent as 0 on every
    /// call.
    /// </summary>
    private static object Configuration(MessagingProgram.Gym gym, string? token = null) =>
        new { apiVersion = "v21.0", businessAccountId = gym.Account, phoneNumberId = gym.Sender, accessToken = token ?? "token-" + gym.Account, version = 0 };

    /// <summary>A gym configured and synced, with a consenting member (and one without consent).</summary>
    private async Task<(MessagingProgram.Gym Gym, Guid Consenting, Guid Silent, Dictionary<string, Guid> Templates)> Ready(string name)
    {
        // NewGym is cached by name, so calling Ready again with the same name would reconfigure
        // the same gym.
        var gym = await _program.NewGym(name);
        // Configuration has to be saved before sync; TemplatesSync shows sync answers Conflict
        // without it.
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym))).StatusCode);
        await Body(await gym.Owner.PostAsync(C + "/templates/sync", null));
        // Maps each template name to its server-side id for the Queue calls; ToDictionary throws
        // if two synced templates share a name.
        var templates = (await Body(await gym.Owner.GetAsync(C + "/templates"))).EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("id").GetGuid());
        var consenting = await Member(gym.Owner, name + " Ali");
        var silent = await Member(gym.Owner, name + " Omar");
        // A fresh context whose consent row is committed before Ready returns, so the server sees
        // it on the next request.
        using var db = _program.Database.Context();
        // Only the first member gets a row, so the second is refused. Version 1 matches the
        // consentVersion that Queue sends, and PhoneSnapshot copies the member's current number.
        db.TenantCommunicationConsents.Add(new TenantCommunicationConsent
        {
            GymId = gym.Id, MemberId = consenting, WhatsAppOptIn = true, Version = 1, RecordedBy = gym.OwnerId,
            Evidence = "signed form", PhoneSnapshot = db.TenantMembers.Single(m => m.Id == consenting).PhoneNumber,
        });
        await db.SaveChangesAsync();
        return (gym, consenting, silent, templates);
    }

    /// <summary>
    /// Reads the member's phone from the database so the request carries the number on record. A
    /// new request id is made per call unless one is passed, which lets a test replay one id.
    /// </summary>
    private async Task<HttpResponseMessage> Queue(HttpClient staff, Guid member, Guid template, string[] parameters, Guid? requestId = null)
    {
        using var db = _program.Database.Context();
        var phone = db.TenantMembers.Single(m => m.Id == member).PhoneNumber;
        return await staff.PostAsJsonAsync(C + "/messages", new { requestId = requestId ?? Guid.NewGuid(), memberId = member, templateId = template, parameters, consentVersion = 1, phoneNumber = phone });
    }

    /// <summary>
    /// Finds a message by id among the first 100 listed; Single throws if it is not there.
    /// </summary>
    private static async Task<JsonElement> Message(MessagingProgram.Gym gym, Guid id) =>
        (await Body(await gym.Owner.GetAsync(C + "/messages?take=100"))).GetProperty("items").EnumerateArray().Single(m => m.GetProperty("id").GetGuid() == id);

    [Fact]
    public async Task ConfigurationIsSetAndReadWithTheTokenProtectedAndNeverEchoed()
    {
        var gym = await _program.NewGym("Config");
        // Nothing has been saved for this gym yet.
        Assert.False((await Body(await gym.Owner.GetAsync(C + "/configuration"))).GetProperty("isConfigured").GetBoolean());
        // A blank token with no stored token to keep is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym, ""))).StatusCode);
        // Without phoneNumberId the body is rejected as BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PutAsJsonAsync(C + "/configuration", new { apiVersion = "v21.0", businessAccountId = gym.Account, accessToken = "t" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym))).StatusCode);

        var read = await gym.Owner.GetStringAsync(C + "/configuration");
        // Checked on the raw text so the token shows up under no property name.
        Assert.DoesNotContain("token-", read);
        var configuration = JsonDocument.Parse(read).RootElement;
        // After the first save the version is 1 and the provider is reported ready.
        Assert.Equal((true, gym.Account, gym.Sender, 1, true), (configuration.GetProperty("isConfigured").GetBoolean(), configuration.GetProperty("businessAccountId").GetString(),
            configuration.GetProperty("phoneNumberId").GetString(), configuration.GetProperty("version").GetInt32(), configuration.GetProperty("providerReady").GetBoolean()));
        // The stored setting is keyed by the gym id in "N" format (32 hex digits, no hyphens), and
        // its value must not hold the plain token either.
        using (var db = _program.Database.Context())
            Assert.DoesNotContain("token-", db.SystemSettings.Single(s => s.Key == "WhatsAppTenant:" + gym.Id.ToString("N")).Value);

        // A blank token keeps the stored one for the same account: the provider still accepts it.
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym, ""))).StatusCode);
        // The second save raises the version from 1 to 2.
        Assert.Equal(2, (await Body(await gym.Owner.GetAsync(C + "/configuration"))).GetProperty("version").GetInt32());
        await Body(await gym.Owner.PostAsync(C + "/templates/sync", null));

        // Reception staff see only whether it is configured, and may not change it.
        var email = "desk-config@wa.test";
        // A Reception user for this gym is created through the super-admin API.
        await (await (await _program.SuperAdmin()).PostAsJsonAsync($"/cloud-api/super-admin/gyms/{gym.Id}/owner-users",
            new { email, password = "Desk!2026pass", fullName = "Desk", role = "Reception" })).ReadData();
        var desk = _program.Client.WithToken(await _program.Client.SignIn(email, "Desk!2026pass"));
        var seen = await Body(await desk.GetAsync(C + "/configuration"));
        // Reception staff still see isConfigured, but businessAccountId comes back as JSON null.
        Assert.Equal((true, JsonValueKind.Null), (seen.GetProperty("isConfigured").GetBoolean(), seen.GetProperty("businessAccountId").ValueKind));
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.PutAsJsonAsync(C + "/configuration", Configuration(gym))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.PostAsync(C + "/templates/sync", null)).StatusCode);
    }

    [Fact]
    public async Task TemplatesSyncFromTheProviderKeepingOnlyApprovedOnes()
    {
        var gym = await _program.NewGym("Templates");
        // With no configuration saved, sync answers Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsync(C + "/templates/sync", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym, "stale-token"))).StatusCode);
        // The stub does not know this token, so the provider call fails, and the server reports it
        // as BadGateway.
        Assert.Equal(HttpStatusCode.BadGateway, (await gym.Owner.PostAsync(C + "/templates/sync", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PutAsJsonAsync(C + "/configuration", Configuration(gym))).StatusCode);

        // Three templates exist at the stub, but the pending promo is left out, so the count is 2.
        Assert.Equal(2, (await Body(await gym.Owner.PostAsync(C + "/templates/sync", null))).GetProperty("count").GetInt32());
        var list = (await Body(await gym.Owner.GetAsync(C + "/templates"))).EnumerateArray().ToList();
        Assert.Equal(new[] { "renewal", "welcome" }, list.Select(t => t.GetProperty("name").GetString()!));
        // The renewal body holds two numbered placeholders, so parameterCount is 2.
        Assert.Equal(2, list[0].GetProperty("parameterCount").GetInt32());

        // A template withdrawn at the provider leaves the list on the next sync.
        await _program.Account(gym, ("welcome", "Welcome!", "APPROVED"));
        await Body(await gym.Owner.PostAsync(C + "/templates/sync", null));
        // After the account is re-registered with welcome only, renewal and promo are gone.
        Assert.Equal("welcome", Assert.Single((await Body(await gym.Owner.GetAsync(C + "/templates"))).EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task MessagesAreQueuedOnlyWithConsentListedAndCancelled()
    {
        var (gym, ali, omar, templates) = await Ready("Queue");
        // The second member has no consent row, so the message is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Queue(gym.Owner, omar, templates["welcome"], [])).StatusCode);
        // Renewal needs two parameters; sending one gets Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Queue(gym.Owner, ali, templates["renewal"], ["Ali"])).StatusCode);
        // Welcome takes none; one blank parameter is BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await Queue(gym.Owner, ali, templates["welcome"], [""])).StatusCode);

        var request = Guid.NewGuid();
        var queued = await Body(await Queue(gym.Owner, ali, templates["renewal"], ["Ali", "1 May"], request));
        Assert.Equal(("Queued", false), (queued.GetProperty("status").GetString(), queued.GetProperty("duplicate").GetBoolean()));
        // The same request id with the same content returns the stored message, flagged as a
        // duplicate.
        Assert.True((await Body(await Queue(gym.Owner, ali, templates["renewal"], ["Ali", "1 May"], request))).GetProperty("duplicate").GetBoolean());
        // Reusing the request id with different parameters is a Conflict, not a duplicate.
        Assert.Equal(HttpStatusCode.Conflict, (await Queue(gym.Owner, ali, templates["renewal"], ["Ali", "2 May"], request)).StatusCode);
        var second = (await Body(await Queue(gym.Owner, ali, templates["welcome"], []))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.OK, (await gym.Owner.PostAsync($"{C}/messages/{second}/cancel", null)).StatusCode);

        var list = await Body(await gym.Owner.GetAsync(C + "/messages"));
        // Only the two accepted requests are stored; the refused and duplicate ones add nothing.
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        // Listed newest first: welcome was queued after renewal.
        Assert.Equal(new[] { "welcome", "renewal" }, list.GetProperty("items").EnumerateArray().Select(m => m.GetProperty("templateName").GetString()!));
        // Cancelling an already cancelled message still answers OK.
        Assert.Equal(HttpStatusCode.OK, (await gym.Owner.PostAsync($"{C}/messages/{second}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.PostAsync($"{C}/messages/{Guid.NewGuid()}/cancel", null)).StatusCode);
        Assert.Equal("Cancelled", (await Message(gym, second)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task TheWorkerSendsQueuedMessagesAndSignedStatusCallbacksUpdateThem()
    {
        var (gym, ali, _, templates) = await Ready("Send");
        var renewal = (await Body(await Queue(gym.Owner, ali, templates["renewal"], ["Ali", "1 May"]))).GetProperty("id").GetGuid();
        var welcome = (await Body(await Queue(gym.Owner, ali, templates["welcome"], []))).GetProperty("id").GetGuid();
        // Re-registering with renewal only withdraws welcome at the stub, so the worker's send of
        // welcome is refused.
        await _program.Account(gym, ("renewal", "Hello {{1}}, your membership ends on {{2}}", "APPROVED")); // welcome withdrawn: the provider refuses it

        // Polls once a second for up to 80 seconds while either message is still Queued or
        // Dispatching; after the deadline the asserts report whatever status was reached.
        var deadline = DateTime.UtcNow.AddSeconds(80);
        async Task<bool> Pending(Guid id) => (await Message(gym, id)).GetProperty("status").GetString() is "Queued" or "Dispatching";
        while ((await Pending(renewal) || await Pending(welcome)) && DateTime.UtcNow < deadline) await Task.Delay(1000);
        var sent = await Message(gym, renewal);
        Assert.Equal("Accepted", sent.GetProperty("status").GetString());
        // The provider message id ties the stub's record and the status callbacks to this message.
        var wamid = sent.GetProperty("providerMessageId").GetString()!;
        var failed = await Message(gym, welcome);
        // A refused send ends as Failed with no provider message id.
        Assert.Equal(("Failed", JsonValueKind.Null), (failed.GetProperty("status").GetString(), failed.GetProperty("providerMessageId").ValueKind));
        var kept = (await _program.Stubs.Client.GetFromJsonAsync<JsonElement>("/whatsapp/messages")).EnumerateArray().Single(m => m.GetProperty("id").GetString() == wamid);
        // The stub stores the rendered text, with the parameters put in place of the numbered
        // placeholders.
        Assert.Equal("Hello Ali, your membership ends on 1 May", kept.GetProperty("text").GetString());
        // A message already accepted by the provider can no longer be cancelled.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsync($"{C}/messages/{renewal}/cancel", null)).StatusCode);

        // The stand-in posts signed delivery callbacks to the webhook; a later "sent" does not move the status back.
        var webhook = new Uri(_program.BaseAddress, Webhook).ToString();
        // The stub posts each status to the webhook and reports the HTTP status it got back; both
        // must be 200.
        foreach (var status in new[] { "delivered", "sent" })
            Assert.Equal(200, (await (await _program.Stubs.Client.PostAsJsonAsync($"/whatsapp/messages/{wamid}/status", new { status, webhookUrl = webhook }))
                .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("webhookStatus").GetInt32());
        // Delivered came before sent, and the later sent leaves Delivered in place.
        Assert.Equal("Delivered", (await Message(gym, renewal)).GetProperty("status").GetString());

        // A callback the provider did not sign is refused and changes nothing.
        var body = JsonSerializer.Serialize(new { @object = "whatsapp_business_account", entry = new[] { new { changes = new[] { new { field = "messages", value = new {
            metadata = new { phone_number_id = gym.Sender },
            statuses = new[] { new { id = wamid, status = "read", timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), recipient_id = kept.GetProperty("to").GetString() } } } } } } } });
        // A wrong secret gives a well-formed but wrong signature; the empty entry sends no
        // signature header. Both must get 401.
        foreach (var secret in new[] { "not-the-app-secret", "" })
        {
            // A new request message is built on each pass, because an HttpRequestMessage cannot be
            // sent twice.
            var request = new HttpRequestMessage(HttpMethod.Post, Webhook) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            // The header is "sha256=" plus the lowercase hex HMAC-SHA256 of the exact body bytes,
            // keyed by the secret.
            if (secret.Length > 0) request.Headers.Add("X-Hub-Signature-256", "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body))));
            Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.SendAsync(request)).StatusCode);
        }
        // The refused read callbacks left the status unchanged.
        Assert.Equal("Delivered", (await Message(gym, renewal)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task TheWebhookAnswersTheVerificationChallengeOnlyWithTheVerifyToken()
    {
        string Url(string token) => $"{Webhook}?hub.mode=subscribe&hub.verify_token={token}&hub.challenge=1158201444";
        // With the right token, the challenge value is echoed back as the response body.
        Assert.Equal("1158201444", await _program.Client.GetStringAsync(Url(MessagingProgram.VerifyToken)));
        Assert.Equal(HttpStatusCode.Forbidden, (await _program.Client.GetAsync(Url("wrong"))).StatusCode);
    }
}
