using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>The program with the CAccess gate stand-in (stubs/CAccessStub.cs) over HTTPS: its origin allowed, its certificate trusted.</summary>
public sealed class CAccessFixture : ProgramFixture, IAsyncLifetime
{
    private readonly string _certificate = Path.Combine(Path.GetTempPath(), $"caccess-{Guid.NewGuid():N}.pem");
    public Stubs Gate { get; private set; } = null!;
    /// <summary>
    /// Reads Gate's port, so it is only usable after InitializeAsync has assigned Gate.
    /// </summary>
    public string Origin => $"https://127.0.0.1:{Gate.BaseAddress.Port}";

    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["CACCESS_CONFIG_KEY"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        ["CAccessCloud__AllowedOrigins"] = Origin,
        ["SSL_CERT_FILE"] = _certificate,
    };

    async Task IAsyncLifetime.InitializeAsync()
    {
        Gate = await Stubs.Start(new Dictionary<string, string> { ["CAccess__CertificatePath"] = _certificate });
        await StartAsync();
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        await Gate.DisposeAsync();
        File.Delete(_certificate);
    }
}

/// <summary>
/// The CAccess gate integration (/cloud-api/tenant/caccess): the gym's binding and its branch bindings (set by the super
/// admin), the bridge's status and retry, the members as CAccess sees them, and the bridge worker against the stand-in.
/// </summary>
public class CAccessTests : IClassFixture<CAccessFixture>
{
    /// <summary>
    /// Base path shared by every tenant CAccess endpoint below.
    /// </summary>
    private const string C = "/cloud-api/tenant/caccess";
    private readonly CAccessFixture _program;
    public CAccessTests(CAccessFixture program) => _program = program;

    private sealed record Site(HttpClient Owner, HttpClient Admin, Guid GymId, Guid Main, string Code, string Token);

    /// <summary>A provisioned gym, its owner, the super admin acting on it (X-Gym-Id) and a site account opened at the stand-in.</summary>
    private async Task<Site> Gym()
    {
        var admin = await _program.SuperAdmin();
        // Eight hex characters keep owner emails and site codes distinct between tests that share
        // the fixture.
        var name = Guid.NewGuid().ToString("N")[..8];
        var (gymId, _, _) = await admin.ProvisionGym("Gate " + name, $"owner{name}@gate.test", "Owner!2026pass");
        // Takes the first branch the super-admin listing returns as the gym's main branch.
        var main = (await (await admin.GetAsync($"/cloud-api/super-admin/gyms/{gymId}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        // A separate client carries the super admin's Authorization header plus X-Gym-Id, so the
        // gym header is added only on this client.
        var forGym = new HttpClient { BaseAddress = _program.BaseAddress };
        forGym.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
        forGym.DefaultRequestHeaders.Add("X-Gym-Id", gymId.ToString());
        var site = new Site(_program.Client.WithToken(await _program.Client.SignIn($"owner{name}@gate.test", "Owner!2026pass")),
            forGym, gymId, main, "site-" + name, "token-" + Guid.NewGuid().ToString("N"));
        await Stand(HttpMethod.Put, $"/caccess-stub/sites/{site.Code}", new { token = site.Token });
        return site;
    }

    /// <summary>
    /// The default token argument selects the site's own token, while an explicit null is sent as
    /// null; Binding(site, token: null) therefore omits the secret, which the first save refuses
    /// and a later update treats as keep the stored one.
    /// </summary>
    private object Binding(Site site, string? token = "", int pollSeconds = 30, string? baseUrl = null, string? siteCode = null, string? version = null) =>
        new { enabled = true, baseUrl = baseUrl ?? _program.Origin, siteCode = siteCode ?? site.Code, pollSeconds, token = token == "" ? site.Token : token, branchId = site.Main, version };

    /// <summary>A call to the stand-in's own surface (plain HTTP on the same port).</summary>
    private async Task<JsonElement> Stand(HttpMethod method, string path, object? body = null) =>
        await Body(await _program.Gate.Client.SendAsync(new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) }));

    /// <summary>
    /// Probes once a second until the probe returns a value, and checks the deadline before each
    /// probe; with the default 60 seconds that gives roughly sixty attempts before the
    /// TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T?>> probe, int seconds = 60)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(1000))
            if (await probe() is { } value) return value;
        throw new TimeoutException("The bridge did not get there in time");
    }

