/*
 * Drives the member-facing cloud API end to end over HTTP: signing in by exchanging a gym's local
 * session for a cloud token, the credits wallet, rewards, reviews and public gym discovery. Each
 * test builds its own gyms and members through the fixture's helpers, so the tests do not depend
 * on each other's data. Members and visits reach the cloud through device sync calls. A member
 * client is obtained by asking the stub for a local session and exchanging it at
 * /member/auth/exchange. RewardsWorkerTests instead waits for the background rewards pass, and
 * then reads its ledger entries and challenge progress.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace CloudServer.Tests;

/// <summary>The program with the GymServer stand-in (stubs/) behind the member exchange, and the development member token on.</summary>
public sealed class MemberAppProgram : StubbedProgram
{
    /// <summary>
    /// The gym-server URL points at the stubs host, so the exchange endpoint checks local sessions
    /// against the stub. The flag enables the /dev-token endpoint used in the sign-in test and by
    /// RewardsWorkerTests.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["GYM_SERVER_URL"] = Stubs.Url,
        ["CLOUD_DEV_TOKEN_ENABLED"] = "true",
    };
}

/// <summary>
/// The member app: sign-in (a gym's local session exchanged for a cloud member token), the credits wallet, rewards,
/// reviews of visited gyms and the public discovery of gyms. Members and their visits reach the cloud through the gym
/// installation's sync push (<see cref="CreditsNetwork"/>).
/// </summary>
public class MemberAppTests : IClassFixture<MemberAppProgram>
{
    /// <summary>
    /// Route prefixes shared by the sign-in and wallet calls below.
    /// </summary>
    private const string Auth = "/cloud-api/member/auth";
    private const string Wallet = "/cloud-api/member/wallet";
    private readonly MemberAppProgram _program;
    public MemberAppTests(MemberAppProgram program) => _program = program;

    /// <summary>
    /// Appends the first 8 hex digits of a fresh GUID in "N" format, so Unique("dp-") yields an
    /// 11-character key that differs on every run against the shared database.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Awaits the request, then hands the response to ReadData, which yields the JSON data that the
    /// tests inspect.
    /// </summary>
    private static async Task<JsonElement> Data(Task<HttpResponseMessage> call) => await (await call).ReadData();

    /// <summary>
    /// Used for refusals: it returns the status code together with the body's "message" string.
    /// </summary>
    private static async Task<(HttpStatusCode, string?)> Refused(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        // An empty body gives a null message. A non-empty body without a "message" property makes
        // GetProperty throw, which fails the test.
        return (response.StatusCode, body.Length == 0 ? null : JsonDocument.Parse(body).RootElement.GetProperty("message").GetString());
    }

    /// <summary>The member's session at the gym (GymServer stand-in), then the exchange for a cloud member token.</summary>
    private async Task<HttpResponseMessage> Exchange(Guid memberId)
    {
        // The stub issues a local session token for the given member id. The null-forgiving
        // operator assumes that the stub always returns a "token" property.
        var local = (await (await _program.Stubs.Client.PostAsJsonAsync("/gymserver-stub/member-sessions", new { memberId })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        // The local token travels as the bearer token, and the exchange takes no body.
        return await _program.Client.WithToken(local).PostAsync(Auth + "/exchange", null);
    }

    /// <summary>
    /// Builds a client that carries the cloud member token returned by the exchange. Each call
    /// creates a separate client for that member.
    /// </summary>
    private async Task<HttpClient> SignIn(Guid memberId) =>
        _program.Client.WithToken((await Data(Exchange(memberId))).GetProperty("token").GetString()!);

    [Fact]
    public async Task MemberSignsInByExchangingTheGymSession()
    {
        var gym = await _program.NetworkGym("Home");
        var (sara, omar) = (await gym.Member("Sara Ali"), await gym.Member("Omar Hadi"));
        // The exchange answers with the member id and the home gym, that is, the gym where the
        // member was created.
        var exchanged = await Data(Exchange(sara));
        Assert.Equal((sara, gym.Id), (exchanged.GetProperty("memberId").GetGuid(), exchanged.GetProperty("homeGymId").GetGuid()));
        // Both members sign in separately, which checks that /me resolves each token to its own
        // member and gym rather than to the first one exchanged.
        foreach (var (id, name) in new[] { (sara, "Sara Ali"), (omar, "Omar Hadi") })
        {
            var me = await Data((await SignIn(id)).GetAsync(Auth + "/me"));
            Assert.Equal((id, name, gym.Id), (me.GetProperty("id").GetGuid(), me.GetProperty("fullName").GetString(), me.GetProperty("gymId").GetGuid()));
        }

        // Three different refusals follow: a token that is not a local session, no token at all,
        // and a genuine stub session for a member id that was never pushed to the cloud (409
        // rather than 401).
        Assert.Equal((HttpStatusCode.Unauthorized, "Invalid local member session"), await Refused(_program.Client.WithToken("not-a-session").PostAsync(Auth + "/exchange", null)));
        Assert.Equal((HttpStatusCode.Unauthorized, "Local member token required"), await Refused(_program.Client.PostAsync(Auth + "/exchange", null)));
        Assert.Equal((HttpStatusCode.Conflict, "Member has not synced to cloud yet"), await Refused(Exchange(Guid.NewGuid())));
        var banned = Guid.NewGuid();
        // The banned member is pushed straight through device sync. The payload is itself a JSON
        // string nested inside the sync item.
        var item = new { entityUuid = banned, op = "upsert", clientUpdatedAt = DateTime.UtcNow, payloadJson = JsonSerializer.Serialize(new { fullName = "Banned Bob", status = "Banned" }) };
        await Data(gym.Device.PostAsJsonAsync("/cloud-api/device/sync/push", new { entityType = "Member", items = new[] { item } }));
        // A member known to the cloud but marked Banned is refused with 403 at exchange time.
        Assert.Equal(HttpStatusCode.Forbidden, (await Exchange(banned)).StatusCode);
        // An owner's token is a valid token of the wrong kind, so it gets 403. The following
        // request has no token at all and gets 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Owner.GetAsync(Auth + "/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync(Auth + "/me")).StatusCode);

        // The development token (Development and CLOUD_DEV_TOKEN_ENABLED only): a synced member, or a stub on request.
        var dev = await Data(_program.Client.PostAsJsonAsync(Auth + "/dev-token", new { memberId = omar }));
        // The dev token works like an exchanged token against /me.
        var me2 = await Data(_program.Client.WithToken(dev.GetProperty("token").GetString()!).GetAsync(Auth + "/me"));
        Assert.Equal(omar, me2.GetProperty("id").GetGuid());
        // A member id that was never synced gets 404 from /dev-token when no stub is requested in
        // the body.
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.PostAsJsonAsync(Auth + "/dev-token", new { memberId = Guid.NewGuid() })).StatusCode);
    }

    [Fact]
    public async Task WalletPurchasesWaitForApprovalAndDayPassesChargeOnce()
    {
        var (home, partner) = (await _program.NetworkGym("Home"), await _program.NetworkGym("Partner"));
        // The partner charges 12 credits per entry and 30 credits for a day pass. The assertions
        // at the day-pass and compute-cost steps rely on these numbers. The home gym gets no
        // pricing, so it offers no day passes.
        await Data(partner.Owner.PutAsJsonAsync("/cloud-api/owner/network/pricing", new { creditsPerEntry = 12, dayPassCredits = 30, allowsNetworkAccess = true, hostPayoutPercent = 75 }));
        var (sara, omar) = (await home.Member("Sara Wallet"), await home.Member("Omar Wallet"));
        var (saraApp, omarApp) = (await SignIn(sara), await SignIn(omar));
        // A newly signed-in member's wallet reads 0.
        Assert.Equal(0, (await Data(saraApp.GetAsync(Wallet + "/balance"))).GetProperty("balanceCredits").GetInt64());

        // The package list is public and needs no token. The test assumes that it has at least two
        // packages.
        var packages = (await Data(_program.Client.GetAsync(Wallet + "/packages"))).EnumerateArray().ToList();
        var (small, large) = (packages[0], packages[1]);
        // The second purchase request repeats this reference and must get back the same request
        // id. The reference makes a purchase idempotent, and the unique value keeps runs apart.
        var reference = Unique("FIB-");
        var pending = await Data(saraApp.PostAsJsonAsync(Wallet + "/purchase", new { packageId = small.GetProperty("id"), paymentMethod = "fib", paymentReference = reference }));
        // A purchase only records a Pending request for the package's total credits. Nothing is
        // credited until the platform approves it.
        Assert.Equal(("Pending", small.GetProperty("totalCredits").GetInt64()), (pending.GetProperty("status").GetString(), pending.GetProperty("credits").GetInt64()));
        Assert.Equal(pending.GetProperty("id").GetGuid(), (await Data(saraApp.PostAsJsonAsync(Wallet + "/purchase", new { packageId = small.GetProperty("id"), paymentMethod = "fib", paymentReference = reference }))).GetProperty("id").GetGuid());
        // A cash request without a reference. It stays Pending for the whole test.
        await Data(saraApp.PostAsJsonAsync(Wallet + "/purchase", new { packageId = large.GetProperty("id"), paymentMethod = "cash" }));
        Assert.Equal((HttpStatusCode.BadRequest, "PaymentMethod required (cash|fib|fastpay|sulaf|...)"), await Refused(saraApp.PostAsJsonAsync(Wallet + "/purchase", new { packageId = small.GetProperty("id") })));
        Assert.Equal((HttpStatusCode.NotFound, "Package not found"), await Refused(saraApp.PostAsJsonAsync(Wallet + "/purchase", new { packageId = Guid.NewGuid(), paymentMethod = "cash" })));
        // Both requests are still pending, so the balance stays 0.
        Assert.Equal(0, (await Data(saraApp.GetAsync(Wallet + "/balance"))).GetProperty("balanceCredits").GetInt64());
        // Two requests appear, not three, because the repeated FIB purchase returned the existing
        // one.
        Assert.Equal(["Pending", "Pending"], (await Data(saraApp.GetAsync(Wallet + "/recharge/pending"))).EnumerateArray().Select(r => r.GetProperty("status").GetString()));

        // Approved by the platform: credited once; the other request still waits.
        await Data((await _program.SuperAdmin()).PostAsJsonAsync($"/cloud-api/super-admin/credits/recharge-requests/{pending.GetProperty("id")}/approve", "paid"));
        // After approval, the balance equals the small package's credits. For example, with 100
        // credits the day pass below leaves 70.
        var balance = small.GetProperty("totalCredits").GetInt64();
        Assert.Equal(balance, (await Data(saraApp.GetAsync(Wallet + "/balance"))).GetProperty("balanceCredits").GetInt64());
        // Order() sorts the statuses, because the endpoint's order is not what is checked here.
        // Only the approved request moved to Completed.
        Assert.Equal(["Completed", "Pending"], (await Data(saraApp.GetAsync(Wallet + "/recharge/pending"))).EnumerateArray().Select(r => r.GetProperty("status").GetString()).Order());

        // A day pass at the partner gym: charged once per key; refused where none is offered or the balance is short.
        var key = Unique("dp-");
        // The first day pass at the partner gym. The repeat on the next line uses the same key.
        var pass = await Data(saraApp.PostAsJsonAsync(Wallet + "/daypass", new { gymId = partner.Id, idempotencyKey = key }));
        Assert.Equal(pass.GetProperty("id").GetGuid(), (await Data(saraApp.PostAsJsonAsync(Wallet + "/daypass", new { gymId = partner.Id, idempotencyKey = key }))).GetProperty("id").GetGuid());
        // The repeated key returned the same pass, and the balance dropped by 30 only once.
        Assert.Equal(balance - 30, (await Data(saraApp.GetAsync(Wallet + "/balance"))).GetProperty("balanceCredits").GetInt64());
        Assert.Equal([partner.Id], (await Data(saraApp.GetAsync(Wallet + "/daypasses/active"))).EnumerateArray().Select(p => p.GetProperty("gymId").GetGuid()));
        // This request fails on the home gym's missing day-pass offer, and no credits are taken.
        Assert.Equal((HttpStatusCode.BadRequest, "This gym does not offer day passes"), await Refused(saraApp.PostAsJsonAsync(Wallet + "/daypass", new { gymId = home.Id })));
        // The second member has a zero balance. Reusing the first member's key is not treated as a
        // replay, so the request reaches the balance check and is refused.
        Assert.Equal((HttpStatusCode.Conflict, "Insufficient wallet balance"), await Refused(omarApp.PostAsJsonAsync(Wallet + "/daypass", new { gymId = partner.Id, idempotencyKey = key }))); // another member's key buys nothing
        var ledger = await Data(saraApp.GetAsync(Wallet + "/transactions"));
        // The expected order puts the newer day pass (-30) before the recharge (+balance). Signed
        // credits carry the direction of each entry.
        Assert.Equal([("DayPass", -30L), ("Recharge", balance)], ledger.GetProperty("items").EnumerateArray().Select(t => (t.GetProperty("type").GetString(), t.GetProperty("signedCredits").GetInt64())));

        var cost = await Data(saraApp.PostAsJsonAsync(Wallet + "/compute-cost", new { gymId = partner.Id }));
        // The quote is one entry at creditsPerEntry (12), not the day-pass price, and the
        // remaining balance covers it.
        Assert.Equal((12L, true), (cost.GetProperty("totalCredits").GetInt64(), cost.GetProperty("hasSufficientBalance").GetBoolean()));
        Assert.Equal((HttpStatusCode.BadRequest, "GymId is required"), await Refused(saraApp.PostAsJsonAsync(Wallet + "/compute-cost", new { })));

        // Gate decisions the home gym's installation sent about the member.
        var at = DateTime.UtcNow;
        // Two gate decisions for the first member are sent: granted now and denied one minute
        // earlier. Each is wrapped as an upsert sync item with its own entity id and a serialized
        // payload, and sent through the outbox endpoint.
        var access = new[] { new { memberId = sara, at, outcome = "granted", reason = (string?)null }, new { memberId = sara, at = at.AddMinutes(-1), outcome = "denied", reason = (string?)"expired" } }
            .Select(a => new { entityUuid = Guid.NewGuid(), op = "upsert", clientUpdatedAt = at, payloadJson = JsonSerializer.Serialize(a) });
        await Data(home.Device.PostAsJsonAsync("/cloud-api/device/sync/outbox", new { entityType = "Access", items = access }));
        // The history lists the newer grant first and names the gym. "Home Gym" is the name that
        // NetworkGym("Home") gives that gym.
        Assert.Equal([("granted", "Home Gym"), ("denied", "Home Gym")], (await Data(saraApp.GetAsync(Wallet + "/access-history"))).EnumerateArray().Select(l => (l.GetProperty("outcome").GetString(), l.GetProperty("gymName").GetString())));
        // The second member sees none of the first member's gate decisions.
        Assert.Empty((await Data(omarApp.GetAsync(Wallet + "/access-history"))).EnumerateArray());
        // A wallet endpoint refuses an owner token with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await home.Owner.GetAsync(Wallet + "/balance")).StatusCode);
    }

    [Fact]
    public async Task RewardsAchievementsChallengesReferralsLeaderboardHealthAndPreferences()
    {
        var (gym, partner) = (await _program.NetworkGym("Home"), await _program.NetworkGym("Partner"));
        // A random 11-character number starting with "07". NextInt64's upper bound is exclusive,
        // so the suffix always has 9 digits. The partner gym's device later identifies the member
        // by this value.
        var phone = "07" + Random.Shared.NextInt64(100_000_000, 999_999_999);
        var (sara, omar) = (await gym.Member("Sara Rewards", phone), await gym.Member("Omar Rewards"));
        // One visit at the home gym. The monthly leaderboard check below counts it.
        await gym.Visits(sara, 1);
        var (saraApp, omarApp) = (await SignIn(sara), await SignIn(omar));
        // Achievements: a network entry at a partner gym starts the rewards pass in the background.
        var admin = await _program.SuperAdmin();
        // A 100-credit adjustment so that the 12-credit network entry at the partner gym can be
        // paid.
        await Data(admin.PostAsJsonAsync("/cloud-api/super-admin/credits/wallets/adjust", new { memberId = sara, homeGymId = gym.Id, credits = 100, idempotencyKey = Unique("adj-"), reason = "test" }));
        await Data(partner.Owner.PutAsJsonAsync("/cloud-api/owner/network/pricing", new { creditsPerEntry = 12, dayPassCredits = 30, allowsNetworkAccess = true, hostPayoutPercent = 75 }));
        // The partner's device admits the member by phone at the partner gym. This network entry
        // is what starts the background rewards pass.
        var entry = await Data(partner.Device.PostAsJsonAsync("/cloud-api/device/network-access", new { hostGymId = partner.Id, credentialType = 1, credentialValue = phone, idempotencyKey = Unique("na-") }));
        Assert.True(entry.GetProperty("allowed").GetBoolean());
        // True once the achievement list holds an unlocked FirstVisit item.
        static bool FirstVisit(JsonElement list) => list.GetProperty("items").EnumerateArray().Any(a => a.GetProperty("type").GetString() == "FirstVisit" && a.GetProperty("unlocked").GetBoolean());
        // Polls every 200 ms. The loop checks the condition first, and the body's assertion fails
        // the test once 15 seconds have passed without the unlock.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !FirstVisit(await Data(saraApp.GetAsync("/cloud-api/member/achievements"))); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, "FirstVisit was not unlocked");
        // The second member made no entry, so none of their achievements are unlocked.
        Assert.DoesNotContain((await Data(omarApp.GetAsync("/cloud-api/member/achievements"))).GetProperty("items").EnumerateArray(), a => a.GetProperty("unlocked").GetBoolean());

        var (now, later) = (DateTime.UtcNow, DateTime.UtcNow.AddDays(20));
        // The challenge is active from now for 20 days. The unique English title keeps runs apart.
        var challenge = (await Data(admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "عشر زيارات", titleEn = Unique("Ten "), targetCount = 10, startsAt = now, endsAt = later, rewardCredits = 50 }))).GetProperty("id").GetGuid();
        // Joining twice must succeed both times. The participant check below proves that the
        // second join added no row.
        for (var i = 0; i < 2; i++) await Data(saraApp.PostAsync($"/cloud-api/member/challenges/{challenge}/join", null));
        Assert.Equal((HttpStatusCode.NotFound, "Challenge not found or not active"), await Refused(saraApp.PostAsync($"/cloud-api/member/challenges/{Guid.NewGuid()}/join", null)));
        // Single throws if the challenge is missing from the "active" list or appears twice, so it
        // also checks that the challenge is listed exactly once.
        bool Joined(JsonElement list) => list.GetProperty("active").EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == challenge).GetProperty("isJoined").GetBoolean();
        Assert.True(Joined(await Data(saraApp.GetAsync("/cloud-api/member/challenges"))));
        Assert.False(Joined(await Data(omarApp.GetAsync("/cloud-api/member/challenges"))));
        Assert.Single((await Data(admin.GetAsync($"/cloud-api/super-admin/challenges/{challenge}/participants"))).EnumerateArray());

        // Referrals: a member's own code is refused, an unknown one too, and a member is referred once.
        var code = (await Data(saraApp.GetAsync("/cloud-api/member/referrals"))).GetProperty("code").GetString()!;
        // A second read returns the same code, so the code is created once and then kept.
        Assert.Equal(code, (await Data(saraApp.GetAsync("/cloud-api/member/referrals"))).GetProperty("code").GetString());
        Assert.Equal((HttpStatusCode.BadRequest, "You cannot apply your own referral code"), await Refused(saraApp.PostAsJsonAsync("/cloud-api/member/referrals/apply", new { code })));
        Assert.Equal((HttpStatusCode.NotFound, "Referral code not found"), await Refused(omarApp.PostAsJsonAsync("/cloud-api/member/referrals/apply", new { code = "NOPE0000" })));
        // The lowercased code is accepted, so codes match regardless of case.
        await Data(omarApp.PostAsJsonAsync("/cloud-api/member/referrals/apply", new { code = code.ToLowerInvariant() }));
        Assert.Equal((HttpStatusCode.Conflict, "You have already applied a referral code"), await Refused(omarApp.PostAsJsonAsync("/cloud-api/member/referrals/apply", new { code })));
        // The referral from the second member counts once, and the refused attempts count nothing.
        Assert.Equal(1, (await Data(saraApp.GetAsync("/cloud-api/member/referrals"))).GetProperty("timesUsed").GetInt32());

        // The monthly leaderboard, open to anyone; a member sees their own rank.
        var open = await Data(_program.Client.GetAsync("/cloud-api/leaderboard/monthly"));
        // Without a token there is no current member, so the rank is JSON null.
        Assert.Equal(JsonValueKind.Null, open.GetProperty("currentMemberRank").ValueKind);
        var mine = await Data(saraApp.GetAsync("/cloud-api/member/leaderboard/monthly"));
        // The count of 2 is the home visit from Visits plus the network entry at the partner gym.
        Assert.Equal(2, mine.GetProperty("currentMemberVisits").GetInt32());
        Assert.Contains(mine.GetProperty("entries").EnumerateArray(), e => e.GetProperty("isCurrentMember").GetBoolean() && e.GetProperty("displayName").GetString() == "Sara Rewards");

        // Weekly steps: one snapshot per week, replaced by a later report of that week.
        await Data(saraApp.PostAsJsonAsync("/cloud-api/member/health/report", new { weekStartDate = "2026-12-06", stepCount = 42000, source = "health-connect" }));
        // The same week, given as a UTC midnight timestamp, replaces the earlier 42000 with 50000.
        // The source can be left out.
        await Data(saraApp.PostAsJsonAsync("/cloud-api/member/health/report", new { weekStartDate = "2026-12-06T00:00:00Z", stepCount = 50000 }));
        await Data(omarApp.PostAsJsonAsync("/cloud-api/member/health/report", new { weekStartDate = "2026-11-29", stepCount = 7000 }));
        // An unparseable week start is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await saraApp.PostAsJsonAsync("/cloud-api/member/health/report", new { weekStartDate = "not-a-date" })).StatusCode);
        // Reads the database directly to prove that one snapshot per member remains. The rows are
        // ordered by steps, descending, so the expected order is 50000 then 7000.
        using (var db = _program.Database.Context())
            Assert.Equal([(sara, 50000L), (omar, 7000L)], db.MemberHealthSnapshots.Where(s => s.MemberId == sara || s.MemberId == omar).OrderByDescending(s => s.StepCount).Select(s => new { s.MemberId, s.StepCount }).AsEnumerable().Select(s => (s.MemberId, s.StepCount)));

        static (bool, bool) Prefs(JsonElement p) => (p.GetProperty("leaderboardOptIn").GetBoolean(), p.GetProperty("activityRewardsOptIn").GetBoolean());
        // Only leaderboardOptIn is sent. activityRewardsOptIn keeps its value of true, so the
        // update is partial.
        Assert.Equal((false, true), Prefs(await Data(saraApp.PutAsJsonAsync("/cloud-api/member/rewards/preferences", new { leaderboardOptIn = false }))));
        Assert.Equal((false, true), Prefs(await Data(saraApp.GetAsync("/cloud-api/member/rewards/preferences"))));
        // A member who never set preferences gets both flags true.
        Assert.Equal((true, true), Prefs(await Data(omarApp.GetAsync("/cloud-api/member/rewards/preferences"))));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync("/cloud-api/member/rewards/preferences")).StatusCode);
    }

    [Fact]
    public async Task MembersReviewGymsTheyVisitedAndDiscoveryShowsWhatOwnersPublished()
    {
        var (home, partner) = (await _program.NetworkGym("Home"), await _program.NetworkGym("Partner"));
        var (sara, omar) = (await home.Member("Sara Review"), await home.Member("Omar Review"));
        // Visits at both gyms, so the first member may review either one. The second member has no
        // visits.
        await home.Visits(sara, 1);
        await partner.Visits(sara, 1);
        var (saraApp, omarApp) = (await SignIn(sara), await SignIn(omar));
        string Reviews(Guid gymId) => $"/cloud-api/member/gyms/{gymId}/reviews";

        var first = await Data(saraApp.PostAsJsonAsync(Reviews(partner.Id), new { comment = "Clean and friendly" }));
        await Data(saraApp.PostAsJsonAsync(Reviews(home.Id), new { comment = "My home gym" }));
        // A second review of the same gym returns the first review's id, so each member keeps one
        // review per gym, updated in place.
        var again = await Data(saraApp.PostAsJsonAsync(Reviews(partner.Id), new { comment = "Clean, friendly, busy at 6pm" }));
        Assert.Equal((first.GetProperty("id").GetGuid(), "Sara Review"), (again.GetProperty("id").GetGuid(), again.GetProperty("authorName").GetString()));
        // Having no visit at the gym is refused with 403, even though the member is signed in.
        Assert.Equal((HttpStatusCode.Forbidden, "Only a member who visited the gym may review it"), await Refused(omarApp.PostAsJsonAsync(Reviews(partner.Id), new { comment = "never been" })));
        Assert.Equal(HttpStatusCode.BadRequest, (await saraApp.PostAsJsonAsync(Reviews(partner.Id), new { })).StatusCode);
        Assert.Equal((HttpStatusCode.NotFound, "Gym not found"), await Refused(saraApp.PostAsJsonAsync(Reviews(Guid.NewGuid()), new { comment = "x" })));
        // An owner token cannot post member reviews.
        Assert.Equal(HttpStatusCode.Forbidden, (await partner.Owner.PostAsJsonAsync(Reviews(partner.Id), new { comment = "x" })).StatusCode);
        // Public discovery shows the updated text, not the first one.
        Assert.Contains("Clean, friendly, busy at 6pm", (await Data(_program.Client.GetAsync($"/cloud-api/discovery/gyms/{partner.Id}/reviews"))).EnumerateArray().Select(r => r.GetProperty("comment").GetString()));

        // Discovery follows what the owners publish: the profile, its categories, place and hours.
        var category = Unique("yoga");
        // Categories are a comma-separated string. The unique category makes the category filter
        // below match only this gym.
        await Data(partner.Owner.PutAsJsonAsync("/cloud-api/owner/discovery-profile", new { latitude = 33.31, longitude = 44.36, addressLine = "Karrada St", genderPolicy = "Mixed", categories = $"crossfit, {category}", shortDescriptionEn = "Partner gym in Karrada" }));
        // Two rows of opening hours. The closed day carries empty times.
        await Data(partner.Owner.PutAsJsonAsync("/cloud-api/owner/discovery-profile/hours", new[] { new { dayOfWeek = 0, openLocal = "06:00", closeLocal = "22:00", isClosed = false }, new { dayOfWeek = 5, openLocal = "", closeLocal = "", isClosed = true } }));
        // The home gym lies about 3 degrees of latitude north of the search point, which is over
        // 300 km away and well outside the 50 km radius.
        await Data(home.Owner.PutAsJsonAsync("/cloud-api/owner/discovery-profile", new { latitude = 36.19, longitude = 44.01, genderPolicy = "Mixed", categories = "boxing" }));
        // The category filter returns exactly the partner gym.
        Assert.Equal([partner.Id], (await Data(_program.Client.GetAsync($"/cloud-api/discovery/gyms?category={category}"))).EnumerateArray().Select(g => g.GetProperty("id").GetGuid()));
        var near = (await Data(_program.Client.GetAsync("/cloud-api/discovery/gyms?lat=33.3&lng=44.4&radiusKm=50"))).EnumerateArray().Select(g => g.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(partner.Id, near);
        Assert.DoesNotContain(home.Id, near);
        // A latitude without a longitude is refused before any search is made.
        Assert.Equal((HttpStatusCode.BadRequest, "lat and lng go together, within -90..90 and -180..180"), await Refused(_program.Client.GetAsync("/cloud-api/discovery/gyms?lat=33.3")));

        var profile = await Data(_program.Client.GetAsync($"/cloud-api/discovery/gyms/{partner.Id}"));
        // Two hours rows and one review. The review count is 1 because the second post replaced
        // the first review.
        Assert.Equal(("Karrada St", "Partner gym in Karrada", 2, 1), (profile.GetProperty("addressLine").GetString(), profile.GetProperty("shortDescriptionEn").GetString(),
            profile.GetProperty("hours").GetArrayLength(), profile.GetProperty("reviewCount").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync($"/cloud-api/discovery/gyms/{Guid.NewGuid()}")).StatusCode);
    }
}

/// <summary>The member rewards jobs on their own program: the first daily pass (a minute after the start) moves challenge progress and pays last week's steps.</summary>
public class RewardsWorkerTests(MemberAppProgram program) : IClassFixture<MemberAppProgram>
{
    [Fact]
    public async Task TheDailyPassCompletesChallengesAndPaysLastWeeksActivity()
    {
        // The members, visits and challenges are all created before the first pass, which runs a
        // minute after the program starts.
        var gym = await program.NetworkGym("Home");
        var (sara, omar) = (await gym.Member("Sara Steps"), await gym.Member("Omar Steps"));
        await gym.Visits(sara, 2);
        await gym.Visits(omar, 1);
        // A check-out row is recorded, but progress below shows that it does not count as a visit.
        await gym.Visits(omar, 1, "out"); // a check-out is no visit
        var admin = await program.SuperAdmin();
        // Target 2, started yesterday. Only the first member's two visits reach the target.
        var challenge = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "زيارتان", titleEn = "Two visits", targetCount = 2, startsAt = DateTime.UtcNow.AddDays(-1), endsAt = DateTime.UtcNow.AddDays(20), rewardCredits = 50 })).ReadData()).GetProperty("id").GetGuid();
        // Members sign in with the dev token here rather than through the exchange.
        async Task<HttpClient> App(Guid member) => program.Client.WithToken((await (await program.Client.PostAsJsonAsync("/cloud-api/member/auth/dev-token", new { memberId = member })).ReadData()).GetProperty("token").GetString()!);
        var (saraApp, omarApp) = (await App(sara), await App(omar));
        foreach (var app in new[] { saraApp, omarApp }) await (await app.PostAsync($"/cloud-api/member/challenges/{challenge}/join", null)).ReadData();
        // A challenge that ends before the pass: its progress is counted first, so Omar's one visit still earns it.
        var lastDay = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/challenges", new { titleAr = "زيارة", titleEn = "One visit", targetCount = 1, startsAt = DateTime.UtcNow.AddDays(-1), endsAt = DateTime.UtcNow.AddSeconds(10), rewardCredits = 30 })).ReadData()).GetProperty("id").GetGuid();
        // The second member joins the one-visit challenge, which ends seconds later.
        await (await omarApp.PostAsync($"/cloud-api/member/challenges/{lastDay}/join", null)).ReadData();
        // (DayOfWeek + 6) % 7 is the number of days since Monday (Sunday gives 6, Monday gives 0).
        // Going back 7 more days gives last week's Monday. For example, on a Wednesday: (3 + 6) %
        // 7 = 2, so the date goes back 9 days.
        var lastMonday = DateTime.UtcNow.Date.AddDays(-(((int)DateTime.UtcNow.DayOfWeek + 6) % 7) - 7);
        await (await saraApp.PostAsJsonAsync("/cloud-api/member/health/report", new { weekStartDate = lastMonday.ToString("yyyy-MM-dd"), stepCount = 5400 })).ReadData();

        // The pass evaluates challenges, then pays last week's 5,400 steps at the default 10 credits per 1,000.
        async Task<List<(string?, long)>> Ledger(HttpClient app)
        {
            // Transactions return 404 for a member without a wallet, and the function reads that
            // as an empty ledger.
            var response = await app.GetAsync("/cloud-api/member/wallet/transactions"); // no wallet until credited
            return response.StatusCode == HttpStatusCode.NotFound ? [] : (await response.ReadData())
                .GetProperty("items").EnumerateArray().Select(t => (t.GetProperty("type").GetString(), t.GetProperty("signedCredits").GetInt64())).ToList();
        }
        // Polls once a second for up to 100 seconds until the first member's ledger has any entry,
        // which shows that the pass has run.
        for (var deadline = DateTime.UtcNow.AddSeconds(100); (await Ledger(saraApp)).Count == 0; await Task.Delay(1000))
            Assert.True(DateTime.UtcNow < deadline, "no rewards pass ran");
        // Exactly one entry: 5,400 steps counted as 5 whole thousands times 10 gives 50 credits,
        // not 54.
        Assert.Equal([("ActivityReward", 50L)], await Ledger(saraApp));
        // The second member's single visit met the one-visit challenge, and its 30 credits are the
        // only entry.
        Assert.Equal([("ChallengeReward", 30L)], await Ledger(omarApp));
        var participants = (await (await admin.GetAsync($"/cloud-api/super-admin/challenges/{challenge}/participants")).ReadData())
            .EnumerateArray().ToDictionary(p => p.GetProperty("memberId").GetGuid(), p => (p.GetProperty("status").GetString(), p.GetProperty("progress").GetInt32()));
        // Progress is 2 for the first member, who is Completed, and 1 for the second member, whose
        // check-out did not count, so they stay InProgress.
        Assert.Equal([("Completed", 2), ("InProgress", 1)], [participants[sara], participants[omar]]);
    }
}
