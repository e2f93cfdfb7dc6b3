/*
 * Exercises the gym installation API end to end over HTTP, the way an installed gym machine would
 * use it. Each test provisions its own gyms with unique names through the super admin client and
 * gets an activation code. It activates with that code, and the licence token it gets back is then
 * sent in X-License-Token on later calls. Results are checked through the API responses, super
 * admin listings and direct queries on the shared database. Wallet balances are written to the
 * database directly, before the access tests charge them.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>The program with the GymServer stand-in (stubs/) behind its demo tools.</summary>
public sealed class DeviceProgram : StubbedProgram
{
    /// <summary>
    /// The same key value goes into both setting sets below, so the program's configured key and
    /// the one the demo service checks are equal.
    /// </summary>
    public const string DemoKey = "demo-key-for-tests";

    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["GymServer__BaseUrl"] = Stubs.Url,
        ["GymServer__DemoInternalKey"] = DemoKey,
    };

    protected override IDictionary<string, string> StubSettings => new Dictionary<string, string> { ["DEMO_INTERNAL_KEY"] = DemoKey };
}

/// <summary>
/// The gym installations' API (/cloud-api/device), called as a device calls it: activation codes come from the super
/// admin, the licence token travels in X-License-Token. Wallet credits have no endpoint in this build yet (the credits
/// issue), so the wallets the access tests charge are written to the database directly.
/// </summary>
public class DeviceTests : IClassFixture<DeviceProgram>
{
    private const string Root = "/cloud-api/device";
    /// <summary>
    /// One program and its database are shared by all tests in the class, so each test works only
    /// on gyms and members it creates itself.
    /// </summary>
    private readonly DeviceProgram _program;
    public DeviceTests(DeviceProgram program) => _program = program;

    /// <summary>
    /// Appends the first 8 hex digits of a new GUID, so names and phone numbers don't collide
    /// across tests that share the database.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    private async Task<Guid> NewGym(HttpClient admin, string name) =>
        (await admin.ProvisionGym(Unique(name + " "), Unique("owner") + "@gym.test", "Owner!2026pass")).GymId;

    /// <summary>
    /// Looks up the id of the plan whose code is "professional"; First throws if the listing has no
    /// such plan.
    /// </summary>
    private static async Task<Guid> Plan(HttpClient admin) =>
        (await (await admin.GetAsync("/cloud-api/super-admin/plans")).ReadData()).EnumerateArray().First(p => p.GetProperty("code").GetString() == "professional").GetProperty("id").GetGuid();

    /// <summary>
    /// Each call issues a new activation code for the gym; a code binds one machine only, so every
    /// installation needs its own.
    /// </summary>
    private async Task<string> NewCode(HttpClient admin, Guid gymId) =>
        (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/activation-codes", new { gymId })).ReadData()).GetProperty("code").GetString()!;

    /// <summary>
    /// The fingerprint may be null so that tests can check that activation without a machine
    /// fingerprint is refused.
    /// </summary>
    private Task<HttpResponseMessage> Activate(string code, string? fingerprint) =>
        _program.Client.PostAsJsonAsync(Root + "/activate", new { activationCode = code, machineFingerprintHash = fingerprint, label = "Reception" });

    /// <summary>An installation of the gym, activated with a fresh code: its id and a client sending its licence token.</summary>
    private async Task<(Guid Id, string Token, HttpClient Device)> Install(HttpClient admin, Guid gymId)
    {
        // A unique fingerprint per call keeps installations of the same gym on distinct machines.
        var data = await (await Activate(await NewCode(admin, gymId), Unique("fp-"))).ReadData();
        var token = data.GetProperty("licenseToken").GetString()!;
        // A separate client is used so the licence header stays off the shared program client,
        // which tests use for anonymous calls.
        var device = new HttpClient { BaseAddress = _program.BaseAddress };
        device.DefaultRequestHeaders.Add("X-License-Token", token);
        return (data.GetProperty("installationId").GetGuid(), token, device);
    }

    /// <summary>
    /// The payload is serialized to a JSON string and sent as a string field, so the server
    /// receives JSON text nested inside the request JSON.
    /// </summary>
    private static object Item(Guid id, object payload, string op = "upsert") =>
        new { entityUuid = id, op, clientUpdatedAt = DateTime.UtcNow, payloadJson = JsonSerializer.Serialize(payload) };

    private static async Task<JsonElement> Push(HttpClient device, string path, string entityType, params object[] items) =>
        await (await device.PostAsJsonAsync($"{Root}/{path}", new { entityType, items })).ReadData();

    /// <summary>
    /// Yields one entry per pushed item in order, with a null error turned into an empty string, so
    /// successes compare as "".
    /// </summary>
    private static string[] Errors(JsonElement pushed) =>
        pushed.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("error").GetString() ?? "").ToArray();

    [Fact]
    public async Task HealthAndPublicKeyAnswer()
    {
        Assert.Equal("ok", JsonDocument.Parse(await _program.Client.GetStringAsync(Root + "/health")).RootElement.GetProperty("status").GetString());
        var key = await (await _program.Client.GetAsync(Root + "/public-key")).ReadData();
        // The key is announced as RS256, which the next test checks by verifying a token signature
        // locally.
        Assert.Equal("RS256", key.GetProperty("algorithm").GetString());
        Assert.StartsWith("-----BEGIN PUBLIC KEY-----", key.GetProperty("publicKeyPem").GetString());
    }

    [Fact]
    public async Task ActivationBindsTheMachineOnceAndItsTokenVerifiesWithThePublicKey()
    {
        var admin = await _program.SuperAdmin();
        var gymId = await NewGym(admin, "Activate");
        var code = await NewCode(admin, gymId);
        var activated = await (await Activate(code, "fp-front-desk")).ReadData();
        var installationId = activated.GetProperty("installationId").GetGuid();
        Assert.Equal("professional", activated.GetProperty("planCode").GetString());

        // The token splits into header, payload and signature, each base64url-encoded, as in a
        // JSON Web Token.
        var parts = activated.GetProperty("licenseToken").GetString()!.Split('.');
        using var rsa = RSA.Create();
        rsa.ImportFromPem((await (await _program.Client.GetAsync(Root + "/public-key")).ReadData()).GetProperty("publicKeyPem").GetString());
        // RS256 signs the ASCII text "header.payload" with RSA PKCS#1 v1.5 over SHA-256, so
        // verifying that text against the decoded third part proves the server's private key
        // signed it.
        Assert.True(rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])).RootElement;
        // The subject claim is the installation id, and the fingerprint claim binds the token to
        // the machine that activated.
        Assert.Equal(installationId.ToString(), claims.GetProperty("sub").GetString());
        Assert.Equal("fp-front-desk", claims.GetProperty("fingerprint").GetString());
        var listed = Assert.Single((await (await admin.GetAsync($"/cloud-api/super-admin/installations?gymId={gymId}")).ReadData()).EnumerateArray());
        Assert.Equal("fp-front-desk", listed.GetProperty("machineFingerprintHash").GetString());

        // A used, revoked or unknown code, or no fingerprint, is refused.
        var revoked = await (await admin.PostAsJsonAsync("/cloud-api/super-admin/activation-codes", new { gymId })).ReadData();
        // An expiry sent without a time zone is expected back as the same wall-clock time marked
        // UTC.
        Assert.Equal(new DateTime(2027, 6, 1, 0, 0, 0, DateTimeKind.Utc), (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/activation-codes", new { gymId, expiresAt = "2027-06-01T00:00:00" })).ReadData()).GetProperty("expiresAt").GetDateTime().ToUniversalTime());
        // Revoking goes by the code's id, which is why the creation response is kept rather than
        // just its code string.
        await (await admin.PostAsync($"/cloud-api/super-admin/activation-codes/{revoked.GetProperty("id")}/revoke", null)).ReadData();
        // The unknown code is expected to be refused with text containing "revoked", the same as
        // the revoked code.
        foreach (var (refused, message) in new[] { (code, "already used"), (revoked.GetProperty("code").GetString()!, "revoked"), ("NOPE-NOPE-NOPE-NOPE", "revoked") })
        {
            var response = await Activate(refused, "fp-other");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }
        // A fresh, valid code is still refused with 400 when the fingerprint is null.
        Assert.Equal(HttpStatusCode.BadRequest, (await Activate(await NewCode(admin, gymId), null)).StatusCode);
    }

    [Fact]
    public async Task ValidationIsLoggedAndRefusesARevokedInstallationOrAnEndedSubscription()
    {
        var admin = await _program.SuperAdmin();
        var gymId = await NewGym(admin, "Validate");
        var code = await NewCode(admin, gymId);
        var activated = await (await Activate(code, "fp-v")).ReadData();
        var (id, token) = (activated.GetProperty("installationId").GetGuid(), activated.GetProperty("licenseToken").GetString()!);
        // The validate call reports two attached devices, one online and one offline; the device
        // count check below depends on both being stored.
        Task<HttpResponseMessage> Validate(string licenseToken) => _program.Client.PostAsJsonAsync(Root + "/validate", new
        {
            licenseToken, machineFingerprintHash = "fp-v", appVersion = "2.4.2",
            devices = new[] { new { deviceId = "gate-1", deviceType = "turnstile", isOnline = true }, new { deviceId = "reader-2", deviceType = "rfid", isOnline = false } },
        });

        var valid = await (await Validate(token)).ReadData();
        Assert.True(valid.GetProperty("valid").GetBoolean());
        Assert.Equal("valid", valid.GetProperty("status").GetString());
        // Index 0 of the validation log is expected to hold this call's "valid" outcome.
        Assert.Equal("valid", (await (await admin.GetAsync($"/cloud-api/super-admin/installations/{id}/validations")).ReadData())[0].GetProperty("outcome").GetString());
        Assert.Equal(2, (await (await admin.GetAsync($"/cloud-api/super-admin/devices?gymId={gymId}")).ReadData()).GetArrayLength());
        // Replacing the last two characters corrupts the signature, so the token is rejected
        // outright with 401 rather than answered with valid=false.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Validate(token[..^2] + "xx")).StatusCode);

        // The super admin's reset for rebind revokes the installation's tokens.
        await (await admin.PostAsync($"/cloud-api/super-admin/installations/{id}/reset-rebind", null)).ReadData();
        // After the reset the still well-signed token gets a normal response, with valid=false and
        // status "revoked".
        var revoked = await (await Validate(token)).ReadData();
        Assert.False(revoked.GetProperty("valid").GetBoolean());
        Assert.Equal("revoked", revoked.GetProperty("status").GetString());

        // A gym whose only active subscription ended a month ago: its installation's licence is past grace.
        var (endedGym, _, subscription) = await admin.ProvisionGym(Unique("Ended "), Unique("ended") + "@gym.test", "Owner!2026pass");
        // Cancelling the subscription created at provisioning leaves only the backdated one below,
        // which ran from 90 to 30 days ago.
        await (await admin.PostAsync($"/cloud-api/super-admin/subscriptions/{subscription}/cancel", null)).ReadData();
        await (await admin.PostAsJsonAsync("/cloud-api/super-admin/subscriptions", new
        {
            gymId = endedGym, planId = await Plan(admin), startsAt = DateTime.UtcNow.AddDays(-90), endsAt = DateTime.UtcNow.AddDays(-30), amount = 0, currency = "IQD",
        })).ReadData();
        var (_, endedToken, endedDevice) = await Install(admin, endedGym);
        // Validation from another machine moves the fingerprint but still finds the licence ended.
        var ended = await (await _program.Client.PostAsJsonAsync(Root + "/validate", new { licenseToken = endedToken, machineFingerprintHash = "fp-moved" })).ReadData();
        Assert.False(ended.GetProperty("valid").GetBoolean());
        Assert.Equal("expired", ended.GetProperty("status").GetString());
        // With the licence expired, sync calls carrying that token are refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await endedDevice.GetAsync(Root + "/sync/pull?entityType=plan")).StatusCode);
    }

    [Fact]
    public async Task SyncStoresMirrorRowsAndPullsTheGymsChanges()
    {
        var admin = await _program.SuperAdmin();
        var gymId = await NewGym(admin, "Sync");
        var (installationId, _, device) = await Install(admin, gymId);
        var (sara, omar) = (Guid.NewGuid(), Guid.NewGuid());
        var at = DateTime.UtcNow.AddHours(-1);

        await Push(device, "sync/push", "Member", Item(sara, new { fullName = "Sara Ali", phoneNumber = "0770001" }), Item(omar, new { fullName = "Omar Hadi" }));
        // The third attendance item has no "at", so it fails alone while the two valid items in
        // the same batch are stored.
        var attendance = await Push(device, "sync/push", "Attendance",
            Item(Guid.NewGuid(), new { memberId = sara, at, direction = "in" }), Item(Guid.NewGuid(), new { memberId = omar, at, direction = "in" }), Item(Guid.NewGuid(), new { direction = "in" }));
        Assert.Equal(["", "", "at is required"], Errors(attendance));
        await Push(device, "sync/outbox", "Access", Item(Guid.NewGuid(), new { memberId = sara, at, outcome = "granted" }), Item(Guid.NewGuid(), new { at, outcome = "denied", reason = "expired" }));
        await Push(device, "sync/outbox", "DeviceLog", Item(Guid.NewGuid(), new { at, level = "warn", message = "gate-1 reconnected" }));
        var clock = Guid.NewGuid();
        await Push(device, "sync/push", "ClockEvent", Item(clock, new { employee = "E-7", kind = "clock-in" }));
        // The same UUID again updates the member; "delete" marks it deleted.
        await Push(device, "sync/outbox", "Member", Item(sara, new { fullName = "Sara A. Ali", phoneNumber = "0770001" }), Item(omar, new { }, "delete"));
        // An unknown entity type fails per item inside a normal response rather than failing the
        // whole request.
        Assert.Equal(["Unsupported entity type 'Spaceship'"], Errors(await Push(device, "sync/push", "Spaceship", Item(Guid.NewGuid(), new { }))));

        using (var db = _program.Database.Context())
        {
            var members = await db.CloudMembers.Where(m => m.GymId == gymId).OrderBy(m => m.FullName).ToListAsync();
            // Ordered by full name, the deleted member keeps its last name and is flagged deleted,
            // and the updated member shows the second push's name.
            Assert.Equal([("Omar Hadi", true), ("Sara A. Ali", false)], members.Select(m => (m.FullName, m.IsDeleted)));
            Assert.All(members, m => Assert.Equal(installationId, m.InstallationId));
            // Two rows, not three: the attendance item rejected above left nothing behind.
            Assert.Equal(2, await db.CloudAttendanceLogs.CountAsync(a => a.GymId == gymId));
            Assert.Equal(["denied", "granted"], (await db.CloudAccessLogs.Where(a => a.GymId == gymId).Select(a => a.Outcome).ToListAsync()).Order());
            Assert.Equal("gate-1 reconnected", (await db.CloudDeviceLogs.SingleAsync(d => d.GymId == gymId)).Message);
            // Clock events are stored as licence events keyed by the pushed entity UUID, with the
            // payload in compact JSON at the end of Detail.
            Assert.EndsWith("payload={\"employee\":\"E-7\",\"kind\":\"clock-in\"}", (await db.LicenseEvents.SingleAsync(e => e.Id == clock)).Detail);
        }

        // Another gym's installation cannot write over this gym's rows; no licence token, no sync.
        var (_, _, other) = await Install(admin, await NewGym(admin, "Other"));
        // The member's UUID already belongs to the first gym, so the second gym's upsert fails for
        // that item.
        Assert.Equal(["Entity belongs to another gym"], Errors(await Push(other, "sync/push", "Member", Item(sara, new { fullName = "Hijack" }))));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.PostAsJsonAsync(Root + "/sync/push", new { entityType = "Member", items = Array.Empty<object>() })).StatusCode);

        // Pull: the plan the super admin set, then only what changed since the cursor, the same through the outbox.
        var pulled = await (await device.GetAsync(Root + "/sync/pull?entityType=plan")).ReadData();
        Assert.Single(pulled.GetProperty("items").EnumerateArray());
        // The cursor is written in round-trip format and escaped below, so the full timestamp
        // reaches the server as one query value.
        var cursor = pulled.GetProperty("serverCursor").GetDateTime().ToString("O");
        // Nothing has changed since the cursor, so the outbox pull returns no plan items.
        Assert.Empty((await (await device.GetAsync($"{Root}/sync/outbox/pull?entityType=plan&since={Uri.EscapeDataString(cursor)}")).ReadData()).GetProperty("items").EnumerateArray());
        var subscription = (await (await admin.GetAsync($"/cloud-api/super-admin/subscriptions?gymId={gymId}")).ReadData())[0].GetProperty("id").GetGuid();
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/subscriptions/{subscription}/renew", new { newEndsAt = DateTime.UtcNow.AddYears(2), amount = 100 })).ReadData();
        foreach (var path in new[] { "sync/pull", "sync/outbox/pull" })
        {
            // After the renewal, both pull paths return exactly one plan change since the cursor,
            // whose payload contains the renewed subscription's id.
            var change = Assert.Single((await (await device.GetAsync($"{Root}/{path}?entityType=plan&since={Uri.EscapeDataString(cursor)}")).ReadData()).GetProperty("items").EnumerateArray());
            Assert.Equal("upsert", change.GetProperty("op").GetString());
            Assert.Contains(subscription.ToString(), change.GetProperty("payloadJson").GetString());
        }
    }

    [Fact]
    public async Task NetworkAndHomeAccessChargeCreditsOncePerIdempotencyKey()
    {
        var admin = await _program.SuperAdmin();
        var (home, host) = (await NewGym(admin, "Home"), await NewGym(admin, "Host"));
        // The host gym becomes Hybrid on the professional plan; the home gym keeps its provisioned
        // type and is later answered as a gym that takes no credits.
        await (await admin.PutAsJsonAsync($"/cloud-api/super-admin/gyms/{host}", new { name = "Host Gym", activePlanId = await Plan(admin), isActive = true, gymType = "Hybrid" })).ReadData();
        var (_, _, homeDevice) = await Install(admin, home);
        var (_, _, hostDevice) = await Install(admin, host);
        var (visitor, local) = (Guid.NewGuid(), Guid.NewGuid());
        var (visitorPhone, localPhone) = (Unique("077"), Unique("078"));
        await Push(homeDevice, "sync/push", "Member", Item(visitor, new { fullName = "Sara Ali", phoneNumber = visitorPhone }));
        await Push(hostDevice, "sync/push", "Member", Item(local, new { fullName = "Lina Karim", phoneNumber = localPhone }));
        async Task<JsonElement> Network(HttpClient device, string key, Guid? hostGym = null) =>
            await (await device.PostAsJsonAsync(Root + "/network-access", new { hostGymId = hostGym ?? host, credentialType = 1, credentialValue = visitorPhone, idempotencyKey = key })).ReadData();

        // Before pricing allows network access, the host refuses visitors with a reason starting
        // "network_not_allowed".
        Assert.StartsWith("network_not_allowed", (await Network(hostDevice, Unique("k"))).GetProperty("reason").GetString());
        await (await admin.PutAsJsonAsync($"/cloud-api/super-admin/gyms/{host}/pricing", new { creditsPerEntry = 10, allowsNetworkAccess = true, hostPayoutPercent = 80 })).ReadData();
        // Once network access is allowed, the visitor's balance is still too low, so the refusal
        // moves on to insufficient credits.
        Assert.Equal("insufficient_credits: Insufficient wallet balance", (await Network(hostDevice, Unique("k"))).GetProperty("reason").GetString());
        using (var db = _program.Database.Context())
        {
            // ExecuteUpdateAsync runs one UPDATE against the database and only changes a wallet
            // row that already exists for the visitor; the balance checks below need that row to
            // be present.
            await db.Wallets.Where(w => w.MemberId == visitor).ExecuteUpdateAsync(s => s.SetProperty(w => w.BalanceCredits, 50));
            db.Wallets.Add(new CloudWallet { MemberId = local, GymId = host, BalanceCredits = 25 });
            await db.SaveChangesAsync();
        }

        // Network: the visitor is charged the host's price once per key; a key reused for someone else is refused.
        var key = Unique("net-");
        var charged = await Network(hostDevice, key);
        // Host price 10 from a balance of 50 leaves 40.
        Assert.Equal(("network", 10L, 40L), (charged.GetProperty("decisionType").GetString(), charged.GetProperty("creditsCharged").GetInt64(), charged.GetProperty("balanceAfter").GetInt64()));
        // Repeating the same key returns a replay instead of a second charge; the final balance
        // below confirms only one charge of 10.
        Assert.Equal("idempotent replay", (await Network(hostDevice, key)).GetProperty("reason").GetString());
        var conflict = await (await hostDevice.PostAsJsonAsync(Root + "/network-access", new { hostGymId = host, credentialType = 1, credentialValue = localPhone, idempotencyKey = key })).ReadData();
        Assert.StartsWith("idempotency_conflict", conflict.GetProperty("reason").GetString());
        // The home gym's installation asks for entry at a gym other than its own and is refused
        // with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await homeDevice.PostAsJsonAsync(Root + "/network-access", new { hostGymId = host, credentialValue = visitorPhone, idempotencyKey = Unique("k") })).StatusCode);

        // Home: a traditional gym takes no credits; a hybrid gym charges its own member once per key, until the wallet runs dry.
        Assert.Equal("not-credits-gym", (await (await homeDevice.PostAsJsonAsync(Root + "/home-access", new { credentialValue = visitorPhone })).ReadData()).GetProperty("decisionType").GetString());
        async Task<JsonElement> Home(string? idempotencyKey, bool hasActiveMembership = false) =>
            await (await hostDevice.PostAsJsonAsync(Root + "/home-access", new { credentialValue = localPhone, idempotencyKey, hasActiveMembership })).ReadData();
        // Without an idempotency key, a charging home-access request at the hybrid gym is rejected
        // with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await hostDevice.PostAsJsonAsync(Root + "/home-access", new { credentialValue = localPhone })).StatusCode);
        // A member with an active membership enters without any charge.
        Assert.Equal("no-charge", (await Home(Unique("h"), hasActiveMembership: true)).GetProperty("decisionType").GetString());
        var homeKey = Unique("home-");
        // With the local member's 25 credits at 10 per entry, the first charge leaves 15, the
        // replay leaves it unchanged, and the next key leaves 5.
        Assert.Equal(15, (await Home(homeKey)).GetProperty("balanceAfter").GetInt64());
        Assert.Equal("idempotent replay", (await Home(homeKey)).GetProperty("reason").GetString());
        Assert.Equal(5, (await Home(Unique("h"))).GetProperty("balanceAfter").GetInt64());
        // 5 credits cannot cover a 10-credit entry, so this entry is denied.
        var dry = await Home(Unique("h"));
        Assert.Equal((false, "insufficient-credits"), (dry.GetProperty("allowed").GetBoolean(), dry.GetProperty("decisionType").GetString()));

        using (var db = _program.Database.Context())
        {
            // The visitor's first network visit also earns the First Visit achievement (50 credits), paid just after the entry.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline && !await db.MemberAchievements.AnyAsync(a => a.MemberId == visitor);) await Task.Delay(200);
            // Visitor: 40 after the entry plus 50 for the achievement gives 90; sorting by "is
            // local" puts false first, so the visitor comes first.
            Assert.Equal([(visitor, 90L), (local, 5L)], (await db.Wallets.Where(w => w.MemberId == visitor || w.MemberId == local).ToListAsync())
                .OrderBy(w => w.MemberId == local).Select(w => (w.MemberId, w.BalanceCredits)));
            // The host's pricing audit log is expected to hold exactly two entries.
            Assert.Equal(2, await db.PricingAuditLogs.CountAsync(p => p.GymId == host));
            // Only the one charged network visit is logged as a network attendance at the host;
            // the replay adds nothing.
            Assert.Single(await db.CloudAttendanceLogs.Where(a => a.GymId == host && a.Source == "network").ToListAsync());
        }
    }

    [Fact]
    public async Task DemoToolsGoThroughTheGymServerStandInWithTheInternalKeyOnly()
    {
        var admin = await _program.SuperAdmin();
        // The reset counter starts at 0 for this program, so two resets read 2; this relies on no
        // other test in the class resetting.
        Assert.Equal(0, (await (await admin.GetAsync("/cloud-api/demo/stats")).ReadData()).GetProperty("resets").GetInt32());
        await (await admin.PostAsync("/cloud-api/demo/reset", null)).ReadData();
        var reset = await (await admin.PostAsync("/cloud-api/demo/reset", null)).ReadData();
        Assert.Equal(2, reset.GetProperty("stats").GetProperty("resets").GetInt32());
        // The anonymous client is refused with 401, before any call to the gym server.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync("/cloud-api/demo/stats")).StatusCode);

        // The same program without the internal key is refused.
        var keyless = new ProgramFixture.Second(_program.Database);
        try
        {
            await keyless.StartAsync();
            var keylessAdmin = keyless.Client.WithToken(await keyless.Client.SignInAsSuperAdmin());
            var refused = await keylessAdmin.PostAsync("/cloud-api/demo/reset", null);
            // A missing key is reported as 502 with a message that names it, rather than as an
            // authorization failure.
            Assert.Equal(HttpStatusCode.BadGateway, refused.StatusCode);
            Assert.Contains("Demo internal key not configured", await refused.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadGateway, (await keylessAdmin.GetAsync("/cloud-api/demo/stats")).StatusCode);
        }
        finally { await keyless.StopAsync(); }
    }
}