    /// <summary>
    /// The id CAccess shows for a member: the prefix followed by the GUID's 32 hex digits without
    /// hyphens.
    /// </summary>
    private static string CGym(Guid member) => "CGYM-" + member.ToString("N");

    [Fact]
    public async Task TheBindingIsSetByTheSuperAdminAndReadWithItsTokenKeptProtected()
    {
        var site = await Gym();
        var empty = await Body(await site.Owner.GetAsync(C + "/configuration"));
        Assert.False(empty.GetProperty("configured").GetBoolean());
        // The owner may read the binding but not set it.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Owner.PutAsJsonAsync(C + "/configuration", Binding(site))).StatusCode);
        // Five bodies each get 400: a plain-http origin, an origin outside the allowed list, a
        // 10-second poll, a site code containing a space, and no token on a first save.
        foreach (var refused in new[] { Binding(site, baseUrl: _program.Origin.Replace("https", "http")), Binding(site, baseUrl: "https://gate.example"),
                     Binding(site, pollSeconds: 10), Binding(site, siteCode: "main door"), Binding(site, token: null) })
            Assert.Equal(HttpStatusCode.BadRequest, (await site.Admin.PutAsJsonAsync(C + "/configuration", refused)).StatusCode);

        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site)));
        var read = await Body(await site.Owner.GetAsync(C + "/configuration"));
        Assert.True(read.GetProperty("configured").GetBoolean() && read.GetProperty("tokenConfigured").GetBoolean());
        Assert.Equal((site.Code, _program.Origin, site.Main), (read.GetProperty("siteCode").GetString(), read.GetProperty("baseUrl").GetString(), read.GetProperty("branchId").GetGuid()));
        // Neither the response nor the SystemSettings row keyed by the gym id holds the token in
        // plain text.
        Assert.DoesNotContain(site.Token, read.GetRawText());
        using (var db = _program.Database.Context())
            Assert.DoesNotContain(site.Token, (await db.SystemSettings.SingleAsync(s => s.Key == "CAccessTenant:" + site.GymId.ToString("N"))).Value);

        // A later change keeps the token when none is sent, and refuses a stale version.
        var version = read.GetProperty("version").GetString();
        // A save that sends the version it last read and a null token succeeds and leaves
        // tokenConfigured true.
        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site, token: null, pollSeconds: 60, version: version)));
        // The version read before that update is now stale, so reusing it gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site, version: version))).StatusCode);
        var changed = await Body(await site.Owner.GetAsync(C + "/configuration"));
        Assert.True(changed.GetProperty("pollSeconds").GetInt32() == 60 && changed.GetProperty("tokenConfigured").GetBoolean());
    }

    [Fact]
    public async Task BranchBindingsAreListedSetByTheSuperAdminAndRetried()
    {
        var site = await Gym();
        var admin = await _program.SuperAdmin();
        // A second branch created through the super-admin API, to be bound to a site of its own.
        var north = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/branches", new { gymId = site.GymId, name = "North" })).ReadData()).GetProperty("id").GetGuid();
        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site)));
        // After only the gym-level binding, the listing holds just the main branch, flagged as
        // replacement.
        var only = Assert.Single((await Body(await site.Owner.GetAsync(C + "/branches"))).EnumerateArray());
        Assert.True(only.GetProperty("branchId").GetGuid() == site.Main && only.GetProperty("replacement").GetBoolean());

        var northCode = site.Code + "-north";
        await Stand(HttpMethod.Put, $"/caccess-stub/sites/{northCode}", new { token = "north-token" });
        object North(string token, string version, string? code = null) =>
            new { enabled = true, baseUrl = _program.Origin, siteCode = code ?? northCode, pollSeconds = 30, token, version };
        // Branch bindings are super-admin only, just as the gym binding is.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Owner.PutAsJsonAsync($"{C}/branches/{north}", North("north-token", "0"))).StatusCode);
        // The main branch is already covered by the gym binding, so binding it again here
        // conflicts.
        Assert.Equal(HttpStatusCode.Conflict, (await site.Admin.PutAsJsonAsync($"{C}/branches/{site.Main}", North("north-token", "0"))).StatusCode);
        // Reusing the gym's site code for another branch conflicts, as does a version other than
        // "0" for a branch that has no binding yet.
        Assert.Equal(HttpStatusCode.Conflict, (await site.Admin.PutAsJsonAsync($"{C}/branches/{north}", North("north-token", "0", site.Code))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await site.Admin.PutAsJsonAsync($"{C}/branches/{north}", North("north-token", "1"))).StatusCode);
        // An unknown branch id gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Admin.PutAsJsonAsync($"{C}/branches/{Guid.NewGuid()}", North("north-token", "0"))).StatusCode);

        // A token the site does not know is saved, and the bridge reports the site's refusal.
        await Body(await site.Admin.PutAsJsonAsync($"{C}/branches/{north}", North("wrong-token", "0")));
        // Picks the listing entry bound to the north site code, or null when none exists yet.
        JsonElement? Bound(JsonElement list) => list.EnumerateArray().Where(b => b.GetProperty("siteCode").GetString() == northCode).Select(b => (JsonElement?)b).SingleOrDefault();
        var refused = await Until(async () => Bound(await Body(await site.Owner.GetAsync(C + "/branches"))) is { } b
            && b.GetProperty("bridge").GetProperty("last_error").ValueKind == JsonValueKind.String ? (JsonElement?)b : null);
        Assert.Equal(north, refused.Value.GetProperty("branchId").GetGuid());

        // The retry binding passes the version from the listing entry, which carries the right
        // token this time.
        await Body(await site.Admin.PutAsJsonAsync($"{C}/branches/{north}", North("north-token", refused.Value.GetProperty("version").GetString()!)));
        await Until(async () => Bound(await Body(await site.Owner.GetAsync(C + "/branches"))) is { } b
            && b.GetProperty("bridge").GetProperty("last_success_at").ValueKind == JsonValueKind.String ? (JsonElement?)b : null);
        // The listing now holds two entries: the main branch and North.
        Assert.Equal(2, (await Body(await site.Owner.GetAsync(C + "/branches"))).GetArrayLength());
        // The first retry is accepted and an immediate second one gets 429; a retry for an unknown
        // branch gets 404.
        Assert.Equal(HttpStatusCode.Accepted, (await site.Owner.PostAsync($"{C}/branches/{north}/retry", null)).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await site.Owner.PostAsync($"{C}/branches/{north}/retry", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await site.Owner.PostAsync($"{C}/branches/{Guid.NewGuid()}/retry", null)).StatusCode);
    }

    [Fact]
    public async Task TheBridgeReportsItsStatusAndTakesOneRetryAtATime()
    {
        var site = await Gym();
        // Before any binding the status reports unconfigured, and a retry has nothing to run
        // against, so 409.
        Assert.False((await Body(await site.Owner.GetAsync(C + "/status"))).GetProperty("configured").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await site.Owner.PostAsync(C + "/retry", null)).StatusCode);

        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site)));
        var status = await Until(async () => await Body(await site.Owner.GetAsync(C + "/status")) is var s
            && s.GetProperty("last_success_at").ValueKind == JsonValueKind.String ? (JsonElement?)s : null);
        // The reported poll interval is the 30 seconds that Binding sends by default.
        Assert.Equal((site.Code, site.Main, 30), (status.Value.GetProperty("site_code").GetString(), status.Value.GetProperty("branch_id").GetGuid(), status.Value.GetProperty("poll_seconds").GetInt32()));
        Assert.Equal(JsonValueKind.Null, status.Value.GetProperty("last_error").ValueKind);
        // Accepted then 429, and the status shows when the accepted retry was requested.
        Assert.Equal(HttpStatusCode.Accepted, (await site.Owner.PostAsync(C + "/retry", null)).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await site.Owner.PostAsync(C + "/retry", null)).StatusCode);
        Assert.Equal(JsonValueKind.String, (await Body(await site.Owner.GetAsync(C + "/status"))).GetProperty("retry_requested_at").ValueKind);
    }

    [Fact]
    public async Task MembersAreListedAsCAccessSeesThemAndSearched()
    {
        var site = await Gym();
        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site)));
        // Plan arguments are passed as FrontDeskTests expects; the local names month and day are
        // how the tests refer to them.
        var month = await Plan(site.Owner, 30, 30000);
        var ali = await Member(site.Owner, "Ali Gate", site.Main);
        await Assign(site.Owner, ali, month);
        var dana = await Member(site.Owner, "Dana Gate", site.Main);
        // Dana's assignment starts 40 days back on the month plan, and the listing reports her as
        // expired.
        await Assign(site.Owner, dana, month, startDate: DateTime.UtcNow.AddDays(-40));
        await Member(site.Owner, "Omar Gate", site.Main);

        // Rows are keyed by full name, holding the CAccess member id and status.
        var rows = (await Body(await site.Owner.GetAsync(C + "/members"))).EnumerateArray()
            .ToDictionary(r => r.GetProperty("fullName").GetString()!, r => (r.GetProperty("memberId").GetString(), r.GetProperty("status").GetString()));
        Assert.Equal((CGym(ali), "active"), rows["Ali Gate"]);
        Assert.Equal((CGym(dana), "expired"), rows["Dana Gate"]);
        Assert.Equal("no-membership", rows["Omar Gate"].Item2);

        var byName = await Body(await site.Owner.GetAsync(C + "/members/search?search=Dana"));
        Assert.Equal("Dana Gate", Assert.Single(byName.GetProperty("items").EnumerateArray()).GetProperty("fullName").GetString());
        var byId = await Body(await site.Owner.GetAsync(C + "/members/search?search=" + CGym(ali)));
        Assert.Equal(ali, Assert.Single(byId.GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());
        // "Gate" matches all three members; with take 2 and skip 2, the total is 3 and the third
        // page holds only Omar.
        var page = await Body(await site.Owner.GetAsync(C + "/members/search?search=Gate&take=2&skip=2"));
        Assert.Equal((3, "Omar Gate"), (page.GetProperty("total").GetInt32(), Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("fullName").GetString()));
        // A 201-character search term is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Owner.GetAsync(C + "/members/search?search=" + new string('x', 201))).StatusCode);
    }

    [Fact]
    public async Task TheWorkerEnrolsEntitledMembersWithdrawsLapsedOnesAndTurnsGateEventsIntoAttendanceOnce()
    {
        var site = await Gym();
        var (month, day) = (await Plan(site.Owner, 30, 30000), await Plan(site.Owner, 1, 5000));
        var ali = await Member(site.Owner, "Ali Gate", site.Main);
        await Assign(site.Owner, ali, month);
        var bara = await Member(site.Owner, "Bara Gate", site.Main);
        // Bara's assignment starts a day back plus 40 seconds on the day plan, so it is still
        // valid at the first sync; the end date from the response is what the later wait uses.
        var baraEnds = (await Assign(site.Owner, bara, day, startDate: DateTime.UtcNow.AddDays(-1).AddSeconds(40))).GetProperty("endDate").GetDateTime().ToUniversalTime();
        var chen = await Member(site.Owner, "Chen Gate", site.Main); // not enrolled at the door
        await Assign(site.Owner, chen, month);
        var dana = await Member(site.Owner, "Dana Gate", site.Main); // enrolled, but her membership ended long ago
        await Assign(site.Owner, dana, month, startDate: DateTime.UtcNow.AddDays(-40));
        // Ali, Bara and Dana are enrolled at the door; Chen is not.
        foreach (var enrolled in new[] { ali, bara, dana })
            await Stand(HttpMethod.Post, $"/caccess-stub/sites/{site.Code}/employees", new { employeeNumber = CGym(enrolled) });
        async Task<int> Event(object e) => int.Parse((await Stand(HttpMethod.Post, $"/caccess-stub/sites/{site.Code}/events", e)).GetProperty("result").GetString()!.Split('-')[1]);
        // Ali's granted entry with its own id, Ali's denied entry, an unknown visitor and Chen's
        // entry are all queued before the binding, so the first sync reads all four.
        await Event(new { externalMemberId = ali.ToString(), id = "door-1" });
        await Event(new { externalMemberId = ali.ToString(), type = "access.denied", decisionReason = "anti-passback" });
        await Event(new { externalMemberId = "visitor-77" });
        var firstCheckpoint = await Event(new { externalMemberId = chen.ToString() });
        await Body(await site.Admin.PutAsJsonAsync(C + "/configuration", Binding(site)));

        // Members with a valid membership are enrolled with their entitlement; the rest get no access at the door.
        var gate = await Until(async () => await Stand(HttpMethod.Get, $"/caccess-stub/sites/{site.Code}") is var s && s.GetProperty("memberships").GetArrayLength() == 2 ? (JsonElement?)s : null);
        var held = gate.Value.GetProperty("memberships").EnumerateArray().ToDictionary(m => m.GetProperty("externalMemberId").GetString()!);
        Assert.All(new[] { ali, bara }, m => Assert.Equal(("active", site.Code), (held[m.ToString()].GetProperty("status").GetString(), held[m.ToString()].GetProperty("allowedSiteCodes")[0].GetString())));

        // Granted events of known members become attendance; the denied and the unmatched ones are kept as gate events only.
        async Task<List<string>> GateVisits() => (await Body(await site.Owner.GetAsync("/cloud-api/tenant/attendance"))).GetProperty("items").EnumerateArray()
            .Where(a => a.GetProperty("source").GetString() == "gate").Select(a => a.GetProperty("notes").GetString()!).ToList();
        // Ali's granted entry and Chen's entry become gate visits, noted with the event id; Order
        // makes the comparison independent of arrival order.
        Assert.Equal(new[] { "cAccess: door-1", $"cAccess: evt-{firstCheckpoint}" }, (await Until(async () => await GateVisits() is { Count: 2 } v ? v : null)).Order());
        var members = (await Body(await site.Owner.GetAsync(C + "/members"))).EnumerateArray().ToDictionary(r => r.GetProperty("id").GetGuid(), r => r.GetProperty("bridge"));
        // Chen has a membership but no enrolment, Dana is enrolled without remote access, and Ali
        // is in sync.
        Assert.Equal("enrollment_required", members[chen].GetProperty("last_error_code").GetString());
        Assert.True(members[dana].GetProperty("remote_access_absent").GetBoolean() && members[ali].GetProperty("in_sync").GetBoolean());
        using (var db = _program.Database.Context())
        {
            // All four events are stored; the visitor's has no member, and the checkpoint stops at
            // Chen's event, the last one read.
            var events = await db.TenantGateEvents.Where(e => e.GymId == site.GymId).ToListAsync();
            Assert.Equal(4, events.Count);
            Assert.Null(events.Single(e => e.ExternalMemberId == "visitor-77").MemberId);
            Assert.Equal(firstCheckpoint.ToString(), (await db.TenantGateCheckpoints.SingleAsync(c => c.GymId == site.GymId)).Cursor);
        }

        // A redelivered event stays one visit, a new one is read from the checkpoint on, and the lapsed membership is withdrawn.
        await Event(new { externalMemberId = ali.ToString(), id = "door-1" });
        var last = await Event(new { externalMemberId = ali.ToString() });
        // Waits past Bara's end date, then asks for an immediate pass instead of waiting for the
        // poll.
        if (baraEnds > DateTime.UtcNow) await Task.Delay(baraEnds - DateTime.UtcNow + TimeSpan.FromSeconds(1));
        Assert.Equal(HttpStatusCode.Accepted, (await site.Owner.PostAsync(C + "/retry", null)).StatusCode);
        await Until(async () => (await Stand(HttpMethod.Get, $"/caccess-stub/sites/{site.Code}")).GetProperty("memberships").EnumerateArray()
            .Any(m => m.GetProperty("externalMemberId").GetString() == bara.ToString() && m.GetProperty("status").GetString() == "expired") ? "" : null);
        // Only the new entry adds a visit, so door-1 is still counted once.
        var visits = await Until(async () => await GateVisits() is { Count: 3 } v ? v : null);
        Assert.Equal(1, visits.Count(v => v == "cAccess: door-1"));
        Assert.Contains(firstCheckpoint.ToString(), (await Stand(HttpMethod.Get, $"/caccess-stub/sites/{site.Code}")).GetProperty("cursorsAsked").EnumerateArray().Select(c => c.GetString()));
        using (var db = _program.Database.Context())
            Assert.Equal(last.ToString(), (await db.TenantGateCheckpoints.SingleAsync(c => c.GymId == site.GymId)).Cursor);
    }
}
