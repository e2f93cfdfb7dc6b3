/*
 * Drives the member portal (/cloud-api/member-portal) with browser-like clients that keep their
 * session in cookies. The gym's staff actions are made through the owner's bearer token. One gym,
 * plan, member and signed-in portal are built per fixture and shared by the tests, which read and
 * add to that shared data. Member, Assign and Body come from FrontDeskTests through the static
 * import. A portal account exists only after the owner invites the member and the invite token is
 * activated with a password. Tests that need clean lists create a member of their own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>The program with the Stripe stand-in (stubs/) behind the member portal's renewal checkout.</summary>
public sealed class MemberPortalProgram : StubbedProgram
{
    /// <summary>
    /// The Stripe API base is pointed at the stubs host, which is why the renewal checkout URL
    /// begins with the stub URL.
    /// </summary>
    protected override IDictionary<string, string> Settings => new Dictionary<string, string>
    {
        ["Stripe__ApiBase"] = Stubs.Url,
        ["Stripe__SecretKey"] = "sk_test_portal",
    };
}

/// <summary>
/// The member portal (/cloud-api/member-portal), used as a member whose portal account the gym's staff invited: the
/// staff side (members, plans, memberships, payments, attendance, classes, training) is driven by the gym owner.
/// </summary>
public class MemberPortalTests(MemberPortalProgram program) : IClassFixture<MemberPortalProgram>
{
    private const string T = "/cloud-api/tenant";
    private const string P = "/cloud-api/member-portal";

    /// <summary>
    /// The shared gym: the owner client, the member's signed-in portal client, and the ids and plan
    /// name that tests compare against.
    /// </summary>
    public sealed record Site(HttpClient Owner, HttpClient Portal, Guid Member, Guid Plan, string PlanName, Guid Membership);
    /// <summary>
    /// Keyed by fixture instance, so each program gets its own setup. Caching the Task lets every
    /// test await the same setup instead of provisioning another gym.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Site>> Sites = new();

    /// <summary>A gym with a member on a 30-day plan (20000 of 50000 paid), signed in to the portal.</summary>
    private Task<Site> Gym() => Sites.GetValue(program, async p =>
    {
        var admin = await p.SuperAdmin();
        // A unique owner email per setup, because gyms from other fixtures share the database.
        var email = "owner" + Guid.NewGuid().ToString("N")[..8] + "@portal.test";
        await admin.ProvisionGym("Portal gym", email, "Owner!2026pass");
        var owner = p.Client.WithToken(await p.Client.SignIn(email, "Owner!2026pass"));
        var member = await Member(owner, "Portal member");
        var planName = "Monthly " + Guid.NewGuid().ToString("N")[..6];
        // A 30-day plan priced 50000, with a unique name that the renewal test looks up by name.
        var plan = (await Body(await owner.PostAsJsonAsync(T + "/plans", new { name = planName, durationDays = 30, price = 50000 }))).GetProperty("id").GetGuid();
        // Only 20000 of the 50000 is paid, which leaves the 30000 debt checked in the profile
        // test.
        var membership = (await Assign(owner, member, plan, 20000)).GetProperty("id").GetGuid();
        var portal = Browser(p);
        // The invite token is activated with a password. The portal client's cookies then hold the
        // member's session.
        await Body(await portal.PostAsJsonAsync(P + "/auth/activate", new { token = await Invite(owner, member), password = "Member!2026" }));
        return new Site(owner, portal, member, plan, planName, membership);
    });

    /// <summary>A client as the portal's page is: its own cookies, the browser header and the program's origin.</summary>
    private static HttpClient Browser(ProgramFixture p)
    {
        // Each client gets its own cookie container, so signing in or out in one client never
        // affects another client's session.
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = p.BaseAddress };
        client.DefaultRequestHeaders.Add("X-CGYM-Browser", "1");
        // GetLeftPart(Authority) keeps the scheme, host and port, which is the Origin a page from
        // the program itself would send.
        client.DefaultRequestHeaders.Add("Origin", p.BaseAddress.GetLeftPart(UriPartial.Authority));
        return client;
    }

    /// <summary>
    /// A fresh requestId with version 0. The invite returns a token for activation.
    /// </summary>
    private static async Task<string> Invite(HttpClient owner, Guid member) =>
        (await Body(await owner.PostAsJsonAsync($"{T}/members/{member}/portal/invite", new { requestId = Guid.NewGuid(), version = 0 })))
        .GetProperty("inviteToken").GetString()!;

    private static IEnumerable<Guid> Ids(JsonElement list) => list.EnumerateArray().Select(x => x.GetProperty("id").GetGuid());

    [Fact]
    public async Task ActivationAndLoginOpenThePortalWhichRefusesWrongPasswordsAndStaffTokens()
    {
        var site = await Gym();
        var member = await Member(site.Owner, "Newcomer");
        var invite = await Body(await site.Owner.PostAsJsonAsync($"{T}/members/{member}/portal/invite", new { requestId = Guid.NewGuid(), version = 0 }));
        var (code, token) = (invite.GetProperty("loginCode").GetString()!, invite.GetProperty("inviteToken").GetString()!);
        var browser = Browser(program);
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsJsonAsync(P + "/auth/activate", new { token = new string('A', 64), password = "Member!2026" })).StatusCode);
        // Activation returns the same login code that the invite gave, under the name
        // "login_code".
        Assert.Equal(code, (await Body(await browser.PostAsJsonAsync(P + "/auth/activate", new { token, password = "Member!2026" }))).GetProperty("login_code").GetString());
        // The invite token cannot be activated a second time, even with a different password.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.PostAsJsonAsync(P + "/auth/activate", new { token, password = "Other!2026x" })).StatusCode);

        var other = Browser(program);
        // A fresh client with a wrong password gets 401, and without a session /me is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.PostAsJsonAsync(P + "/auth/login", new { loginCode = code, password = "Wrong!2026x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync(P + "/me")).StatusCode);
        await Body(await other.PostAsJsonAsync(P + "/auth/login", new { loginCode = code, password = "Member!2026" }));
        Assert.Equal(member, (await Body(await other.GetAsync(P + "/me"))).GetProperty("id").GetGuid());
        // The owner's staff bearer token does not open the portal.
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Owner.GetAsync(P + "/me")).StatusCode);
        // Logout returns 204, and the same client's cookie no longer opens /me.
        Assert.Equal(HttpStatusCode.NoContent, (await other.PostAsync(P + "/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync(P + "/me")).StatusCode);
    }

    [Fact]
    public async Task MeAndProfileShowTheMembershipDebtByCurrencyAndEntry()
    {
        var site = await Gym();
        var me = await Body(await site.Portal.GetAsync(P + "/me"));
        Assert.Equal(("Portal member", "Active", site.PlanName), (me.GetProperty("name").GetString(), me.GetProperty("currentStatus").GetString(), me.GetProperty("planName").GetString()));
        var profile = await Body(await site.Portal.GetAsync(P + "/profile"));
        Assert.Equal(site.Membership, Assert.Single(Ids(profile.GetProperty("memberships"))));
        var debt = Assert.Single(profile.GetProperty("debtByCurrency").EnumerateArray());
        // One currency row: 50000 price minus 20000 paid gives 30000 IQD.
        Assert.Equal(("IQD", 30000m), (debt.GetProperty("currency").GetString(), debt.GetProperty("amount").GetDecimal()));
        // The member may still enter while in debt.
        Assert.True(profile.GetProperty("canEnter").GetBoolean());
        Assert.True((await Body(await site.Portal.GetAsync(P + "/overview"))).TryGetProperty("packages", out _));
    }

    [Fact]
    public async Task VisitsAndAttendanceListTheMembersOwnCheckIns()
    {
        var site = await Gym();
        var log = (await Body(await site.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = site.Member, requestId = Guid.NewGuid() }))).GetProperty("id").GetGuid();
        var other = await Member(site.Owner, "Someone else");
        // Another member paid in full checks in too, so that the portal lists have someone else's
        // row to leave out.
        await Assign(site.Owner, other, site.Plan, 50000);
        await Body(await site.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = other, requestId = Guid.NewGuid() }));
        Assert.Contains(log, Ids((await Body(await site.Portal.GetAsync(P + "/visits"))).GetProperty("items")));
        var attendance = (await Body(await site.Portal.GetAsync(P + "/attendance"))).GetProperty("items");
        // Attendance holds exactly this one check-in, while visits is only required to contain it.
        Assert.Equal([log], Ids(attendance));
    }

    [Fact]
    public async Task ReceiptsAndPaymentsListAndShowOnlyTheMembersOwn()
    {
        var site = await Gym();
        // A card payment of 5000 against the shared membership, with a reference that the receipt
        // is found by below.
        await Body(await site.Owner.PostAsJsonAsync(T + "/payments", new { memberId = site.Member, membershipId = site.Membership, amount = 5000, method = "Card", reference = "POS-7", idempotencyKey = "portal-pay-" + Guid.NewGuid().ToString("N")[..8] }));
        var receipts = (await Body(await site.Portal.GetAsync(P + "/receipts"))).GetProperty("items");
        // At least the assignment payment and this one. Other tests share the site and may add
        // more.
        Assert.True(receipts.GetArrayLength() >= 2);
        var card = receipts.EnumerateArray().First(r => r.GetProperty("reference").GetString() == "POS-7");
        Assert.Equal(5000m, (await Body(await site.Portal.GetAsync($"{P}/receipts/{card.GetProperty("id")}"))).GetProperty("invoice").GetProperty("amount").GetDecimal());
        var payments = (await Body(await site.Portal.GetAsync(P + "/payments"))).GetProperty("payments");
        // Payments and receipts count the same rows.
        Assert.Equal(receipts.GetArrayLength(), payments.GetArrayLength());
        var detail = await Body(await site.Portal.GetAsync($"{P}/payments/{card.GetProperty("id")}"));
        Assert.Equal(("Portal member", "POS-7"), (detail.GetProperty("memberName").GetString(), detail.GetProperty("reference").GetString()));

        var other = await Member(site.Owner, "Other payer");
        var paid = (await Assign(site.Owner, other, site.Plan, 50000)).GetProperty("id").GetGuid();
        await using var db = program.Database.Context();
        // The other member's payment id is read from the database, because the portal would never
        // show it.
        var theirs = await db.TenantPayments.Where(x => x.MembershipId == paid).Select(x => x.Id).SingleAsync();
        // Another member's payment is answered with 404 through both receipts and payments.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Portal.GetAsync($"{P}/receipts/{theirs}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await site.Portal.GetAsync($"{P}/payments/{theirs}")).StatusCode);
    }

    [Fact]
    public async Task ClassesAreListedBookedAndCancelledByTheMember()
    {
        var site = await Gym();
        // Classes start at 17:00 UTC on a day a few days ahead, with a capacity of 5.
        object Class(string title, int days) => new { title, trainerName = "", startsAt = DateTime.UtcNow.Date.AddDays(days).AddHours(17), durationMinutes = 60, capacity = 5, location = "Hall", notes = "" };
        var spin = (await Body(await site.Owner.PostAsJsonAsync(T + "/classes", Class("Spin", 2)))).GetProperty("id").GetGuid();
        var yoga = (await Body(await site.Owner.PostAsJsonAsync(T + "/classes", Class("Yoga", 3)))).GetProperty("id").GetGuid();
        var gone = (await Body(await site.Owner.PostAsJsonAsync(T + "/classes", Class("Gone", 4)))).GetProperty("id").GetGuid();
        // The deleted class is left out of the upcoming list, and booking it is refused with 409.
        await site.Owner.DeleteAsync($"{T}/classes/{gone}");
        var upcoming = Ids((await Body(await site.Portal.GetAsync(P + "/classes"))).GetProperty("sessions")).ToList();
        Assert.Contains(spin, upcoming);
        Assert.DoesNotContain(gone, upcoming);

        var booked = await Body(await site.Portal.PostAsync($"{P}/classes/{spin}/book", null));
        Assert.False(booked.GetProperty("alreadyBooked").GetBoolean());
        // Booking the same class again reports alreadyBooked instead of adding a second booking.
        Assert.True((await Body(await site.Portal.PostAsync($"{P}/classes/{spin}/book", null))).GetProperty("alreadyBooked").GetBoolean());
        await Body(await site.Portal.PostAsync($"{P}/classes/{yoga}/book", null));
        Assert.Equal(HttpStatusCode.Conflict, (await site.Portal.PostAsync($"{P}/classes/{gone}/book", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await site.Portal.PostAsync($"{P}/classes/{Guid.NewGuid()}/book", null)).StatusCode);
        var bookings = (await Body(await site.Portal.GetAsync(P + "/bookings"))).GetProperty("items").EnumerateArray().ToList();
        // Filtered to these two classes, the later Yoga class comes before Spin.
        Assert.Equal([yoga, spin], bookings.Select(b => b.GetProperty("sessionId").GetGuid()).Where(s => s == spin || s == yoga));

        var booking = booked.GetProperty("bookingId").GetGuid();
        // The cancel's value flag is false the first time and true when the cancel is repeated.
        Assert.False((await Body(await site.Portal.PostAsync($"{P}/class-bookings/{booking}/cancel", null))).GetProperty("value").GetBoolean());
        Assert.True((await Body(await site.Portal.PostAsync($"{P}/class-bookings/{booking}/cancel", null))).GetProperty("value").GetBoolean());
        var spinRow = (await Body(await site.Portal.GetAsync(P + "/classes"))).GetProperty("sessions").EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == spin);
        // After the cancel, Spin shows as not booked with zero bookings.
        Assert.Equal((false, 0), (spinRow.GetProperty("booked").GetBoolean(), spinRow.GetProperty("currentBookings").GetInt32()));
    }

    [Fact]
    public async Task TrainingShowsTheMembersPackagesAndSessions()
    {
        var site = await Gym();
        var trainer = (await Body(await site.Owner.PostAsJsonAsync(T + "/training/trainers", new { fullName = "Coach" }))).GetProperty("id").GetGuid();
        // Ten sessions valid for 60 days. The package id appears in the overview's packages.
        var package = (await Body(await site.Owner.PostAsJsonAsync(T + "/training/packages", new { memberId = site.Member, trainerId = trainer, name = "PT", totalSessions = 10, validDays = 60, price = 1000, amountPaid = 0, idempotencyKey = "portal-pkg-" + Guid.NewGuid().ToString("N")[..8] }))).GetProperty("id").GetGuid();
        var session = (await Body(await site.Owner.PostAsJsonAsync(T + "/training/sessions", new { packageId = package, startsAt = DateTime.UtcNow.Date.AddDays(6).AddHours(9), durationMinutes = 60, idempotencyKey = "portal-ses-" + Guid.NewGuid().ToString("N")[..8] }))).GetProperty("id").GetGuid();
        var overview = await Body(await site.Portal.GetAsync(P + "/overview"));
        Assert.Contains(package, Ids(overview.GetProperty("packages")));
        // The session lists its trainer's name in the overview.
        Assert.Equal("Coach", overview.GetProperty("sessions").EnumerateArray().Single(s => s.GetProperty("id").GetGuid() == session).GetProperty("trainerName").GetString());
        Assert.Contains(session, Ids((await Body(await site.Portal.GetAsync(P + "/training"))).GetProperty("items")));
    }

    [Fact]
    public async Task RenewCheckoutStartsOnePendingRenewalAfterTheCurrentMembership()
    {
        var site = await Gym();
        var member = await Member(site.Owner, "Renewer"); // a member of their own: the pending renewal stays out of the others' lists
        // Fully paid, so the renewal below starts from this membership's end date.
        var membership = (await Assign(site.Owner, member, site.Plan, 50000)).GetProperty("id").GetGuid();
        var portal = Browser(program);
        await Body(await portal.PostAsJsonAsync(P + "/auth/activate", new { token = await Invite(site.Owner, member), password = "Member!2026" }));
        // A copy of the shared site pointed at this member's own portal and membership. The shared
        // cache is left unchanged.
        site = site with { Portal = portal, Membership = membership };
        // An empty plan name gives 400 and an unknown plan gives 404, before any checkout is
        // created.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Portal.PostAsJsonAsync(P + "/renew-checkout", new { planName = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await site.Portal.PostAsJsonAsync(P + "/renew-checkout", new { planName = "No such plan" })).StatusCode);
        var started = await Body(await site.Portal.PostAsJsonAsync(P + "/renew-checkout", new { planName = site.PlanName }));
        // The checkout URL comes from the Stripe stub, under its session path.
        Assert.StartsWith(program.Stubs.Url + "/stripe/checkout/cs_test_", started.GetProperty("checkoutUrl").GetString());
        // A second checkout while one is pending is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await site.Portal.PostAsJsonAsync(P + "/renew-checkout", new { planName = site.PlanName })).StatusCode);
        Assert.True((await Body(await site.Portal.GetAsync(P + "/me"))).GetProperty("hasPendingRequest").GetBoolean());

        await using var db = program.Database.Context();
        var renewal = await db.TenantMemberships.SingleAsync(m => m.Id == Guid.Parse(started.GetProperty("transactionId").GetString()!));
        var current = await db.TenantMemberships.SingleAsync(m => m.Id == site.Membership);
        // The transaction id is the renewal membership's id. It waits as PendingPayment for the
        // full 50000, with nothing paid, and starts the day after the current membership ends.
        Assert.Equal(("PendingPayment", 50000m, 0m, current.EndDate.AddDays(1)), (renewal.Status, renewal.TotalAmount, renewal.AmountPaid, renewal.StartDate));
    }
}
