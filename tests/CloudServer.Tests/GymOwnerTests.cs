/*
 * Integration tests that drive the gym owner portal, its Stripe checkout and webhook, the
 * analytics endpoints and the discovery profile over HTTP against a hosted program whose Stripe
 * API base is Stubs.Url. GymOwnerFixture is shared by every test in the class. It provisions each
 * named gym once through a super admin and caches a signed-in owner client for it, so tests asking
 * for the same name share that gym and everything earlier tests left in it. When a test needs rows
 * that no endpoint here creates, it writes them straight through Database.Context() and then reads
 * them back through the portal. Webhook signs a JSON body in the Stripe-Signature format, so a
 * test can post forged events and correctly signed ones.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>The program with Stripe pointed at the stand-ins, and one signed-in owner per gym (sign-in allows 10 a minute).</summary>
public sealed class GymOwnerFixture : StubbedProgram
{
    /// <summary>
    /// The program's Stripe__WebhookSecret and the key Webhook signs with; an event signed with
    /// anything else is expected to get 400.
    /// </summary>
    public const string WebhookSecret = "whsec_gym_owner_tests";
    /// <summary>
    /// Every provisioned owner and every user the tests create shares this password, so any of them
    /// can sign in with it.
    /// </summary>
    public const string Password = "Owner!2026pass";

    /// <summary>
    /// ApiBase sends the program's Stripe calls to Stubs.Url. The secret key here must equal the
    /// bearer token the checkout test sends to read sessions back from Stubs.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["Stripe__SecretKey"] = "sk_test_gym_owner",
        ["Stripe__WebhookSecret"] = WebhookSecret,
        ["Stripe__ApiBase"] = Stubs.Url,
    };

    /// <summary>
    /// ProvisionGym's ids, plus an HttpClient carrying the owner's token; every portal call in the
    /// tests goes through Owner.
    /// </summary>
    public sealed record OwnedGym(Guid Id, Guid SubscriptionId, Guid OwnerId, HttpClient Owner);

    /// <summary>
    /// Holds tasks rather than results, so a caller asking for a name that is still being
    /// provisioned awaits the same provisioning instead of starting another.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<OwnedGym>> _gyms = new();

    /// <summary>
    /// The first call for a name provisions the gym and signs its owner in; each later call returns
    /// the cached task. Several tests call Gym("Iron") and all get one gym, with its invoices,
    /// payment requests and notifications shared between them.
    /// </summary>
    public Task<OwnedGym> Gym(string name) => _gyms.GetOrAdd(name, async n =>
    {
        var email = $"owner-{n.ToLowerInvariant()}@gym.test";
        // ProvisionGym returns (gym, owner, subscription), while OwnedGym takes (Id,
        // SubscriptionId, OwnerId). The next line reorders the values, so swapping these names
        // would silently mix up the two ids.
        var (id, ownerId, subscriptionId) = await (await this.SuperAdmin()).ProvisionGym(n, email, Password);
        // Signs in with the provisioned credentials and wraps the shared Client with the token.
        // Caching this client keeps each gym at one sign-in, inside the sign-in limit.
        return new OwnedGym(id, subscriptionId, ownerId, Client.WithToken(await Client.SignIn(email, Password)));
    });
}

/// <summary>The gym owner portal (/cloud-api/owner), its billing through the Stripe stand-in, analytics and discovery profile.</summary>
public class GymOwnerTests : IClassFixture<GymOwnerFixture>
{
    private const string Owner = "/cloud-api/owner";
    /// <summary>
    /// These routes sit under gym-admin but are called with the gym owner's token.
    /// </summary>
    private const string Analytics = "/cloud-api/gym-admin/analytics";
    private readonly GymOwnerFixture _program;
    public GymOwnerTests(GymOwnerFixture program) => _program = program;

    /// <summary>
    /// Used where only the status matters; the response body is never read.
    /// </summary>
    private static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> call) => (await call).StatusCode;
    /// <summary>
    /// Reads one string property from every element of a JSON array, in the server's order. Asserts
    /// that don't depend on that order call Order() on the result; GetProperty throws if an element
    /// lacks the property.
    /// </summary>
    private static List<string?> Strings(JsonElement list, string name) => list.EnumerateArray().Select(e => e.GetProperty(name).GetString()).ToList();

    /// <summary>
    /// Builds the Stripe signature: HMAC-SHA256 keyed with secret over "{t}.{json}", hex in lower
    /// case, sent as "t={t},v1={hex}". The body goes out byte for byte as signed, because changing
    /// even whitespace would break the match.
    /// </summary>
    private Task<HttpResponseMessage> Webhook(string json, string secret)
    {
        // The same timestamp goes into the signed text and the header; the check needs both to
        // agree.
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{t}.{json}")));
        var request = new HttpRequestMessage(HttpMethod.Post, "/cloud-api/stripe/webhook") { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        request.Headers.Add("Stripe-Signature", $"t={t},v1={signature}");
        // Sent on the client without a token: a signature is all that authenticates the request.
        return _program.Client.SendAsync(request);
    }

    [Fact]
    public async Task DashboardSubscriptionInvoicesAndReceipt()
    {
        // Shares the "Iron" gym with the checkout and payment-proof tests.
        var gym = await _program.Gym("Iron");
        var dashboard = await (await gym.Owner.GetAsync($"{Owner}/dashboard")).ReadData();
        // Comparing tuples checks all three fields at once and shows all of them when one differs.
        Assert.Equal(("Iron", 1, "Active"), (dashboard.GetProperty("gymName").GetString(), dashboard.GetProperty("branches").GetInt32(), dashboard.GetProperty("subscriptionStatus").GetString()));
        var subscription = await (await gym.Owner.GetAsync($"{Owner}/subscription")).ReadData();
        // Expects "professional" as the plan code and, with the fixture's Stripe settings,
        // isStripeConfigured true.
        Assert.Equal((gym.SubscriptionId, "professional", true), (subscription.GetProperty("subscriptionId").GetGuid(),
            subscription.GetProperty("planCode").GetString(), subscription.GetProperty("isStripeConfigured").GetBoolean()));
        Assert.Contains("members", subscription.GetProperty("featureFlags").EnumerateArray().Select(f => f.GetString()));

        // Provisioning issued the first invoice; its receipt is a printable page, for its own gym only.
        var invoice = (await (await gym.Owner.GetAsync($"{Owner}/invoices")).ReadData()).EnumerateArray().Single(i => i.GetProperty("notes").ValueKind == JsonValueKind.Null && i.GetProperty("stripeSessionId").ValueKind == JsonValueKind.Null);
        // The invoice above is chosen by null notes and null session id, which leaves out the
        // checkout invoices the checkout test adds to this gym. Single fails if that filter
        // matches more or fewer than one.
        var number = invoice.GetProperty("number").GetString()!;
        var receipt = await gym.Owner.GetAsync($"{Owner}/invoices/{invoice.GetProperty("id").GetGuid()}/receipt");
        Assert.Equal("text/html", receipt.Content.Headers.ContentType?.MediaType);
        Assert.Contains($"Receipt #{number}", await receipt.Content.ReadAsStringAsync());
        // An id that exists nowhere gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(gym.Owner.GetAsync($"{Owner}/invoices/{Guid.NewGuid()}/receipt")));
        var other = await _program.Gym("Forge");
        // Another gym's owner asking for this existing invoice also gets 404, so a foreign receipt
        // is indistinguishable from a missing one.
        Assert.Equal(HttpStatusCode.NotFound, await Status(other.Owner.GetAsync($"{Owner}/invoices/{invoice.GetProperty("id").GetGuid()}/receipt")));
    }

    [Fact]
    public async Task CheckoutStaysUnpaidUntilTheSignedWebhookPaysIt()
    {
        var gym = await _program.Gym("Iron");
        // Reads checkoutUrl without checking the status code, so a failed checkout surfaces as a
        // JSON property error here.
        async Task<string> Checkout() => (await (await gym.Owner.PostAsJsonAsync($"{Owner}/billing/checkout", new
            { subscriptionId = gym.SubscriptionId, successUrl = "https://portal.test/ok", cancelUrl = "https://portal.test/cancel" }))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("checkoutUrl").GetString()!;
        // Tuple elements are evaluated left to right, so first is created before second. Each call
        // is expected to open its own session and its own invoice.
        var (first, second) = (await Checkout(), await Checkout());
        // The URL comes from the Stubs base, which shows the program asked the configured API base
        // rather than a real Stripe host.
        Assert.StartsWith(_program.Stubs.BaseAddress + "stripe/checkout/cs_test_", first);
        // The session id is the last path segment: ".../stripe/checkout/cs_test_x" gives
        // "cs_test_x".
        var sessionId = first.Split('/')[^1];
        var invoices = (await (await gym.Owner.GetAsync($"{Owner}/invoices")).ReadData()).EnumerateArray().ToList();
        var invoice = invoices.Single(i => i.GetProperty("stripeSessionId").GetString() == sessionId);
        // The second checkout's invoice must exist beside the first one's.
        Assert.Contains(invoices, i => i.GetProperty("stripeSessionId").GetString() == second.Split('/')[^1]);
        // The subscription has no amount of its own: the plan's price, in the plan's currency.
        Assert.Equal(("Unpaid", "Stripe", 720m, "USD"), (invoice.GetProperty("status").GetString(), invoice.GetProperty("paymentSource").GetString(), invoice.GetProperty("amount").GetDecimal(), invoice.GetProperty("currency").GetString()));

        // The stand-in kept the session, open and unpaid, with the invoice in its metadata.
        using var stripe = new HttpClient { BaseAddress = _program.Stubs.BaseAddress };
        // Must equal the fixture's Stripe__SecretKey.
        stripe.DefaultRequestHeaders.Authorization = new("Bearer", "sk_test_gym_owner");
        var session = await stripe.GetFromJsonAsync<JsonElement>($"/v1/checkout/sessions/{sessionId}");
        Assert.Equal("unpaid", session.GetProperty("payment_status").GetString());
        // The session metadata carries the invoice id. The webhook event below copies this
        // metadata, which is how the payment finds its invoice.
        Assert.Equal(invoice.GetProperty("id").GetGuid(), session.GetProperty("metadata").GetProperty("invoiceId").GetGuid());

        // Without successUrl and cancelUrl the request is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/billing/checkout", new { subscriptionId = gym.SubscriptionId })));
        var other = await _program.Gym("Forge");
        // Another gym's owner can't check out this subscription; any error status passes.
        Assert.False((await other.Owner.PostAsJsonAsync($"{Owner}/billing/checkout", new { subscriptionId = gym.SubscriptionId, successUrl = "https://a/ok", cancelUrl = "https://a/no" })).IsSuccessStatusCode);

        // Captured before payment so the renewal can be checked as exactly 365 days later.
        var endsAt = (await (await gym.Owner.GetAsync($"{Owner}/subscription")).ReadData()).GetProperty("endsAt").GetDateTime();
        // Shaped like a Stripe event: @object escapes the C# keyword, api_version uses the Stripe
        // library's own ApiVersion, and payment_intent later becomes the payment request's
        // reference number.
        var completed = JsonSerializer.Serialize(new
        {
            id = "evt_test_1", @object = "event", api_version = Stripe.StripeConfiguration.ApiVersion, type = "checkout.session.completed",
            data = new { @object = new { id = sessionId, @object = "checkout.session", payment_intent = "pi_test_1", metadata = session.GetProperty("metadata") } },
        });
        // Signed with the wrong key: 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Webhook(completed, "whsec_wrong")));
        // No Stripe-Signature header at all: also 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(_program.Client.PostAsync("/cloud-api/stripe/webhook", new StringContent(completed))));
        // After both rejected posts the invoice must still be Unpaid.
        Assert.Equal("Unpaid", (await (await gym.Owner.GetAsync($"{Owner}/invoices")).ReadData()).EnumerateArray().Single(i => i.GetProperty("stripeSessionId").GetString() == sessionId).GetProperty("status").GetString());

        // Signed: the invoice is paid once, the subscription runs a year longer, an approved payment request records it.
        Assert.Equal(HttpStatusCode.OK, await Status(Webhook(completed, GymOwnerFixture.WebhookSecret)));
        // Sending the same signed event again still returns OK but must change nothing. The next
        // lines check one payment: exactly endsAt + 365 days, not + 730.
        Assert.Equal(HttpStatusCode.OK, await Status(Webhook(completed, GymOwnerFixture.WebhookSecret)));
        var paid = (await (await gym.Owner.GetAsync($"{Owner}/invoices")).ReadData()).EnumerateArray().Single(i => i.GetProperty("stripeSessionId").GetString() == sessionId);
        Assert.Equal("Paid", paid.GetProperty("status").GetString());
        Assert.Equal(endsAt.AddDays(365), (await (await gym.Owner.GetAsync($"{Owner}/subscription")).ReadData()).GetProperty("endsAt").GetDateTime());
        // Skips payment requests with a null invoiceId, such as proofs the payment-proof test
        // submits on this gym.
        var record = (await (await gym.Owner.GetAsync($"{Owner}/payment-requests")).ReadData()).EnumerateArray()
            .Single(p => p.GetProperty("invoiceId").ValueKind != JsonValueKind.Null && p.GetProperty("invoiceId").GetGuid() == paid.GetProperty("id").GetGuid());
        // The approved record keeps the event's payment_intent as its reference number.
        Assert.Equal(("Approved", "pi_test_1"), (record.GetProperty("status").GetString(), record.GetProperty("referenceNumber").GetString()));
        Assert.Contains($"Receipt #{paid.GetProperty("number").GetString()}", await gym.Owner.GetStringAsync($"{Owner}/invoices/{paid.GetProperty("id").GetGuid()}/receipt"));
    }

    [Fact]
    public async Task PaymentProofsGoToTheSuperAdminWhoseReviewNotifiesTheOwner()
    {
        var gym = await _program.Gym("Iron");
        // Submits one proof and returns the id of the new payment request.
        async Task<Guid> Submit(object body) => (await (await gym.Owner.PostAsJsonAsync($"{Owner}/payment-requests", body)).ReadData()).GetProperty("id").GetGuid();
        var bank = await Submit(new { amount = 720, currency = "IQD", method = "BankTransfer", referenceNumber = "TRX-778", proofUrl = "https://files.test/778.jpg", proofFileName = "778.jpg", proofContentType = "image/jpeg" });
        // referenceNumber and proofContentType are left out here, so they are optional.
        var cash = await Submit(new { amount = 150, currency = "USD", method = "Cash", proofUrl = "https://files.test/c.png", proofFileName = "c.png" });
        // A zero amount with no method or proof is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/payment-requests", new { amount = 0, currency = "USD" })));
        // Only Pending requests are kept, because the checkout test leaves an Approved one on this
        // gym.
        var mine = (await (await gym.Owner.GetAsync($"{Owner}/payment-requests")).ReadData()).EnumerateArray().Where(p => p.GetProperty("status").GetString() == "Pending").ToList();
        // Order() is applied because the listing order isn't asserted.
        Assert.Equal(["778.jpg", "c.png"], mine.Select(p => p.GetProperty("proofFileName").GetString()).Order());

        var admin = await _program.SuperAdmin();
        // Exactly two pending requests are expected for this gym: the two just submitted.
        Assert.Equal(2, (await (await admin.GetAsync($"/cloud-api/super-admin/payment-requests?gymId={gym.Id}&status=Pending")).ReadData()).GetArrayLength());
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/payment-requests/{bank}/review", new { approve = true, notes = "Received" })).ReadData();
        // One proof is approved and the other rejected, so each review should produce its own
        // notification.
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/payment-requests/{cash}/review", new { approve = false, notes = "Unreadable" })).ReadData();

        // Notifications: listed, marked read one by one, counted on the dashboard.
        var notifications = await (await gym.Owner.GetAsync($"{Owner}/notifications")).ReadData();
        // One notification per review, named by outcome; Order() sorts them because their order
        // isn't fixed.
        Assert.Equal(["payment_request.approved", "payment_request.rejected"], Strings(notifications, "kind").Order());
        var approved = notifications.EnumerateArray().Single(n => n.GetProperty("kind").GetString() == "payment_request.approved").GetProperty("id").GetGuid();
        // Marking a notification read returns true.
        Assert.True((await (await gym.Owner.PostAsync($"{Owner}/notifications/{approved}/read", null)).ReadData()).GetBoolean());
        // Once the approval is read, only the rejection is left unread.
        Assert.Equal(["payment_request.rejected"], Strings(await (await gym.Owner.GetAsync($"{Owner}/notifications?unreadOnly=true")).ReadData(), "kind"));
        // The dashboard's unread count agrees with the list: 1.
        Assert.Equal(1, (await (await gym.Owner.GetAsync($"{Owner}/dashboard")).ReadData()).GetProperty("unreadNotifications").GetInt32());
        // An unknown notification id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(gym.Owner.PostAsync($"{Owner}/notifications/{Guid.NewGuid()}/read", null)));
    }

    [Fact]
    public async Task MembersAreListedAndEditedBesideTheBranchFleetAndLogLists()
    {
        // Uses "Forge"; the discovery-profile test shares this gym but touches neither branches
        // nor members.
        var gym = await _program.Gym("Forge");
        var admin = await _program.SuperAdmin();
        // The gym's first branch, created at provisioning.
        var branch = (await (await gym.Owner.GetAsync($"{Owner}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        // A super admin adds a second branch, and the owner's list grows to two.
        await (await admin.PostAsJsonAsync("/cloud-api/super-admin/branches", new { gymId = gym.Id, name = "North" })).ReadData();
        Assert.Equal(2, (await (await gym.Owner.GetAsync($"{Owner}/branches")).ReadData()).GetArrayLength());

        // Members, attendance and access come from the device sync, which no endpoint of this build takes yet.
        var (ali, zainab) = (new CloudMember { GymId = gym.Id, BranchId = branch, FullName = "Ali Kareem", Status = "active" },
            new CloudMember { GymId = gym.Id, BranchId = branch, FullName = "Zainab Hadi", Status = "active" });
        // A short-lived context; it is disposed before the HTTP calls read the same rows through
        // the program.
        using (var db = _program.Database.Context())
        {
            db.CloudMembers.AddRange(ali, zainab);
            // The "in" log is two hours ago and the "out" log one hour ago; the attendance list
            // later must return them newest first, "out" then "in".
            db.CloudAttendanceLogs.AddRange(new CloudAttendanceLog { GymId = gym.Id, BranchId = branch, MemberId = ali.Id, At = DateTime.UtcNow.AddHours(-2), Direction = "in" },
                new CloudAttendanceLog { GymId = gym.Id, BranchId = branch, MemberId = ali.Id, At = DateTime.UtcNow.AddHours(-1), Direction = "out" });
            // The only access log, three hours old and denied.
            db.CloudAccessLogs.Add(new CloudAccessLog { GymId = gym.Id, BranchId = branch, At = DateTime.UtcNow.AddHours(-3), Outcome = "denied", Reason = "unknown card" });
            await db.SaveChangesAsync();
        }
        // Both members in this order; the gym has no other members.
        Assert.Equal(["Ali Kareem", "Zainab Hadi"], Strings(await (await gym.Owner.GetAsync($"{Owner}/members")).ReadData(), "fullName"));
        // With take=1&skip=1 only the second member of that order comes back.
        Assert.Equal(["Zainab Hadi"], Strings(await (await gym.Owner.GetAsync($"{Owner}/members?take=1&skip=1")).ReadData(), "fullName"));

        // The response carries the edited fields, including the new status.
        var edited = await (await gym.Owner.PutAsJsonAsync($"{Owner}/members/{ali.Id}", new { fullName = "Ali K. Jasim", phoneNumber = "+9647701111119", status = "frozen" })).ReadData();
        Assert.Equal(("Ali K. Jasim", "frozen"), (edited.GetProperty("fullName").GetString(), edited.GetProperty("status").GetString()));
        // An empty body is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync($"{Owner}/members/{ali.Id}", new { })));
        // An unknown member id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(gym.Owner.PutAsJsonAsync($"{Owner}/members/{Guid.NewGuid()}", new { fullName = "X" })));
        // The other gym's owner gets 404 for an existing member of this gym.
        Assert.Equal(HttpStatusCode.NotFound, await Status((await _program.Gym("Iron")).Owner.PutAsJsonAsync($"{Owner}/members/{zainab.Id}", new { fullName = "X" })));
        // Editing a member must queue exactly one "upsert" sync item for it; SingleAsync fails on
        // zero or on two.
        using (var db = _program.Database.Context())
            Assert.Equal("upsert", await db.SyncQueueItems.Where(s => s.TargetId == ali.Id && s.Resource == "member").Select(s => s.Operation).SingleAsync());
        // The edit is recorded in the audit log.
        Assert.Contains("member.edit", Strings(await (await gym.Owner.GetAsync($"{Owner}/audit-logs?take=10")).ReadData(), "action"));

        Assert.Equal(["out", "in"], Strings(await (await gym.Owner.GetAsync($"{Owner}/attendance")).ReadData(), "direction"));
        // since is the current time in round-trip format, and every log is older, so the list is
        // empty.
        Assert.Empty((await (await gym.Owner.GetAsync($"{Owner}/attendance?since={DateTime.UtcNow:O}")).ReadData()).EnumerateArray());
        Assert.Equal(["denied"], Strings(await (await gym.Owner.GetAsync($"{Owner}/access")).ReadData(), "outcome"));
        // These three lists are only checked to be JSON arrays; whether they are empty isn't
        // asserted.
        foreach (var list in new[] { "installations", "devices", "license-events" })
            Assert.Equal(JsonValueKind.Array, (await (await gym.Owner.GetAsync($"{Owner}/{list}")).ReadData()).ValueKind);
    }

    [Fact]
    public async Task OwnerUsersAreManagedWithTheirFeaturePermissions()
    {
        // The "Staff" gym is used only by this test, so its user list holds nothing else.
        var gym = await _program.Gym("Staff");
        var branch = (await (await gym.Owner.GetAsync($"{Owner}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        // Creates a user of the given role on the first branch and returns its id.
        async Task<Guid> Create(string email, string role) => (await (await gym.Owner.PostAsJsonAsync($"{Owner}/users",
            new { email, password = GymOwnerFixture.Password, fullName = role + " one", role, branchId = branch })).ReadData()).GetProperty("id").GetGuid();
        var desk = await Create("desk@staff.test", "Reception");
        var books = await Create("books@staff.test", "Accountant");
        // The SuperAdmin role can't be granted from the owner portal.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/users", new { email = "boss@staff.test", password = GymOwnerFixture.Password, fullName = "B", role = "SuperAdmin" })));
        // An email already in use is rejected, even with a different role.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/users", new { email = "desk@staff.test", password = GymOwnerFixture.Password, fullName = "D", role = "Viewer" })));
        // The provisioned GymOwner plus the two created users.
        Assert.Equal(["Accountant", "GymOwner", "Reception"], Strings(await (await gym.Owner.GetAsync($"{Owner}/users")).ReadData(), "role").Order());

        // The reception user becomes a BranchManager; the manager checks further down rely on
        // this.
        await (await gym.Owner.PutAsJsonAsync($"{Owner}/users/{desk}", new { fullName = "Rana", role = "BranchManager", branchId = branch, isActive = true })).ReadData();
        // Promotion to SuperAdmin is refused on update as well.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync($"{Owner}/users/{desk}", new { fullName = "Rana", role = "SuperAdmin", isActive = true })));
        // A branch id that doesn't exist is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync($"{Owner}/users/{desk}", new { fullName = "Rana", role = "Viewer", branchId = Guid.NewGuid(), isActive = true })));

        // Permissions are replaced whole, trimmed, lower-cased and once each.
        await (await gym.Owner.PutAsJsonAsync($"{Owner}/users/{desk}/permissions", new { features = new[] { "Members", " reports ", "members", "", "cash" } })).ReadData();
        // From ["Members", " reports ", "members", "", "cash"] the blank entry is dropped and the
        // two spellings of members merge, leaving cash, members, reports.
        Assert.Equal(["cash", "members", "reports"], Strings(await (await gym.Owner.GetAsync($"{Owner}/users/{desk}/permissions")).ReadData(), "feature"));
        // The PUT returns the new set, and the old set is gone: only "cash" remains.
        Assert.Equal(["cash"], Strings(await (await gym.Owner.PutAsJsonAsync($"{Owner}/users/{desk}/permissions", new { features = new[] { "cash" } })).ReadData(), "feature"));
        // An unknown user id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(gym.Owner.GetAsync($"{Owner}/users/{Guid.NewGuid()}/permissions")));

        // A branch manager reads permissions but grants nothing and makes no users; payouts are the owner's and accountant's.
        var manager = _program.Client.WithToken(await _program.Client.SignIn("desk@staff.test", GymOwnerFixture.Password));
        // This is the user promoted above, now a BranchManager, signed in with its own token.
        Assert.Equal(HttpStatusCode.OK, await Status(manager.GetAsync($"{Owner}/users/{desk}/permissions")));
        // The same manager may not write permissions.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(manager.PutAsJsonAsync($"{Owner}/users/{desk}/permissions", new { features = new[] { "all" } })));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(manager.PostAsJsonAsync($"{Owner}/users", new { email = "x@staff.test", password = GymOwnerFixture.Password, fullName = "X", role = "Viewer" })));
        // Payout analytics are refused to a branch manager.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(manager.GetAsync($"{Analytics}/payouts")));

        // Deleting deactivates; never oneself, never the last active owner.
        await (await gym.Owner.DeleteAsync($"{Owner}/users/{books}")).ReadData();
        // A deactivated user can no longer sign in.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(_program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email = "books@staff.test", password = GymOwnerFixture.Password })));
        // OwnerId is the signed-in owner, and an owner can't delete itself.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.DeleteAsync($"{Owner}/users/{gym.OwnerId}")));
        // A second owner is created so that deleting an owner other than oneself can be shown.
        var second = await Create("second@staff.test", "GymOwner");
        await (await gym.Owner.DeleteAsync($"{Owner}/users/{second}")).ReadData();
        // Deleting a user who is already deactivated gets 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(gym.Owner.DeleteAsync($"{Owner}/users/{second}")));
        // With the second owner inactive, demoting the only remaining active owner gets 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(gym.Owner.PutAsJsonAsync($"{Owner}/users/{gym.OwnerId}", new { fullName = "Owner", role = "Accountant", isActive = true })));
    }

    [Fact]
    public async Task ASuspendedGymKeepsOnlyItsBillingOpen()
    {
        // "Lapsed" is used only here, so suspending it doesn't affect other tests.
        var gym = await _program.Gym("Lapsed");
        var admin = await _program.SuperAdmin();
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/subscriptions/{gym.SubscriptionId}/suspend", new { reason = "unpaid" })).ReadData();
        Assert.Equal(HttpStatusCode.Forbidden, await Status(gym.Owner.GetAsync($"{Owner}/dashboard")));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(gym.Owner.GetAsync($"{Owner}/members")));
        // Even submitting a payment proof is refused while the gym is suspended.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/payment-requests", new { amount = 240, currency = "USD", method = "Cash" })));
        // The subscription stays readable and reports the suspension.
        Assert.Equal("Suspended", (await (await gym.Owner.GetAsync($"{Owner}/subscription")).ReadData()).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.OK, await Status(gym.Owner.GetAsync($"{Owner}/invoices")));
        // Checkout still works, so a suspended gym can pay.
        Assert.Equal(HttpStatusCode.OK, await Status(gym.Owner.PostAsJsonAsync($"{Owner}/billing/checkout", new { subscriptionId = gym.SubscriptionId, successUrl = "https://a/ok", cancelUrl = "https://a/no" })));
        // Reactivation restores the dashboard.
        await (await admin.PostAsync($"/cloud-api/super-admin/subscriptions/{gym.SubscriptionId}/reactivate", null)).ReadData();
        Assert.Equal(HttpStatusCode.OK, await Status(gym.Owner.GetAsync($"{Owner}/dashboard")));
    }

    [Fact]
    public async Task AnalyticsCountCheckInsCreditsAndPayoutsAndKeepPeakPricingInBounds()
    {
        // "Peak" is used only here, so the counts below see only this test's rows.
        var gym = await _program.Gym("Peak");
        var checkIn = DateTime.UtcNow.AddDays(-2);
        // Five days before the first of the current UTC month always falls in the previous month.
        var lastMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-5);
        // Check-ins and wallet movements come from devices and the credits network, not yet in this build.
        using (var db = _program.Database.Context())
        {
            // The wallet belongs to a random member id; only GymId links it to the analytics.
            var wallet = new CloudWallet { MemberId = Guid.NewGuid(), GymId = gym.Id };
            db.Wallets.Add(wallet);
            // Two check-ins and one check-out at the same time; only the two "in" logs are
            // expected in the heatmap.
            foreach (var direction in new[] { "in", "in", "out" })
                db.CloudAttendanceLogs.Add(new CloudAttendanceLog { GymId = gym.Id, At = checkIn, Direction = direction });
            // Two debits this month (10 + 15), one debit last month (30) and one credit (100). The
            // credit is expected to count nowhere.
            foreach (var (type, sign, credits, at) in new[] { (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, DateTime.UtcNow),
                (WalletTxnType.DayPass, WalletTxnDirection.Debit, 15L, DateTime.UtcNow), (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 30L, lastMonth),
                (WalletTxnType.RechargeApproved, WalletTxnDirection.Credit, 100L, DateTime.UtcNow) })
                db.WalletTransactions.Add(new CloudWalletTransaction { WalletId = wallet.Id, MemberId = wallet.MemberId, GymId = gym.Id, Type = type,
                    Direction = sign, Credits = credits, IdempotencyKey = Guid.NewGuid().ToString("N"), CreatedAt = at });
            await db.SaveChangesAsync();
        }

        // The heatmap is indexed by the server's local time, so the check-in is converted before
        // picking its row and column.
        var local = checkIn.ToLocalTime();
        var cells = (await (await gym.Owner.GetAsync($"{Analytics}/heatmap?weeks=1")).ReadData()).GetProperty("cells");
        // Rows are hours 0 to 23 and columns follow DayOfWeek order, where Sunday is 0.
        Assert.Equal(2, cells[local.Hour].GetProperty("counts")[(int)local.DayOfWeek].GetInt32());
        // The whole grid sums to 2: the "out" log adds nothing.
        Assert.Equal(2, cells.EnumerateArray().Sum(c => c.GetProperty("counts").EnumerateArray().Sum(n => n.GetInt32())));

        var summary = (await (await gym.Owner.GetAsync($"{Analytics}/credits-summary")).ReadData()).GetProperty("summary");
        // This month's debits are 10 + 15 = 25 across 2 entries; the 30 from last month and the
        // credit are left out, and 20 is the payout projected on those 25.
        Assert.Equal((25L, 2, 20L), (summary.GetProperty("totalCredits").GetInt64(), summary.GetProperty("entryCount").GetInt32(), summary.GetProperty("projectedPayoutCredits").GetInt64()));

        await (await gym.Owner.PutAsJsonAsync($"{Analytics}/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 40, priceMultiplier = 1.5 })).ReadData();
        // The second write replaces the first: threshold 25, multiplier 2.0.
        await (await gym.Owner.PutAsJsonAsync($"{Analytics}/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 25, priceMultiplier = 2.0 })).ReadData();
        // A multiplier of 7 is out of range.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync($"{Analytics}/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 25, priceMultiplier = 7 })));
        // A threshold of 0 is out of range.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync($"{Analytics}/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 0, priceMultiplier = 1.2 })));
        var peak = (await (await gym.Owner.GetAsync($"{Analytics}/credits-summary")).ReadData()).GetProperty("autoPeakPricing");
        // The rejected writes left the last accepted settings in place.
        Assert.Equal((25, 2.0m), (peak.GetProperty("occupancyThreshold").GetInt32(), peak.GetProperty("priceMultiplier").GetDecimal()));
        // Changing settings alone is expected to leave the pricing audit empty.
        Assert.Equal(0, (await (await gym.Owner.GetAsync($"{Analytics}/pricing-audit?take=500")).ReadData()).GetProperty("total").GetInt32());

        // Computing payouts closes last month for this gym.
        await (await (await _program.SuperAdmin()).PostAsync("/cloud-api/super-admin/earnings/payouts/compute", null)).ReadData();
        var payouts = await (await gym.Owner.GetAsync($"{Analytics}/payouts")).ReadData();
        // History holds one closed month: the 30 debited last month.
        Assert.Equal(30L, payouts.GetProperty("history").EnumerateArray().Single().GetProperty("creditsConsumed").GetInt64());
        // The current month shows this month's 25, still open.
        Assert.Equal(25L, payouts.GetProperty("currentMonth").GetProperty("creditsConsumed").GetInt64());
    }

    [Fact]
    public async Task OwnerWritesTheDiscoveryProfileButNotItsListing()
    {
        var gym = await _program.Gym("Forge");
        const string url = Owner + "/discovery-profile";
        // A super admin unlists the gym first, so the owner's attempt to list it can be seen to
        // have no effect.
        await (await (await _program.SuperAdmin()).PutAsJsonAsync($"/cloud-api/super-admin/gyms/{gym.Id}/profile", new { isPubliclyListed = false })).ReadData();
        var profile = await (await gym.Owner.PutAsJsonAsync(url, new { latitude = 33.31, longitude = 44.36, addressLine = "Karrada", categories = "crossfit, yoga,CrossFit", isPubliclyListed = true })).ReadData();
        // "crossfit, yoga,CrossFit" is stored as "crossfit,yoga": trimmed, lower-cased, with
        // duplicates dropped. isPubliclyListed stays false despite the owner's true.
        Assert.Equal(("crossfit,yoga", false), (profile.GetProperty("categories").GetString(), profile.GetProperty("isPubliclyListed").GetBoolean()));
        // A body with only a latitude is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync(url, new { latitude = 33.31 })));

        // The first photo is marked primary and its id is kept for the deletes below.
        var first = (await (await gym.Owner.PostAsJsonAsync(url + "/photos", new { url = "https://img.test/a.jpg", isPrimary = true })).ReadData()).GetProperty("id").GetGuid();
        await (await gym.Owner.PostAsJsonAsync(url + "/photos", new { url = "https://img.test/b.jpg" })).ReadData();
        // A photo URL that isn't a URL is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PostAsJsonAsync(url + "/photos", new { url = "not a url" })));
        // The other gym's owner gets 404 when deleting this gym's photo.
        Assert.Equal(HttpStatusCode.NotFound, await Status((await _program.Gym("Iron")).Owner.DeleteAsync($"{url}/photos/{first}")));
        await (await gym.Owner.DeleteAsync($"{url}/photos/{first}")).ReadData();
        // Deleting the same photo twice gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(gym.Owner.DeleteAsync($"{url}/photos/{first}")));

        // One open day and one closed day; a closed day needs no times.
        await (await gym.Owner.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 0, openLocal = "06:00", closeLocal = "23:00" }, new { dayOfWeek = 5, isClosed = true } })).ReadData();
        // "6am" isn't accepted as a time, so the whole hours write is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(gym.Owner.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 1, openLocal = "6am", closeLocal = "23:00" } })));
        var read = await (await gym.Owner.GetAsync(url)).ReadData();
        Assert.Equal(["https://img.test/b.jpg"], Strings(read.GetProperty("photos"), "url"));
        // Both days come back in this order, and the rejected write changed nothing.
        Assert.Equal([0, 5], read.GetProperty("hours").EnumerateArray().Select(h => h.GetProperty("dayOfWeek").GetInt32()));
        // The address from the first profile write is still there after the photo and hours
        // changes.
        Assert.Equal("Karrada", read.GetProperty("addressLine").GetString());
    }
}
