/*
 * Test helpers and xUnit tests for the credits network of the cloud API, all run over HTTP against
 * a started program. The extension methods provision named gyms once per fixture and cache them,
 * giving each an owner client and an activated device client; members and visits then reach the
 * cloud through that device's sync push. CreditsTests drives super-admin, owner, device and public
 * endpoints in sequence, reusing gyms by name, so rows written by one test stay visible to later
 * tests on the same fixture. OccupancyWorkerTests uses its own fixture and polls the public
 * pricing state until the background worker has acted.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CloudServer.Models.Entities;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// Gyms of the credits network for the tests: each provisioned by the super admin, with its signed-in owner and an
/// activated installation (members and visits reach the cloud through its sync push, as a gym's desk sends them).
/// </summary>
public static class CreditsNetwork
{
    /// <summary>
    /// One password shared by every provisioned owner, so the sign-in in NetworkGym can reuse the
    /// value given to ProvisionGym.
    /// </summary>
    public const string Password = "Owner!2026pass";
    /// <summary>
    /// Owner carries the owner's bearer token; Device carries the installation's license token,
    /// which the device endpoints read.
    /// </summary>
    public sealed record Gym(Guid Id, HttpClient Owner, HttpClient Device);
    /// <summary>
    /// Cache keyed weakly by fixture instance: each started program gets its own name-to-gym map,
    /// and the map goes away with the fixture. Values are tasks, so callers asking for the same
    /// name await one stored provisioning rather than creating a second gym.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, ConcurrentDictionary<string, Task<Gym>>> Gyms = new();

    /// <summary>One gym per name and started program (sign-in allows 10 a minute).</summary>
    public static Task<Gym> NetworkGym(this ProgramFixture program, string name) => Gyms.GetOrCreateValue(program).GetOrAdd(name, async n =>
    {
        // The super admin creates the gym and its activation code; the owner and device identities
        // below are derived from that gym.
        var admin = await program.SuperAdmin();
        // The email comes only from the name, so one name gives one owner account per program; for
        // example "Home" becomes credits-home followed by the test domain.
        var email = $"credits-{n.ToLowerInvariant()}@gym.test";
        // Only the gym id is kept; the other two tuple values are discarded.
        var (id, _, _) = await admin.ProvisionGym(n + " Gym", email, Password);
        // A one-time activation code for the new gym, which the anonymous client then exchanges
        // for a license token.
        var code = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/activation-codes", new { gymId = id })).ReadData()).GetProperty("code").GetString();
        // Activation is posted by the unauthenticated client, as a new installation would, with a
        // fingerprint made unique per gym name.
        var activated = await (await program.Client.PostAsJsonAsync("/cloud-api/device/activate", new { activationCode = code, machineFingerprintHash = "fp-" + n, label = "Reception" })).ReadData();
        // A fresh HttpClient instead of the shared program.Client, so the license header added
        // next stays on this gym's device calls only.
        var device = new HttpClient { BaseAddress = program.BaseAddress };
        device.DefaultRequestHeaders.Add("X-License-Token", activated.GetProperty("licenseToken").GetString());
        // Sign-in happens last, after provisioning and activation; WithToken yields the owner's
        // client from the shared base client.
        return new Gym(id, program.Client.WithToken(await program.Client.SignIn(email, Password)), device);
    });

    /// <summary>
    /// Sends one upsert of one entity through the device sync push and fails the test if the server
    /// reports an error for any item.
    /// </summary>
    private static async Task Push(Gym gym, string entityType, Guid id, object payload)
    {
        // The payload is serialized to a JSON string because the push item carries payloadJson as
        // text; the client timestamp is the current UTC time.
        var item = new { entityUuid = id, op = "upsert", clientUpdatedAt = DateTime.UtcNow, payloadJson = JsonSerializer.Serialize(payload) };
        var pushed = await (await gym.Device.PostAsJsonAsync("/cloud-api/device/sync/push", new { entityType, items = new[] { item } })).ReadData();
        // A successful item comes back with an explicit JSON null error, so any other value kind
        // (a string or a missing-field exception) fails here.
        Assert.All(pushed.GetProperty("results").EnumerateArray(), r => Assert.Equal(JsonValueKind.Null, r.GetProperty("error").ValueKind));
    }

    /// <summary>
    /// Creates a member at the gym through the device push and returns the client-chosen id, which
    /// later calls use as memberId.
    /// </summary>
    public static async Task<Guid> Member(this Gym gym, string fullName, string? phoneNumber = null)
    {
        var id = Guid.NewGuid();
        // Without a given number, a random one is formed: "07" plus nine digits from 100000000 to
        // 999999998, for example 07123456789, so members of different runs rarely clash on phone.
        await Push(gym, "Member", id, new { fullName, phoneNumber = phoneNumber ?? "07" + Random.Shared.NextInt64(100_000_000, 999_999_999) });
        return id;
    }

    /// <summary>
    /// Each visit is its own attendance record with a fresh id, so pushing count records yields
    /// count rows rather than one row updated count times.
    /// </summary>
    public static async Task Visits(this Gym gym, Guid memberId, int count, string direction = "in")
    {
        for (var i = 0; i < count; i++) await Push(gym, "attendance", Guid.NewGuid(), new { memberId, at = DateTime.UtcNow, direction, source = "desk" });
    }
}

/// <summary>
/// Credits network administration: the super admin's packages, wallets, service pricing, vouchers, recharge requests,
/// revenue, challenges and rewards; the gym owner's credits and network pricing; the public pricing state. No endpoint
/// of this build creates recharge requests (the member wallet is another area), so those rows are written directly.
/// </summary>
public class CreditsTests : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// Route prefix of the super-admin credits endpoints; owner routes use OwnerCredits and device
    /// or public routes are written out in full.
    /// </summary>
    private const string Admin = "/cloud-api/super-admin/credits";
    private const string OwnerCredits = "/cloud-api/owner/credits";
    private readonly ProgramFixture _program;
    public CreditsTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Appends the first eight hex characters of a new Guid, so codes and keys differ between runs
    /// against the same database, for example "PK-" becomes "PK-3f9a1c0b".
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Awaits the call and unwraps the response through ReadData; tests use it where the call is
    /// expected to succeed.
    /// </summary>
    private static async Task<JsonElement> Data(Task<HttpResponseMessage> call) => await (await call).ReadData();

    /// <summary>
    /// Returns the status and the body's message without checking success, so it also serves
    /// idempotent replays that answer 200 with a message. The body must be JSON with a message
    /// property, or parsing throws.
    /// </summary>
    private static async Task<(HttpStatusCode, string?)> Refused(Task<HttpResponseMessage> call)
    {
        var response = await call;
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
    }

    /// <summary>
    /// Projects each element's code property; GetProperty throws if an element has none, and a JSON
    /// null code becomes null.
    /// </summary>
    private static List<string?> Codes(JsonElement list) => list.EnumerateArray().Select(p => p.GetProperty("code").GetString()).ToList();

    /// <summary>
    /// A null direction leaves the default to the server, which the wallet test shows to be a
    /// credit; "debit" subtracts. The key lets a repeated call be recognised as already applied.
    /// </summary>
    private static Task<HttpResponseMessage> Adjust(HttpClient admin, Guid memberId, Guid homeGymId, long credits, string key, string? direction = null) =>
        admin.PostAsJsonAsync(Admin + "/wallets/adjust", new { memberId, homeGymId, credits, direction, idempotencyKey = key, reason = "test" });

    /// <summary>
    /// Reads a member's wallet by member id; an unknown member answers 404, as the wallet test
    /// checks.
    /// </summary>
    private static async Task<long> Balance(HttpClient admin, Guid memberId) =>
        (await Data(admin.GetAsync($"{Admin}/wallets/by-member/{memberId}"))).GetProperty("balanceCredits").GetInt64();

    /// <summary>Pending recharge requests of the member's wallet (written directly: no endpoint here creates them).</summary>
    private async Task<Guid[]> RechargeRequests(HttpClient admin, Guid memberId, params long[] credits)
    {
        // Needs an existing wallet, so every caller first runs an Adjust that creates it with the
        // member's home gym.
        var walletId = (await Data(admin.GetAsync($"{Admin}/wallets/by-member/{memberId}"))).GetProperty("id").GetGuid();
        // One row per credit amount with a cash payment and AmountIqd of credits times 100, for
        // example 40 credits gives 4000. No status is set, and the owner test later finds such
        // rows listed as Pending.
        var rows = credits.Select(c => new RechargeRequest { MemberId = memberId, WalletId = walletId, PaymentMethod = "cash", Credits = c, AmountIqd = c * 100 }).ToList();
        // A separate context disposed at the end of the method, so these rows are committed before
        // the API reads them.
        using var db = _program.Database.Context();
        db.RechargeRequests.AddRange(rows);
        await db.SaveChangesAsync();
        // Ids are read after the save and returned in the order of the credits arguments, so
        // callers can pick which request to approve or reject.
        return rows.Select(r => r.Id).ToArray();
    }

    [Fact]
    public async Task SuperAdminKeepsTheCreditPackageCatalogue()
    {
        var admin = await _program.SuperAdmin();
        var code = Unique("PK-");
        // totalCredits is credits plus bonusCredits: 100 + 10 = 110.
        var starter = await Data(admin.PostAsJsonAsync(Admin + "/packages", new { code, nameEn = "Starter", credits = 100, bonusCredits = 10, priceIqd = 10000 }));
        Assert.Equal(110, starter.GetProperty("totalCredits").GetInt64());
        var big = await Data(admin.PostAsJsonAsync(Admin + "/packages", new { code = code + "B", nameEn = "Big", credits = 500, priceIqd = 45000 }));
        // A second package with the same code is refused with 409 while the first remains.
        Assert.Equal((HttpStatusCode.Conflict, "Code already exists"), await Refused(admin.PostAsJsonAsync(Admin + "/packages", new { code, credits = 1, priceIqd = 1 })));
        // Zero credits is refused as a bad request; only the status is compared, not the message.
        Assert.Equal(HttpStatusCode.BadRequest, (await Refused(admin.PostAsJsonAsync(Admin + "/packages", new { code = Unique("Z"), credits = 0, priceIqd = 1 }))).Item1);

        // The update both renames the package and deactivates it; the response reflects all three
        // changed values.
        var updated = await Data(admin.PutAsJsonAsync($"{Admin}/packages/{big.GetProperty("id")}", new { nameEn = "Bigger", credits = 600, priceIqd = 50000, isActive = false }));
        Assert.Equal(("Bigger", 600L, false), (updated.GetProperty("nameEn").GetString(), updated.GetProperty("credits").GetInt64(), updated.GetProperty("isActive").GetBoolean()));
        // With includeInactive=false the deactivated package is hidden, while the plain listing
        // still includes it.
        Assert.DoesNotContain(code + "B", Codes(await Data(admin.GetAsync(Admin + "/packages?includeInactive=false"))));
        Assert.Contains(code + "B", Codes(await Data(admin.GetAsync(Admin + "/packages"))));

        // The first delete succeeds and the second answers 404, so a deleted package cannot be
        // found by id again.
        await Data(admin.DeleteAsync($"{Admin}/packages/{big.GetProperty("id")}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Admin}/packages/{big.GetProperty("id")}")).StatusCode);
        // After the delete the first package is still listed and the deleted one is gone from the
        // full listing.
        var all = Codes(await Data(admin.GetAsync(Admin + "/packages")));
        Assert.Contains(code, all);
        Assert.DoesNotContain(code + "B", all);
    }

    [Fact]
    public async Task WalletBalancesMoveByWhatWasAdjustedOrBoughtOncePerKey()
    {
        var admin = await _program.SuperAdmin();
        var home = await _program.NetworkGym("Home");
        var (sara, omar) = (await home.Member("Sara Ali"), await home.Member("Omar Hadi"));
        var key = Unique("adj-");
        // The wallet did not exist before; this credit creates it at the home gym with
        // balanceAfter 100.
        Assert.Equal(100, (await Data(Adjust(admin, sara, home.Id, 100, key))).GetProperty("balanceAfter").GetInt64());
        // Replaying the same key answers 200 with a message rather than a second credit, so the
        // balance stays 100.
        Assert.Equal((HttpStatusCode.OK, "Already applied (idempotent)"), await Refused(Adjust(admin, sara, home.Id, 100, key)));
        // A debit of 30 under a new key: 100 - 30 = 70.
        Assert.Equal(70, (await Data(Adjust(admin, sara, home.Id, 30, Unique("adj-"), "debit"))).GetProperty("balanceAfter").GetInt64());
        // Debiting 1000 from 70 is refused with 402, and the balance stays 70.
        Assert.Equal((HttpStatusCode.PaymentRequired, "Insufficient wallet balance"), await Refused(Adjust(admin, sara, home.Id, 1000, Unique("adj-"), "debit")));
        Assert.Equal((HttpStatusCode.BadRequest, "Credits must be positive"), await Refused(Adjust(admin, sara, home.Id, 0, Unique("adj-"))));
        // A whitespace-only key counts as missing.
        Assert.Equal((HttpStatusCode.BadRequest, "Idempotency key required"), await Refused(Adjust(admin, sara, home.Id, 5, " ")));

        // A purchase adds the package's credits and bonus; its payment reference counts once.
        var package = await Data(admin.PostAsJsonAsync(Admin + "/packages", new { code = Unique("W-"), credits = 100, bonusCredits = 10, priceIqd = 10000 }));
        // An anonymous object, so the with expressions below copy it with a new paymentReference;
        // replays must reuse the same reference.
        var purchase = new { packageId = package.GetProperty("id").GetGuid(), paymentMethod = "cash", paymentReference = Unique("R-") };
        var bought = await Data(admin.PostAsJsonAsync($"{Admin}/wallets/by-member/{sara}/purchase", purchase));
        Assert.Equal(("Completed", 110L), (bought.GetProperty("status").GetString(), bought.GetProperty("creditsAdded").GetInt64()));
        // Repeating the purchase with the same payment reference is reported as already applied.
        Assert.Equal("Already applied (idempotent)", (await Refused(admin.PostAsJsonAsync($"{Admin}/wallets/by-member/{sara}/purchase", purchase))).Item2);
        // 70 after the adjustments plus the package's 110 gives 180; the replay added nothing.
        Assert.Equal(180, await Balance(admin, sara));
        // The second member has no wallet yet, and a purchase cannot create one without a home
        // gym, even under a fresh reference.
        Assert.Equal((HttpStatusCode.BadRequest, "homeGymId is required for new wallets"), await Refused(admin.PostAsJsonAsync($"{Admin}/wallets/by-member/{omar}/purchase", purchase with { paymentReference = Unique("R-") })));
        // With homeGymId in the query string the purchase creates the wallet, so the second member
        // ends at 110.
        await Data(admin.PostAsJsonAsync($"{Admin}/wallets/by-member/{omar}/purchase?homeGymId={home.Id}", purchase with { paymentReference = Unique("R-") }));
        // A purchase body without paymentMethod is refused before the missing home gym is checked.
        Assert.Equal((HttpStatusCode.BadRequest, "PaymentMethod required (cash|fib|fastpay|sulaf|...)"), await Refused(admin.PostAsJsonAsync($"{Admin}/wallets/by-member/{omar}/purchase", new { purchase.packageId })));

        // Filtering by the home gym's id returns at least these two wallets; Contains is used
        // because the gym is shared with other tests.
        var wallets = (await Data(admin.GetAsync($"{Admin}/wallets?q={home.Id}"))).EnumerateArray().Select(w => (w.GetProperty("memberId").GetGuid(), w.GetProperty("balanceCredits").GetInt64())).ToList();
        Assert.Contains((sara, 180L), wallets);
        Assert.Contains((omar, 110L), wallets);
        var ledger = await Data(admin.GetAsync($"{Admin}/wallets/by-member/{sara}/transactions"));
        // The ledger lists entries newest first: purchase +110, debit -30, first credit +100; the
        // idempotent replays left no rows.
        Assert.Equal([110L, -30L, 100L], ledger.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("signedCredits").GetInt64()));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Admin}/wallets/by-member/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task SuperAdminServicePricingVouchersAndRechargeRequests()
    {
        var admin = await _program.SuperAdmin();
        var host = await _program.NetworkGym("Host");
        // Prices are set for a gym named in the query string; the host gym is shared with the
        // owner test by name.
        var sauna = await Data(admin.PostAsJsonAsync($"{Admin}/service-pricing?gymId={host.Id}", new { serviceCode = "sauna", nameEn = "Sauna", creditsPerSession = 15 }));
        var pool = await Data(admin.PostAsJsonAsync($"{Admin}/service-pricing?gymId={host.Id}", new { serviceCode = "pool", creditsPerSession = 20 }));
        // The service code is stored upper-case even though it was sent lower-case.
        Assert.Equal("SAUNA", sauna.GetProperty("serviceCode").GetString());
        Assert.Equal((HttpStatusCode.BadRequest, "ServiceCode is required"), await Refused(admin.PostAsJsonAsync($"{Admin}/service-pricing?gymId={host.Id}", new { creditsPerSession = 5 })));
        Assert.Equal((HttpStatusCode.BadRequest, "gymId is required"), await Refused(admin.PostAsJsonAsync($"{Admin}/service-pricing", new { serviceCode = "spa", creditsPerSession = 5 })));
        // The update changes price and name; a later update to 0 credits per session is refused
        // and leaves 18.
        await Data(admin.PutAsJsonAsync($"{Admin}/service-pricing/{sauna.GetProperty("id")}", new { nameEn = "Sauna+", creditsPerSession = 18 }));
        Assert.Equal((HttpStatusCode.BadRequest, "CreditsPerSession must be positive"), await Refused(admin.PutAsJsonAsync($"{Admin}/service-pricing/{sauna.GetProperty("id")}", new { creditsPerSession = 0 })));
        // Deleting twice gives 404 the second time, so after this only the sauna price remains for
        // the host.
        await Data(admin.DeleteAsync($"{Admin}/service-pricing/{pool.GetProperty("id")}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Admin}/service-pricing/{pool.GetProperty("id")}")).StatusCode);
        var prices = await Data(admin.GetAsync($"{Admin}/service-pricing?gymId={host.Id}"));
        // Exactly one price is expected, so this gym must hold no other service prices when the
        // test runs.
        Assert.Equal([("SAUNA", 18L)], prices.EnumerateArray().Select(p => (p.GetProperty("serviceCode").GetString(), p.GetProperty("creditsPerSession").GetInt64())));

        // Vouchers: codes are kept upper-case and unique whatever the case they are given in.
        var code = Unique("welcome");
        // Voucher codes are compared ignoring case, so the upper-case copy on the next lines is a
        // duplicate.
        var voucher = await Data(admin.PostAsJsonAsync(Admin + "/vouchers", new { code, credits = 50 }));
        await Data(admin.PostAsJsonAsync(Admin + "/vouchers", new { code = code + "b", credits = 200 }));
        Assert.Equal((HttpStatusCode.Conflict, "Voucher code already exists"), await Refused(admin.PostAsJsonAsync(Admin + "/vouchers", new { code = code.ToUpperInvariant(), credits = 5 })));
        Assert.Equal((HttpStatusCode.BadRequest, "Credits must be positive"), await Refused(admin.PostAsJsonAsync(Admin + "/vouchers", new { code = Unique("v"), credits = 0 })));
        // Other tests may add vouchers, so the listing only has to contain both upper-cased codes.
        Assert.Superset(new HashSet<string?> { code.ToUpperInvariant(), (code + "b").ToUpperInvariant() }, Codes(await Data(admin.GetAsync(Admin + "/vouchers"))).ToHashSet());
        await Data(admin.DeleteAsync($"{Admin}/vouchers/{voucher.GetProperty("id")}"));
        Assert.DoesNotContain(code.ToUpperInvariant(), Codes(await Data(admin.GetAsync(Admin + "/vouchers"))));

        // Recharge requests: an approval credits the wallet once; a reviewed request is not reviewed again.
        var member = await host.Member("Lina Karim");
        // Creates the wallet with 10 credits; RechargeRequests needs the wallet to exist.
        await Data(Adjust(admin, member, host.Id, 10, Unique("adj-")));
        // Two pending requests of 40 and 60 credits, in that order.
        var ids = await RechargeRequests(admin, member, 40, 60);
        var (approved, rejected) = (ids[0], ids[1]);
        // The body is a plain JSON string used as the review note.
        await Data(admin.PostAsJsonAsync($"{Admin}/recharge-requests/{approved}/approve", "paid at desk"));
        Assert.Equal((HttpStatusCode.BadRequest, "Request is already Completed"), await Refused(admin.PostAsJsonAsync($"{Admin}/recharge-requests/{approved}/approve", "again")));
        await Data(admin.PostAsJsonAsync($"{Admin}/recharge-requests/{rejected}/reject", "bounced"));
        // A rejected request cannot be approved later; the refusal names its current status.
        Assert.Equal((HttpStatusCode.BadRequest, "Request is already Rejected"), await Refused(admin.PostAsJsonAsync($"{Admin}/recharge-requests/{rejected}/approve", "")));
        // 10 from the adjustment plus the approved 40 gives 50; the rejected 60 and the repeated
        // approval add nothing.
        Assert.Equal(50, await Balance(admin, member));
        var reviewed = await Data(admin.GetAsync($"{Admin}/recharge-requests?status=rejected"));
        // The status filter matches "rejected" in lower case, and the rejection note is kept as
        // reviewNotes.
        Assert.Contains(reviewed.EnumerateArray(), r => r.GetProperty("id").GetGuid() == rejected && r.GetProperty("reviewNotes").GetString() == "bounced");
    }

    [Fact]
    public async Task NetworkPricingAndTheRevenueOfNetworkEntries()
    {
        var admin = await _program.SuperAdmin();
        var (home, host) = (await _program.NetworkGym("Home"), await _program.NetworkGym("Revenue"));
        // Read without ReadData because both the top-level message and the data object are
        // checked.
        var shell = await (await host.Owner.GetAsync("/cloud-api/owner/network/pricing")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(("No pricing configured yet", false), (shell.GetProperty("message").GetString(), shell.GetProperty("data").GetProperty("allowsNetworkAccess").GetBoolean()));
        // A payout percent above 100 is refused; the valid write that follows uses 75.
        Assert.Equal((HttpStatusCode.BadRequest, "HostPayoutPercent must be 0..100"), await Refused(host.Owner.PutAsJsonAsync("/cloud-api/owner/network/pricing", new { creditsPerEntry = 12, allowsNetworkAccess = true, hostPayoutPercent = 150 })));
        await Data(host.Owner.PutAsJsonAsync("/cloud-api/owner/network/pricing", new { creditsPerEntry = 12, allowsNetworkAccess = true, hostPayoutPercent = 75 }));
        Assert.Equal(12, (await Data(host.Owner.GetAsync("/cloud-api/owner/network/pricing"))).GetProperty("creditsPerEntry").GetInt64());

        // A member of another gym enters twice (one entry replayed) through the host's installation.
        var phone = "0790" + Random.Shared.Next(1_000_000, 9_999_999);
        // The visitor belongs to the home gym, and the phone number is what the host's device
        // presents as the credential.
        var visitor = await home.Member("Visiting Member", phone);
        // 100 credits cover the two entries of 12 and the peak entry of 20 below: 100 - 24 - 20 =
        // 56.
        await Data(Adjust(admin, visitor, home.Id, 100, Unique("adj-")));
        // Keys are made unique per visitor; the third repeats the second, so it is still allowed
        // but not charged again.
        foreach (var key in new[] { "e1", "e2", "e2" }.Select(k => k + visitor))
            Assert.True((await Data(host.Device.PostAsJsonAsync("/cloud-api/device/network-access", new { hostGymId = host.Id, credentialType = 1, credentialValue = phone, idempotencyKey = key }))).GetProperty("allowed").GetBoolean());
        var ledger = await Data(admin.GetAsync($"{Admin}/wallets/by-member/{visitor}/transactions"));
        // Only two NetworkAccess debits of 12 are found, which proves the replay of e2 charged
        // nothing.
        Assert.Equal([-12L, -12L], ledger.GetProperty("items").EnumerateArray().Where(t => t.GetProperty("type").GetString() == "NetworkAccess").Select(t => t.GetProperty("signedCredits").GetInt64()));

        var network = await Data(host.Owner.GetAsync("/cloud-api/owner/network/revenue?days=7"));
        // Two entries at 12 give 24 gross; the host keeps 75 percent, 18, and the platform 6.
        Assert.Equal((2, 24L, 18L, 6L), (network.GetProperty("entryCount").GetInt32(), network.GetProperty("grossCredits").GetInt64(), network.GetProperty("hostCutCredits").GetInt64(), network.GetProperty("platformCutCredits").GetInt64()));
        // The entries are counted for the host, so the home gym reports none.
        Assert.Equal(0, (await Data(home.Owner.GetAsync("/cloud-api/owner/network/revenue"))).GetProperty("entryCount").GetInt32());
        var platform = await Data(admin.GetAsync($"{Admin}/revenue?gymId={host.Id}"));
        // The platform view of the same gym reports the same split under other names: 75 percent,
        // 24 gross, 2 bookings, 18 and 6.
        Assert.Equal((75, 24L, 2, 18L, 6L), (platform.GetProperty("ownerPayoutPercent").GetInt32(), platform.GetProperty("grossCredits").GetInt64(),
            platform.GetProperty("bookingCount").GetInt32(), platform.GetProperty("ownerPayoutCredits").GetInt64(), platform.GetProperty("platformCutCredits").GetInt64()));
        // Every recent transaction of this host comes from the one visitor, whose name is included
        // in each row.
        Assert.All(platform.GetProperty("recent").GetProperty("items").EnumerateArray(), t => Assert.Equal("Visiting Member", t.GetProperty("memberName").GetString()));
        // The owner's token is refused on super-admin revenue with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Owner.GetAsync($"{Admin}/revenue")).StatusCode);

        // A peak window in the gym's local time (no timezone set: Baghdad, UTC+3) that the UTC clock is outside of.
        var local = DateTime.UtcNow.AddHours(3);
        // For example at 12:30 UTC the local time is 15:30, giving a window of 14:30 to 16:30:
        // inside it in local time but not in UTC, so a charge of 20 shows the window is read in
        // local time.
        await Data(host.Owner.PutAsJsonAsync("/cloud-api/owner/network/pricing", new { creditsPerEntry = 12, peakCreditsPerEntry = 20, peakStartLocal = local.AddHours(-1).ToString("HH:mm"), peakEndLocal = local.AddHours(1).ToString("HH:mm"), allowsNetworkAccess = true, hostPayoutPercent = 75 }));
        // A new idempotency key, so this entry is charged at the peak price of 20 instead of the
        // standard 12.
        Assert.Equal(20, (await Data(host.Device.PostAsJsonAsync("/cloud-api/device/network-access", new { hostGymId = host.Id, credentialType = 1, credentialValue = phone, idempotencyKey = "e3" + visitor }))).GetProperty("creditsCharged").GetInt64());
    }

    [Fact]
    public async Task ChallengesRewardSettingsAndTheMonthlyLeaderboard()
    {
        var admin = await _program.SuperAdmin();
        var (now, later) = (DateTime.UtcNow, DateTime.UtcNow.AddDays(30));
        // The first challenge gives no goalType, so it takes the server's default; it is updated
        // below.
        var ten = await Data(admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "عشر زيارات", titleEn = "Ten visits", targetCount = 10, startsAt = now, endsAt = later, rewardCredits = 50 }));
        var explorer = await Data(admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "مستكشف", titleEn = "Explorer", goalType = "UniqueGymVisits", targetCount = 3, startsAt = now, endsAt = later, rewardCredits = 80 }));
        // An end before the start is refused.
        Assert.Equal((HttpStatusCode.BadRequest, "EndsAt must be after StartsAt"), await Refused(admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "x", targetCount = 1, startsAt = later, endsAt = now })));
        Assert.Equal((HttpStatusCode.BadRequest, "TitleAr is required"), await Refused(admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleEn = "x", targetCount = 1, startsAt = now, endsAt = later })));
        var twelve = await Data(admin.PutAsJsonAsync($"/cloud-api/super-admin/challenges/{ten.GetProperty("id")}", new { titleAr = "اثنتا عشرة", titleEn = "Twelve visits", targetCount = 12, startsAt = now, endsAt = later, rewardCredits = 60 }));
        Assert.Equal(("Twelve visits", 12, 60L), (twelve.GetProperty("titleEn").GetString(), twelve.GetProperty("targetCount").GetInt32(), twelve.GetProperty("rewardCredits").GetInt64()));
        // Deleting the explorer challenge keeps it in the listing with status Cancelled, while an
        // unknown id answers 404.
        await Data(admin.DeleteAsync($"/cloud-api/super-admin/challenges/{explorer.GetProperty("id")}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/cloud-api/super-admin/challenges/{Guid.NewGuid()}")).StatusCode);
        var listed = (await Data(admin.GetAsync("/cloud-api/super-admin/challenges"))).EnumerateArray().ToDictionary(c => c.GetProperty("id").GetGuid(), c => c.GetProperty("status").GetString());
        // The updated challenge stays Active and the deleted one is listed as Cancelled.
        Assert.Equal(("Active", "Cancelled"), (listed[ten.GetProperty("id").GetGuid()], listed[explorer.GetProperty("id").GetGuid()]));
        // Nobody has joined the challenge, so its participant list is empty.
        Assert.Empty((await Data(admin.GetAsync($"/cloud-api/super-admin/challenges/{ten.GetProperty("id")}/participants"))).EnumerateArray());

        // Reward settings: the defaults until changed; a write changes only the fields it names.
        var defaults = await Data(admin.GetAsync("/cloud-api/super-admin/config/rewards"));
        // Holds only while the reward settings have not yet been changed in this program's
        // database; this test changes them just below.
        Assert.Equal((200L, 100L), (defaults.GetProperty("referrerBonusCredits").GetInt64(), defaults.GetProperty("refereeBonusCredits").GetInt64()));
        // Only two fields are sent; the response keeps the referee bonus at its previous 100.
        var changed = await Data(admin.PutAsJsonAsync("/cloud-api/super-admin/config/rewards", new { referrerBonusCredits = 250, leaderboardTop1Credits = 700 }));
        Assert.Equal((250L, 100L, 700L), (changed.GetProperty("referrerBonusCredits").GetInt64(), changed.GetProperty("refereeBonusCredits").GetInt64(), changed.GetProperty("leaderboardTop1Credits").GetInt64()));
        // Reading again returns the written 250, so the change is stored, not only echoed.
        Assert.Equal(250, (await Data(admin.GetAsync("/cloud-api/super-admin/config/rewards"))).GetProperty("referrerBonusCredits").GetInt64());

        // Leaderboard: members ranked by this month's visits across the network.
        var gym = await _program.NetworkGym("Leaders");
        var (busy, light) = (await gym.Member("Busy Bee"), await gym.Member("Light Walker"));
        // Six check-ins for the first member and one for the second; the second also gets three
        // check-outs.
        await gym.Visits(busy, 6);
        await gym.Visits(light, 1);
        await gym.Visits(light, 3, "out"); // check-outs are no visits
        var board = await Data(admin.GetAsync("/cloud-api/super-admin/leaderboard/monthly"));
        var entries = board.GetProperty("entries").EnumerateArray().Select(e => (e.GetProperty("displayName").GetString(), e.GetProperty("visitCount").GetInt32(), e.GetProperty("rank").GetInt32())).ToList();
        var (top, low) = (entries.Single(e => e.Item1 == "Busy Bee"), entries.Single(e => e.Item1 == "Light Walker"));
        // Counts are 6 and 1, and a lower rank number means a higher place, so the busier member
        // must rank first.
        Assert.Equal((6, 1, true), (top.Item2, low.Item2, top.Item3 < low.Item3));
        // The board covers the current UTC month.
        Assert.Equal(DateTime.UtcNow.Month, board.GetProperty("month").GetInt32());
        // The leaderboard is reserved to the super admin; an owner gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Owner.GetAsync("/cloud-api/super-admin/leaderboard/monthly")).StatusCode);
    }

    [Fact]
    public async Task GymOwnerCreditsSettingsPricesVouchersAndRechargeRequests()
    {
        var admin = await _program.SuperAdmin();
        var (gym, other) = (await _program.NetworkGym("Owner"), await _program.NetworkGym("Host"));
        var settings = await Data(gym.Owner.GetAsync(OwnerCredits + "/settings"));
        // A gym starts Traditional with no pricing object.
        Assert.Equal(("Traditional", JsonValueKind.Null), (settings.GetProperty("gymType").GetString(), settings.GetProperty("pricing").ValueKind));
        // The gym type is accepted in lower case and reported as Hybrid below; the later home
        // access on credits follows this change.
        await Data(gym.Owner.PutAsJsonAsync(OwnerCredits + "/gym-type", new { gymType = "hybrid" }));
        Assert.Equal((HttpStatusCode.BadRequest, "Invalid GymType. Valid values: Traditional, Hybrid"), await Refused(gym.Owner.PutAsJsonAsync(OwnerCredits + "/gym-type", new { gymType = "Bogus" })));
        // Peak 15 credits between 17:00 and 21:00 Baghdad time, standard 10, owner keeping 70
        // percent.
        await Data(gym.Owner.PutAsJsonAsync(OwnerCredits + "/pricing", new { creditsPerEntry = 10, peakCreditsPerEntry = 15, peakStartLocal = "17:00", peakEndLocal = "21:00", allowsNetworkAccess = true, hostPayoutPercent = 70, timezone = "Asia/Baghdad" }));
        // A negative peak price is refused, so the stored pricing is still the one written above.
        Assert.Equal((HttpStatusCode.BadRequest, "PeakCreditsPerEntry must be >= 0"), await Refused(gym.Owner.PutAsJsonAsync(OwnerCredits + "/pricing", new { creditsPerEntry = 10, peakCreditsPerEntry = -5 })));
        settings = await Data(gym.Owner.GetAsync(OwnerCredits + "/settings"));
        Assert.Equal(("Hybrid", 10L, 70), (settings.GetProperty("gymType").GetString(), settings.GetProperty("pricing").GetProperty("creditsPerEntry").GetInt64(), settings.GetProperty("pricing").GetProperty("hostPayoutPercent").GetInt32()));
        // STARTER_50 is listed for the owner without this test creating it.
        Assert.Contains("STARTER_50", Codes(await Data(gym.Owner.GetAsync(OwnerCredits + "/packages"))));

        // Service prices: the gym's own, each kept by the gym that set it.
        var pt = await Data(gym.Owner.PostAsJsonAsync(OwnerCredits + "/service-pricing", new { serviceCode = "pt", nameEn = "Personal training", creditsPerSession = 40 }));
        await Data(gym.Owner.PostAsJsonAsync(OwnerCredits + "/service-pricing", new { serviceCode = "massage", creditsPerSession = 25 }));
        Assert.Equal((HttpStatusCode.BadRequest, "ServiceCode is required"), await Refused(gym.Owner.PostAsJsonAsync(OwnerCredits + "/service-pricing", new { creditsPerSession = 5 })));
        await Data(gym.Owner.PutAsJsonAsync($"{OwnerCredits}/service-pricing/{pt.GetProperty("id")}", new { nameEn = "PT session", creditsPerSession = 45 }));
        // Another gym's owner gets 404 for this price, not 403, and the price stays at 45.
        Assert.Equal(HttpStatusCode.NotFound, (await other.Owner.PutAsJsonAsync($"{OwnerCredits}/service-pricing/{pt.GetProperty("id")}", new { creditsPerSession = 1 })).StatusCode);
        // The listing is in code order, MASSAGE before PT, with the updated 45.
        Assert.Equal([("MASSAGE", 25L), ("PT", 45L)], (await Data(gym.Owner.GetAsync(OwnerCredits + "/service-pricing"))).EnumerateArray().Select(p => (p.GetProperty("serviceCode").GetString(), p.GetProperty("creditsPerSession").GetInt64())));
        await Data(gym.Owner.DeleteAsync($"{OwnerCredits}/service-pricing/{pt.GetProperty("id")}"));
        // After deleting PT only MASSAGE is left.
        Assert.Equal(["MASSAGE"], (await Data(gym.Owner.GetAsync(OwnerCredits + "/service-pricing"))).EnumerateArray().Select(p => p.GetProperty("serviceCode").GetString()));

        // Vouchers: the gym lists and deletes its own.
        var code = Unique("hg");
        var voucher = await Data(gym.Owner.PostAsJsonAsync(OwnerCredits + "/vouchers", new { code, credits = 10 }));
        await Data(gym.Owner.PostAsJsonAsync(OwnerCredits + "/vouchers", new { code = code + "x", credits = 20 }));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(OwnerCredits + "/vouchers", new { code, credits = 5 })).StatusCode);
        // The owner sees only the gym's own two vouchers, not the super admin's.
        Assert.Equal(2, (await Data(gym.Owner.GetAsync(OwnerCredits + "/vouchers"))).GetArrayLength());
        // Another gym cannot delete this voucher and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await other.Owner.DeleteAsync($"{OwnerCredits}/vouchers/{voucher.GetProperty("id")}")).StatusCode);
        await Data(gym.Owner.DeleteAsync($"{OwnerCredits}/vouchers/{voucher.GetProperty("id")}"));
        Assert.Equal([(code + "x").ToUpperInvariant()], Codes(await Data(gym.Owner.GetAsync(OwnerCredits + "/vouchers"))));

        // Recharge requests of the gym's members: approved once into the wallet, or rejected; another gym cannot act.
        var phone = "0791" + Random.Shared.Next(1_000_000, 9_999_999);
        var member = await gym.Member("Desk Member", phone);
        // Creates the wallet with 10 credits so recharge requests can reference it.
        await Data(Adjust(admin, member, gym.Id, 10, Unique("adj-")));
        // Requests of 25 and 35; the first is approved and the second rejected below.
        var ids = await RechargeRequests(admin, member, 25, 35);
        Assert.Equal(HttpStatusCode.NotFound, (await other.Owner.PostAsJsonAsync($"{OwnerCredits}/recharge-requests/{ids[0]}/approve", "not mine")).StatusCode);
        // Both new requests are listed for this gym as Pending.
        Assert.Equal(2, (await Data(gym.Owner.GetAsync(OwnerCredits + "/recharge-requests?status=Pending"))).GetArrayLength());
        await Data(gym.Owner.PostAsJsonAsync($"{OwnerCredits}/recharge-requests/{ids[0]}/approve", "cash received"));
        Assert.Equal((HttpStatusCode.BadRequest, "Request is already Completed"), await Refused(gym.Owner.PostAsJsonAsync($"{OwnerCredits}/recharge-requests/{ids[0]}/approve", "again")));
        await Data(gym.Owner.PostAsJsonAsync($"{OwnerCredits}/recharge-requests/{ids[1]}/reject", "no payment"));
        // 10 plus the approved 25 gives 35; the rejected 35 added nothing.
        Assert.Equal(35, await Balance(admin, member));
        // The member enters the hybrid home gym on credits: the gym's revenue counts that entry.
        var entry = await Data(gym.Device.PostAsJsonAsync("/cloud-api/device/home-access", new { credentialValue = phone, idempotencyKey = Unique("home-") }));
        var revenue = await Data(gym.Owner.GetAsync(OwnerCredits + "/revenue"));
        // walletCreditsCredited counts only the approved 25; one access is counted, and total
        // revenue equals that entry's charge.
        Assert.Equal((25L, 70, 1, entry.GetProperty("creditsCharged").GetInt64()), (revenue.GetProperty("walletCreditsCredited").GetInt64(), revenue.GetProperty("hostPayoutPercent").GetInt32(),
            revenue.GetProperty("accessCount").GetInt32(), revenue.GetProperty("totalRevenueCredits").GetInt64()));
    }

    [Fact]
    public async Task PublicPricingStateFollowsTheOwnersPeakWindow()
    {
        var gym = await _program.NetworkGym("Public");
        // The pricing state is public, so it is read with the unauthenticated client.
        async Task<JsonElement> State(Guid id) => await Data(_program.Client.GetAsync($"/cloud-api/gyms/{id}/pricing-state"));
        // Sets standard 10 and peak 15 in UTC, with start and end hours offset from now and
        // minutes fixed at 00 by the quoted literal in the format.
        Task Window(int fromHours, int toHours) => Data(gym.Owner.PutAsJsonAsync(OwnerCredits + "/pricing", new
        {
            creditsPerEntry = 10, peakCreditsPerEntry = 15, allowsNetworkAccess = true, timezone = "UTC",
            peakStartLocal = DateTime.UtcNow.AddHours(fromHours).ToString("HH':00'"), peakEndLocal = DateTime.UtcNow.AddHours(toHours).ToString("HH':00'"),
        }));

        // For example at 10:40 UTC the window is 09:00 to 12:00, which contains now, so the price
        // is 15 from the time window.
        await Window(-1, 2);
        var peak = await State(gym.Id);
        Assert.Equal((true, "time-window", 10L, 15L), (peak.GetProperty("isPeak").GetBoolean(), peak.GetProperty("source").GetString(), peak.GetProperty("standardCredits").GetInt64(), peak.GetProperty("currentCredits").GetInt64()));
        // A window across midnight that has begun ends tomorrow, not earlier today.
        await Window(-1, -2);
        var overnight = await State(gym.Id);
        Assert.True(overnight.GetProperty("isPeak").GetBoolean());
        Assert.True(overnight.GetProperty("peakEndsAt").GetDateTime() > DateTime.UtcNow);
        // A window from 12:00 to 13:00 has not begun at 10:40, so the standard 10 applies with
        // source none.
        await Window(2, 3);
        var calm = await State(gym.Id);
        Assert.Equal((false, "none", 10L), (calm.GetProperty("isPeak").GetBoolean(), calm.GetProperty("source").GetString(), calm.GetProperty("currentCredits").GetInt64()));

        var packages = Codes(await Data(_program.Client.GetAsync($"/cloud-api/gyms/{gym.Id}/credit-packages")));
        // The public package list equals the owner's list, in the same order.
        Assert.Equal(Codes(await Data(gym.Owner.GetAsync(OwnerCredits + "/packages"))), packages);
        // Unknown gym ids answer 404 on both public routes.
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync($"/cloud-api/gyms/{Guid.NewGuid()}/pricing-state")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync($"/cloud-api/gyms/{Guid.NewGuid()}/credit-packages")).StatusCode);
    }
}

/// <summary>The occupancy worker on its own program: its first pass (two minutes after the start) raises the price of a gym at its threshold, the next lifts it once turned off.</summary>
public class OccupancyWorkerTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture _program;
    public OccupancyWorkerTests(ProgramFixture program) => _program = program;

    [Fact]
    public async Task AGymAtItsOccupancyThresholdGetsThePeakOverride()
    {
        // This class has its own fixture, so the worker's first pass is measured from this
        // program's start.
        var (busy, quiet) = (await _program.NetworkGym("Busy"), await _program.NetworkGym("Quiet"));
        foreach (var gym in new[] { busy, quiet })
            await (await gym.Owner.PutAsJsonAsync("/cloud-api/owner/credits/pricing", new { creditsPerEntry = 10, allowsNetworkAccess = true })).ReadData();
        // Two check-ins reach the busy gym's threshold of 2; the quiet gym's threshold of 5 is not
        // reached by one.
        await (await busy.Owner.PutAsJsonAsync("/cloud-api/gym-admin/analytics/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 2, priceMultiplier = 2.0 })).ReadData();
        await (await quiet.Owner.PutAsJsonAsync("/cloud-api/gym-admin/analytics/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 5, priceMultiplier = 1.5 })).ReadData();
        // A threshold of 0 is refused, and the quiet gym keeps its threshold of 5.
        Assert.Equal(HttpStatusCode.BadRequest, (await quiet.Owner.PutAsJsonAsync("/cloud-api/gym-admin/analytics/auto-peak-pricing", new { isEnabled = true, occupancyThreshold = 0, priceMultiplier = 1.5 })).StatusCode);
        await busy.Visits(await busy.Member("In One"), 1);
        await busy.Visits(await busy.Member("In Two"), 1);
        await quiet.Visits(await quiet.Member("Alone"), 1);

        // Public pricing state, unwrapped through ReadData.
        async Task<JsonElement> State(Guid id) => await (await _program.Client.GetAsync($"/cloud-api/gyms/{id}/pricing-state")).ReadData();
        // Up to 150 seconds, polling every two seconds, to cover the worker's first pass; on
        // timeout the loop ends and the assertions below report the failure.
        var deadline = DateTime.UtcNow.AddSeconds(150);
        while (DateTime.UtcNow < deadline && !(await State(busy.Id)).GetProperty("isPeak").GetBoolean())
            await Task.Delay(2000);
        var surged = await State(busy.Id);
        // The occupancy override doubles the standard price: 10 × 2.0 = 20.
        Assert.Equal(("occupancy", 2.0m, 20L), (surged.GetProperty("source").GetString(), surged.GetProperty("multiplier").GetDecimal(), surged.GetProperty("currentCredits").GetInt64()));
        Assert.False((await State(quiet.Id)).GetProperty("isPeak").GetBoolean());
        var summary = await (await busy.Owner.GetAsync("/cloud-api/gym-admin/analytics/credits-summary")).ReadData();
        // The summary records the occupancy of 2 at which the override began.
        Assert.Equal(2, summary.GetProperty("peakOverride").GetProperty("occupancyAtActivation").GetInt32());

        // Turned off, the override is lifted at the next pass.
        await (await busy.Owner.PutAsJsonAsync("/cloud-api/gym-admin/analytics/auto-peak-pricing", new { isEnabled = false, occupancyThreshold = 2, priceMultiplier = 2.0 })).ReadData();
        // A second wait of up to 150 seconds for the next pass after turning the rule off.
        deadline = DateTime.UtcNow.AddSeconds(150);
        while (DateTime.UtcNow < deadline && (await State(busy.Id)).GetProperty("isPeak").GetBoolean())
            await Task.Delay(2000);
        var ended = await State(busy.Id);
        // Once lifted, the price is back to the standard 10.
        Assert.Equal((false, 10L), (ended.GetProperty("isPeak").GetBoolean(), ended.GetProperty("currentCredits").GetInt64()));
    }
}
