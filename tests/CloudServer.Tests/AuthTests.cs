/*
 * Drives the cloud program's staff authentication over HTTP. The tests cover bearer sign-in and
 * the identity answers, the browser cookie session with its anti-forgery header, account-security
 * checks, the tenant scope gate, and the read-only lock once a gym's subscription has lapsed.
 * AuthTests shares one ProgramFixture across its tests. TwoFactorTests gets a ProgramFixture of
 * its own because it changes the seeded super admin's sign-in, which the other tests still rely
 * on. Requests are built through the Api helpers or as single messages, so the fixture's shared
 * client never carries a token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>Staff sign-in, the browser cookie session with its anti-forgery token, and account security.</summary>
public class AuthTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture _program;
    public AuthTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Unlike Api.ReadData, a failed call fails here as an xunit assertion whose message is the
    /// body. The returned element is not cloned, which works because its JsonDocument is never
    /// disposed.
    /// </summary>
    private static async Task<JsonElement> Data(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("data");
    }

    [Fact]
    public async Task SignInGivesATokenThatMeAndWhoamiAnswer()
    {
        // A wrong password and a call to /me with no bearer both answer 401, before any valid
        // token exists.
        var wrong = await _program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email = ProgramFixture.SuperAdminEmail, password = "not-the-password" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync("/cloud-api/auth/me")).StatusCode);

        var token = await _program.Client.SignInAsSuperAdmin();
        // The bearer is set on this one request rather than on _program.Client, so the client the
        // fixture shares with other tests stays unauthenticated.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/cloud-api/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var me = await Data(await _program.Client.SendAsync(request));
        Assert.Equal(ProgramFixture.SuperAdminEmail, me.GetProperty("email").GetString());
        Assert.Equal("SuperAdmin", me.GetProperty("role").GetString());

        // whoami names the scope "super_admin", while /me gives the role as "SuperAdmin"; the test
        // asserts both spellings.
        using var whoami = new HttpRequestMessage(HttpMethod.Get, "/cloud-api/auth/whoami");
        whoami.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal("super_admin", (await Data(await _program.Client.SendAsync(whoami))).GetProperty("scope").GetString());
    }

    [Fact]
    public async Task BrowserSessionUsesTheCookieAndEnforcesAntiForgery()
    {
        // A client with its own CookieContainer keeps the session cookie the login sets and sends
        // it back. The browser marker header and a same-origin Origin header go on every request.
        // The login still answers a token, with a "ui." prefix, and the CSRF token that later
        // writes must carry.
        using var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = _program.BaseAddress };
        browser.DefaultRequestHeaders.Add("X-CGYM-Browser", "1");
        browser.DefaultRequestHeaders.Add("Origin", _program.BaseAddress.GetLeftPart(UriPartial.Authority));
        var login = await Data(await browser.PostAsJsonAsync("/cloud-api/auth/browser/login",
            new { email = ProgramFixture.SuperAdminEmail, password = ProgramFixture.SuperAdminPassword }));
        Assert.StartsWith("ui.", login.GetProperty("token").GetString());
        var csrf = login.GetProperty("csrfToken").GetString();

        Assert.Equal(ProgramFixture.SuperAdminEmail, (await Data(await browser.GetAsync("/cloud-api/auth/browser/session"))).GetProperty("email").GetString());
        // The cookie alone is not enough for a POST: without X-CGYM-CSRF the check answers 400,
        // and with the header it answers the signed-in role.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsync("/cloud-api/auth/browser/check", null)).StatusCode);
        using var check = new HttpRequestMessage(HttpMethod.Post, "/cloud-api/auth/browser/check");
        check.Headers.Add("X-CGYM-CSRF", csrf);
        Assert.Equal("SuperAdmin", (await Data(await browser.SendAsync(check))).GetProperty("role").GetString());
        // The session list is read raw, not through Data, and at least one entry is flagged as the
        // caller's current session.
        var sessions = JsonDocument.Parse(await browser.GetStringAsync("/cloud-api/auth/browser/sessions")).RootElement;
        Assert.Contains(sessions.EnumerateArray(), s => s.GetProperty("current").GetBoolean());

        // A bearer session turned into a cookie one.
        using var migrated = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = _program.BaseAddress };
        migrated.DefaultRequestHeaders.Add("X-CGYM-Browser", "1");
        migrated.DefaultRequestHeaders.Add("Origin", _program.BaseAddress.GetLeftPart(UriPartial.Authority));
        // A fresh cookie jar holds no session. The bearer from a new sign-in goes on this request
        // only, and the later session GET carries no Authorization header, so its success shows
        // that migrate set a working cookie.
        using var migrate = new HttpRequestMessage(HttpMethod.Post, "/cloud-api/auth/browser/migrate");
        migrate.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _program.Client.SignInAsSuperAdmin());
        await Data(await migrated.SendAsync(migrate));
        Assert.True((await migrated.GetAsync("/cloud-api/auth/browser/session")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task AccountSecurityAnswersForTheSignedInUser()
    {
        // Two-factor is expected to be off here because the test that turns it on runs against its
        // own ProgramFixture.
        using var client = new HttpClient { BaseAddress = _program.BaseAddress };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await _program.Client.SignInAsSuperAdmin());
        var security = JsonDocument.Parse(await client.GetStringAsync("/cloud-api/auth/security")).RootElement;
        Assert.False(security.GetProperty("twoFactorEnabled").GetBoolean());
        // New recovery codes need the password and a current authenticator code; without 2FA none is current.
        var wrongPassword = await client.PostAsJsonAsync("/cloud-api/auth/security/recovery-codes", new { password = "wrong", code = "123456" });
        // Each failure has its own message text: the first call fails on the password, and the
        // second, with the right password, fails on the authenticator code.
        Assert.Equal(HttpStatusCode.BadRequest, wrongPassword.StatusCode);
        Assert.Contains("كلمة المرور", await wrongPassword.Content.ReadAsStringAsync());
        var noFactor = await client.PostAsJsonAsync("/cloud-api/auth/security/recovery-codes", new { password = ProgramFixture.SuperAdminPassword, code = "123456" });
        Assert.Equal(HttpStatusCode.BadRequest, noFactor.StatusCode);
        Assert.Contains("رمز تطبيق التحقق", await noFactor.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TenantRoutesAdmitOnlyTheGymScope()
    {
        // The provisioned owner's email is fixed, so this relies on the class fixture provisioning
        // it once.
        var admin = await _program.SuperAdmin();
        await admin.ProvisionGym("Scope Gym", "scope-owner@gym.test", "Owner!2026pass");
        var owner = _program.Client.WithToken(await _program.Client.SignIn("scope-owner@gym.test", "Owner!2026pass"));
        var route = $"/cloud-api/tenant/objects/member-photo/{Guid.NewGuid()}";

        // An anonymous call answers 401. The super admin is signed in but has the wrong scope, so
        // it answers 403. The owner may get a not-found for this random id; the test checks only
        // that the owner gets past the scope gate.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync(route)).StatusCode);
        var wrongScope = await admin.GetAsync(route);
        Assert.Equal(HttpStatusCode.Forbidden, wrongScope.StatusCode);
        Assert.Contains("wrong scope", await wrongScope.Content.ReadAsStringAsync());
        Assert.DoesNotContain((await owner.GetAsync(route)).StatusCode, new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden });
    }

    [Fact]
    public async Task ALapsedSubscriptionLeavesTheGymReadOnlyExceptForItsBillingRoutes()
    {
        // The lapse is made by moving the subscription's EndsAt to yesterday directly in the
        // database, since the API would not end it early.
        var admin = await _program.SuperAdmin();
        var (gymId, _, subscriptionId) = await admin.ProvisionGym("Lapsed Gym", "lapsed-owner@gym.test", "Owner!2026pass");
        var owner = _program.Client.WithToken(await _program.Client.SignIn("lapsed-owner@gym.test", "Owner!2026pass"));
        using (var db = _program.Database.Context()) // the year passes
        {
            var subscription = await db.Subscriptions.SingleAsync(s => s.Id == subscriptionId);
            subscription.EndsAt = DateTime.UtcNow.AddDays(-1);
            await db.SaveChangesAsync();
        }

        // Reads still pass: the answer is neither 403 nor 423 (Locked).
        Assert.DoesNotContain((await owner.GetAsync($"/cloud-api/tenant/objects/member-photo/{Guid.NewGuid()}")).StatusCode, new[] { HttpStatusCode.Forbidden, (HttpStatusCode)423 });
        // Any ordinary tenant write is locked with 423, while the owner's subscription, invoice
        // and dashboard reads still answer 200.
        var write = await owner.PostAsJsonAsync("/cloud-api/tenant/object-owners", new { kind = "member-photo", id = Guid.NewGuid() });
        Assert.Equal((HttpStatusCode)423, write.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/cloud-api/owner/subscription")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/cloud-api/owner/invoices")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/cloud-api/owner/dashboard")).StatusCode);
        // A write marked AllowExpiredSubscription still passes the guard (Stripe is not configured here: 503).
        Assert.NotEqual((HttpStatusCode)423, (await owner.PostAsJsonAsync("/cloud-api/owner/billing/checkout", new { subscriptionId, successUrl = "https://x.test/ok", cancelUrl = "https://x.test/no" })).StatusCode);
    }
}

/// <summary>
/// Turning two-factor sign-in on, on its own program: its ten sign-ins and confirmations are as many as the program
/// allows from one address in a minute.
/// </summary>
public class TwoFactorTests(ProgramFixture program) : IClassFixture<ProgramFixture>
{
    // The code an authenticator app shows now for a base32 key (RFC 6238: HMAC-SHA1, 30 s steps, 6 digits).
    private static string Code(string key)
    {
        // Each base32 character becomes its 5-bit index in the alphabet, and the bit string is cut
        // into whole bytes, dropping any leftover bits. For example, 32 characters give 160 bits,
        // which make 20 bytes. The key must hold only these 32 upper-case characters, with no
        // padding.
        var bits = string.Concat(key.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var secret = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is Unix seconds divided by 30, so second 95 gives step 3. It is taken as 8
        // bytes and reversed on little-endian machines, because the HMAC input must be big-endian.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(step);
        var hash = HMACSHA1.HashData(secret, step);
        // In dynamic truncation, the low 4 bits of the last hash byte pick an offset from 0 to 15.
        // Four bytes read from there, with the top bit masked, give a 31-bit number that is
        // reduced mod 1,000,000 and zero-padded. For example, 1234567890 becomes "567890" and 42
        // becomes "000042".
        var offset = hash[^1] & 0x0f;
        return (((hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task TwoFactorIsTurnedOnWithAConfirmedAuthenticatorCodeAndThenAsksForItAtSignIn()
    {
        const string Security = "/cloud-api/auth/security";
        var (email, password) = (ProgramFixture.SuperAdminEmail, ProgramFixture.SuperAdminPassword);
        var admin = program.Client.WithToken(await program.Client.SignInAsSuperAdmin());
        static async Task<JsonElement> Json(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // A wrong password cannot fetch an authenticator key, and a made-up code ("000000") cannot
        // enable 2FA. Only a code computed from the fetched key turns it on and returns ten
        // recovery codes.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Security + "/authenticator", new { password = "wrong" })).StatusCode);
        var key = (await Json(await admin.PostAsJsonAsync(Security + "/authenticator", new { password }))).GetProperty("authenticatorKey").GetString()!;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Security + "/enable", new { password, code = "000000" })).StatusCode);
        var recovery = (await Json(await admin.PostAsJsonAsync(Security + "/enable", new { password, code = Code(key) }))).GetProperty("recoveryCodes")
            .EnumerateArray().Select(c => c.GetString()).ToList();
        Assert.Equal(10, recovery.Count);

        // The local helper returns the status and the parsed body whether or not the sign-in
        // succeeded, so refusals can be read by their message.
        async Task<(HttpStatusCode, JsonElement)> SignIn(object body)
        {
            var response = await program.Client.PostAsJsonAsync("/cloud-api/auth/login", body);
            return (response.StatusCode, await Json(response));
        }
        // Once 2FA is on, the password alone gets 401 "mfa_required". A current code or an unused
        // recovery code signs in. The same recovery code used a second time gets "mfa_invalid", so
        // each recovery code is single-use.
        var (refused, answer) = await SignIn(new { email, password });
        Assert.Equal((HttpStatusCode.Unauthorized, "mfa_required"), (refused, answer.GetProperty("message").GetString()));
        var (signedIn, session) = await SignIn(new { email, password, twoFactorCode = Code(key) });
        Assert.Equal(HttpStatusCode.OK, signedIn);
        Assert.Equal(HttpStatusCode.OK, (await SignIn(new { email, password, recoveryCode = recovery[0] })).Item1);
        (refused, answer) = await SignIn(new { email, password, recoveryCode = recovery[0] });
        Assert.Equal((HttpStatusCode.Unauthorized, "mfa_invalid"), (refused, answer.GetProperty("message").GetString()));
        // The session from the code sign-in renews the recovery codes; the renewal needs both the
        // password and a current authenticator code, and returns ten new codes.
        var renewed = await program.Client.WithToken(session.GetProperty("data").GetProperty("token").GetString()!)
            .PostAsJsonAsync(Security + "/recovery-codes", new { password, code = Code(key) });
        Assert.Equal(10, (await Json(renewed)).GetProperty("recoveryCodes").GetArrayLength());
    }
}
