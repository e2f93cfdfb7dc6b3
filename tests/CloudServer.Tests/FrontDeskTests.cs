/*
 * Exercises the tenant front-desk API over HTTP as two staff of one gym: the owner, who works
 * across every branch, and a Reception user bound to the North branch. The Reception user's reads
 * and writes are limited to North, and owner-only actions are refused to it. Gym builds that gym
 * once per fixture and caches it, so every test shares its members, plans and payments. The tests
 * therefore work on rows they made under unique names or assert with lower bounds. Member, Plan
 * and Assign build the rows most tests need, and Body turns a response into JSON or throws with
 * the server's status and text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// The tenant front desk (/cloud-api/tenant: members, plans, memberships, payments, attendance, member import,
/// reports, branch access), driven over HTTP in one provisioned gym by its owner and by a reception user bound to a
/// second branch (sign-in allows 10 a minute, so the gym and its two sign-ins are shared by the tests).
/// </summary>
public class FrontDeskTests : IClassFixture<ProgramFixture>
{
    private const string T = "/cloud-api/tenant";
    private readonly ProgramFixture _program;
    public FrontDeskTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// The two signed-in clients and the two branch ids that all tests of one fixture share.
    /// </summary>
    public sealed record Desk(HttpClient Owner, HttpClient North, Guid Main, Guid NorthBranch);
    /// <summary>
    /// Maps each fixture to the task that builds its gym. The table holds the fixture weakly, and
    /// awaiting the stored task again returns the same gym without provisioning another.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Desk>> Desks = new();

    /// <summary>A gym with its main branch, a "North" branch and a Reception user working there.</summary>
    public static Task<Desk> Gym(ProgramFixture program) => Desks.GetValue(program, async p =>
    {
        // Every name and email takes a random suffix, so this gym and its users never clash with
        // other gyms in the program.
        var admin = await p.SuperAdmin();
        var owner = Id("owner") + "@desk.test";
        var (gymId, _, _) = await admin.ProvisionGym(Id("Desk "), owner, "Owner!2026pass");
        // Read before North exists, the branch list holds just the provisioned branch, which is
        // taken as Main.
        var main = (await (await admin.GetAsync($"/cloud-api/super-admin/gyms/{gymId}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        var north = (await (await admin.PostAsJsonAsync("/cloud-api/super-admin/branches", new { gymId, name = "North" })).ReadData()).GetProperty("id").GetGuid();
        // The Reception user is bound to North when it is created, and that binding is what limits
        // the North client in every test.
        var reception = Id("rec") + "@desk.test";
        await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/gyms/{gymId}/owner-users",
            new { email = reception, password = "Rec!2026pass", fullName = "North Desk", role = "Reception", branchId = north })).ReadData();
        return new Desk(p.Client.WithToken(await p.Client.SignIn(owner, "Owner!2026pass")),
            p.Client.WithToken(await p.Client.SignIn(reception, "Rec!2026pass")), main, north);
    });

    /// <summary>
    /// The prefix plus the first 8 hex characters of a new GUID, so "Plan " becomes something like
    /// "Plan 3f9a01c2".
    /// </summary>
    private static string Id(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// A random 8-digit tail from 10,000,000 up to but not including 99,999,999 after a fixed
    /// prefix. Phones must be unique in the gym, so collisions across tests stay rare.
    /// </summary>
    private static string Phone() => "+96477" + Random.Shared.NextInt64(10_000_000, 99_999_999);

    /// <summary>The body of a successful tenant answer (these controllers answer without the ApiResponse envelope).</summary>
    public static async Task<JsonElement> Body(HttpResponseMessage response)
    {
        // The text is read before the status check, so a failure message carries the server's
        // reason as "409: ...". A test that expects a refusal checks StatusCode instead of calling
        // Body.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{(int)response.StatusCode}: {body}");
        // An empty success body, such as a 204, gives a default JsonElement whose ValueKind is
        // Undefined. Clone detaches the element so it stays usable apart from the parsed document.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// A null branchId is sent as JSON null. The members test shows that a member created this way
    /// by the North client is visible to North.
    /// </summary>
    public static async Task<Guid> Member(HttpClient staff, string name, Guid? branchId = null) =>
        (await Body(await staff.PostAsJsonAsync(T + "/members", new { fullName = name, phoneNumber = Phone(), branchId }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a plan under a unique name, so repeated calls in the shared gym never clash.
    /// </summary>
    public static async Task<Guid> Plan(HttpClient owner, int days, decimal price) =>
        (await Body(await owner.PostAsJsonAsync(T + "/plans", new { name = Id("Plan "), durationDays = days, price }))).GetProperty("id").GetGuid();

    /// <summary>
    /// amountPaid and startDate go as JSON nulls when omitted. With a null amountPaid the
    /// membership starts with nothing paid, as the payments test shows.
    /// </summary>
    public static async Task<JsonElement> Assign(HttpClient staff, Guid memberId, Guid planId, decimal? amountPaid = null, DateTime? startDate = null) =>
        await Body(await staff.PostAsJsonAsync(T + "/memberships", new { memberId, planId, amountPaid, startDate }));

    [Fact]
    public async Task MembersAreListedSearchedReadSummarisedUpdatedAndDeleted()
    {
        var desk = await Gym(_program);
        var name = Id("Ali ");
        var phone = Phone();
        // Ali is placed in Main explicitly, so the North client must not see him.
        var ali = (await Body(await desk.Owner.PostAsJsonAsync(T + "/members", new { fullName = name, phoneNumber = phone, branchId = desk.Main }))).GetProperty("id").GetGuid();
        var sara = await Member(desk.North, Id("Sara "));
        // A second member with Ali's phone is refused with 409, and a blank name with 400.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/members", new { fullName = "Twin", phoneNumber = phone })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/members", new { fullName = " " })).StatusCode);

        // take=1&skip=1 returns a single item from the second position. total still counts the
        // whole shared gym, hence the check is >= 2.
        var page = await Body(await desk.Owner.GetAsync(T + "/members?take=1&skip=1"));
        Assert.True(page.GetProperty("total").GetInt32() >= 2);
        Assert.Single(page.GetProperty("items").EnumerateArray());
        // Searching by the last 7 digits of Ali's phone finds only him, since the phone ends in a
        // random 8-digit tail.
        var found = await Body(await desk.Owner.GetAsync(T + "/members?search=" + Uri.EscapeDataString(phone[^7..])));
        Assert.Equal(ali, Assert.Single(found.GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(name, (await Body(await desk.Owner.GetAsync($"{T}/members/{ali}"))).GetProperty("fullName").GetString());
        var summary = await Body(await desk.Owner.GetAsync($"{T}/members/{ali}/summary"));
        // Without a membership, the summary state is no-membership.
        Assert.Equal("no-membership", summary.GetProperty("membership").GetProperty("state").GetString());

        // The North reception user sees and writes its own branch only.
        var seen = (await Body(await desk.North.GetAsync(T + "/members?take=200"))).GetProperty("items").EnumerateArray().Select(m => m.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(sara, seen);
        Assert.DoesNotContain(ali, seen);
        // North reading a Main member gets 404, not 403, so rows outside its branch are hidden
        // rather than refused.
        Assert.Equal(HttpStatusCode.NotFound, (await desk.North.GetAsync($"{T}/members/{ali}")).StatusCode);
        // Creating a member in another branch is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.PostAsJsonAsync(T + "/members", new { fullName = "X", branchId = desk.Main })).StatusCode);

        // The phone goes in local form with a leading 0. The check below shows "0770..." comes
        // back starting with "+964770".
        var updated = await Body(await desk.North.PutAsJsonAsync($"{T}/members/{sara}", new { fullName = "Sara K", phoneNumber = "0770" + Random.Shared.Next(1_000_000, 9_999_999), gender = "Female", notes = "VIP" }));
        Assert.Equal(("Sara K", "Female"), (updated.GetProperty("fullName").GetString(), updated.GetProperty("gender").GetString()));
        Assert.StartsWith("+964770", updated.GetProperty("phoneNumber").GetString());
        // Updating Sara to Ali's phone conflicts, just as it does on create.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PutAsJsonAsync($"{T}/members/{sara}", new { fullName = "Sara", phoneNumber = phone })).StatusCode);
        // Only the owner may delete a member, and after deletion the member reads as 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.DeleteAsync($"{T}/members/{sara}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await desk.Owner.DeleteAsync($"{T}/members/{sara}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await desk.Owner.GetAsync($"{T}/members/{sara}")).StatusCode);
    }

    [Fact]
    public async Task PlansAreManagedByTheOwnerAndKeptWhileMembershipsUseThem()
    {
        var desk = await Gym(_program);
        var context = await Body(await desk.Owner.GetAsync(T + "/plans/platform-context"));
        // Two branches: Main and the North branch added when the gym was made.
        Assert.Equal(2, context.GetProperty("branchesCount").GetInt32());
        // The currency "usd" is stored upper-case, and a new plan starts active.
        var plan = await Body(await desk.Owner.PostAsJsonAsync(T + "/plans", new { name = "Month", durationDays = 30, price = 50000, currency = "usd", classCredits = 8 }));
        var id = plan.GetProperty("id").GetGuid();
        Assert.Equal(("USD", true), (plan.GetProperty("currency").GetString(), plan.GetProperty("isActive").GetBoolean()));
        // Zero days is refused, and so is a price with three decimal places. A North reception
        // user may not create plans.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/plans", new { name = "Zero", durationDays = 0, price = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/plans", new { name = "Cents", durationDays = 1, price = 1.234 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.PostAsJsonAsync(T + "/plans", new { name = "R", durationDays = 1, price = 1 })).StatusCode);

        // The update leaves out currency, and the plan keeps USD.
        var renamed = await Body(await desk.Owner.PutAsJsonAsync($"{T}/plans/{id}", new { name = "Month+", durationDays = 31, price = 55000 }));
        Assert.Equal(("Month+", "USD"), (renamed.GetProperty("name").GetString(), renamed.GetProperty("currency").GetString()));
        // North may read a plan even though only the owner writes plans, and it sees the updated
        // 31 days.
        Assert.Equal(31, (await Body(await desk.North.GetAsync($"{T}/plans/{id}"))).GetProperty("durationDays").GetInt32());
        // A deactivated plan drops out of activeOnly=true but is still listed without that filter.
        // A new membership on it is refused with 400.
        await Body(await desk.Owner.PatchAsJsonAsync($"{T}/plans/{id}/active", new { isActive = false }));
        Assert.DoesNotContain((await Body(await desk.Owner.GetAsync(T + "/plans?activeOnly=true"))).EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);
        Assert.Contains((await Body(await desk.Owner.GetAsync(T + "/plans"))).EnumerateArray(), p => p.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/memberships", new { memberId = await Member(desk.Owner, "Late"), planId = id })).StatusCode);
        // An unused plan deletes with 204 and then reads as 404. A plan that a membership uses
        // answers 409 instead.
        Assert.Equal(HttpStatusCode.NoContent, (await desk.Owner.DeleteAsync($"{T}/plans/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await desk.Owner.GetAsync($"{T}/plans/{id}")).StatusCode);

        var used = await Plan(desk.Owner, 7, 1000);
        await Assign(desk.Owner, await Member(desk.Owner, "User"), used);
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.DeleteAsync($"{T}/plans/{used}")).StatusCode);
    }

    [Fact]
    public async Task MembershipsTakeTheirDatesAndAmountsFromThePlan()
    {
        var desk = await Gym(_program);
        var month = await Plan(desk.Owner, 30, 50000);
        var week = await Plan(desk.Owner, 7, 15000);
        var ali = await Member(desk.Owner, "Ali");
        // The start is two days ago at midnight UTC, so the end is start + 30 days and about 28
        // days remain.
        var start = DateTime.UtcNow.Date.AddDays(-2);
        var first = await Assign(desk.Owner, ali, month, 20000, start);
        var id = first.GetProperty("id").GetGuid();
        Assert.Equal(start.AddDays(30), first.GetProperty("endDate").GetDateTime().ToUniversalTime());
        // totalAmount comes from the plan price and amountPaid from the request. The paid amount
        // is also recorded as a single payment of 20000.
        Assert.Equal((50000m, 20000m), (first.GetProperty("totalAmount").GetDecimal(), first.GetProperty("amountPaid").GetDecimal()));
        var paid = await Body(await desk.Owner.GetAsync($"{T}/payments?membershipId={id}"));
        Assert.Equal(20000m, Assert.Single(paid.GetProperty("items").EnumerateArray()).GetProperty("amount").GetDecimal());
        // Ali already holds an active membership, so a second one is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/memberships", new { memberId = ali, planId = week })).StatusCode);
        // An amountPaid of 15001 exceeds the 15000 plan price and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/memberships", new { memberId = await Member(desk.Owner, "Rich"), planId = week, amountPaid = 15001 })).StatusCode);
        var listed = await Body(await desk.Owner.GetAsync($"{T}/memberships?memberId={ali}"));
        Assert.Equal(id, Assert.Single(listed.GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());

        // Renewal starts now and carries the days left over; the old membership ends.
        var renewed = await Body(await desk.Owner.PostAsJsonAsync($"{T}/memberships/{id}/renew", new { planId = week, amountPaid = 5000 }));
        // The old membership ends 28 days after today's midnight, and now is later than midnight,
        // so 27 to 28 days carry over. Adding the new plan's 7 days gives a span of 34 to 35 days.
        var days = (renewed.GetProperty("endDate").GetDateTime() - renewed.GetProperty("startDate").GetDateTime()).TotalDays;
        Assert.InRange(days, 7 + 27, 7 + 28.01);
        // The renewed membership takes the new plan's price of 15000 and the 5000 paid.
        Assert.Equal((15000m, 5000m), (renewed.GetProperty("totalAmount").GetDecimal(), renewed.GetProperty("amountPaid").GetDecimal()));
        Assert.Equal("Expired", (await Body(await desk.Owner.GetAsync($"{T}/memberships/{id}"))).GetProperty("status").GetString());
        var current = renewed.GetProperty("id").GetGuid();

        // A 61-day freeze is refused. A 10-day freeze sets the status to Frozen and moves the end
        // date out by 10 days.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync($"{T}/memberships/{current}/freeze", new { days = 61 })).StatusCode);
        var frozen = await Body(await desk.Owner.PostAsJsonAsync($"{T}/memberships/{current}/freeze", new { days = 10 }));
        Assert.Equal("Frozen", frozen.GetProperty("status").GetString());
        Assert.InRange((frozen.GetProperty("endDate").GetDateTime() - renewed.GetProperty("endDate").GetDateTime()).TotalDays, 9.99, 10.01);
        // A frozen membership cannot be renewed.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync($"{T}/memberships/{current}/renew", new { })).StatusCode);
        // Unfreezing at once brings the end date back to within a minute of its pre-freeze value,
        // so unused freeze days are taken back.
        var thawed = await Body(await desk.Owner.PostAsync($"{T}/memberships/{current}/unfreeze", null));
        Assert.Equal("Active", thawed.GetProperty("status").GetString());
        Assert.InRange((thawed.GetProperty("endDate").GetDateTime() - renewed.GetProperty("endDate").GetDateTime()).TotalMinutes, -1, 1);
        // A second unfreeze, on a membership that is already active, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsync($"{T}/memberships/{current}/unfreeze", null)).StatusCode);
        // Cancelling is for the owner only. It answers 204 and leaves the status Cancelled.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.PostAsync($"{T}/memberships/{current}/cancel", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await desk.Owner.PostAsync($"{T}/memberships/{current}/cancel", null)).StatusCode);
        Assert.Equal("Cancelled", (await Body(await desk.Owner.GetAsync($"{T}/memberships/{current}"))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task PaymentsTakeReceiptNumbersInOrderReplayByKeyAndVoidOnce()
    {
        var desk = await Gym(_program);
        var member = await Member(desk.Owner, "Payer");
        var membership = (await Assign(desk.Owner, member, await Plan(desk.Owner, 30, 50000))).GetProperty("id").GetGuid();
        // next-receipt gives the number the next payment will take, so the two payments below
        // expect next and next + 1.
        var next = (await Body(await desk.Owner.GetAsync(T + "/payments/next-receipt"))).GetProperty("nextReceiptNumber").GetInt64();
        // Builds a Card payment against the membership with the given amount and idempotency key.
        object Pay(decimal amount, string key) => new { memberId = member, membershipId = membership, amount, method = "Card", reference = "POS-1", idempotencyKey = key };
        var first = await Body(await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(10000, "first-payment")));
        var second = await Body(await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(15000, "second-payment")));
        Assert.Equal((next, next + 1), (first.GetProperty("receiptNumber").GetInt64(), second.GetProperty("receiptNumber").GetInt64()));
        // Repeating the key with the same amount returns the first payment instead of making a new
        // one. The same key with a different amount answers 409.
        var replay = await Body(await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(10000, "first-payment")));
        Assert.Equal(first.GetProperty("id").GetGuid(), replay.GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(9000, "first-payment"))).StatusCode);
        // The plan costs 50000 and 25000 is paid, so 25001 would overpay and is refused.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(25001, "too-much-1"))).StatusCode);
        // A payment that sends USD as its currency is refused, and so is a zero amount.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/payments", new { memberId = member, membershipId = membership, amount = 1, currency = "USD" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/payments", new { memberId = member, amount = 0 })).StatusCode);
        // The membership's amountPaid follows its payments: 10000 + 15000 = 25000.
        Assert.Equal(25000m, (await Body(await desk.Owner.GetAsync($"{T}/memberships/{membership}"))).GetProperty("amountPaid").GetDecimal());

        var list = await Body(await desk.Owner.GetAsync($"{T}/payments?memberId={member}"));
        // totalCount counts the payment rows, and total sums their amounts.
        Assert.Equal((2, 25000m), (list.GetProperty("totalCount").GetInt32(), list.GetProperty("total").GetDecimal()));
        var id = first.GetProperty("id").GetGuid();
        Assert.Equal("POS-1", (await Body(await desk.Owner.GetAsync($"{T}/payments/{id}"))).GetProperty("reference").GetString());
        var receipt = await Body(await desk.Owner.GetAsync($"{T}/payments/{id}/receipt"));
        Assert.Equal(("Payer", next), (receipt.GetProperty("memberName").GetString(), receipt.GetProperty("receiptNumber").GetInt64()));

        // Voiding is owner-only, and a second void finds nothing. The membership's paid amount
        // falls back to 15000, and the receipt stays readable but marked isDeleted.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.DeleteAsync($"{T}/payments/{id}")).StatusCode);
        await Body(await desk.Owner.DeleteAsync($"{T}/payments/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await desk.Owner.DeleteAsync($"{T}/payments/{id}")).StatusCode);
        Assert.Equal(15000m, (await Body(await desk.Owner.GetAsync($"{T}/memberships/{membership}"))).GetProperty("amountPaid").GetDecimal());
        Assert.True((await Body(await desk.Owner.GetAsync($"{T}/payments/{id}/receipt"))).GetProperty("isDeleted").GetBoolean());
        // The voided payment's key stays taken, so reusing it is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/payments", Pay(10000, "first-payment"))).StatusCode);
        // A payment with no membership is allowed. Its receipt number is past next + 1, so numbers
        // keep rising after a void instead of reusing the voided one.
        var third = await Body(await desk.Owner.PostAsJsonAsync(T + "/payments", new { memberId = member, amount = 500 }));
        Assert.True(third.GetProperty("receiptNumber").GetInt64() > next + 1);
    }

    [Fact]
    public async Task AttendanceNeedsAValidMembershipAndReplaysByRequestId()
    {
        var desk = await Gym(_program);
        // Both members are in Main, so the North client sees none of their visits.
        var member = await Member(desk.Owner, "Visitor", desk.Main);
        var idle = await Member(desk.Owner, "Idle", desk.Main);
        await Assign(desk.Owner, member, await Plan(desk.Owner, 30, 1000));
        var request = Guid.NewGuid();
        // The client's requestId becomes the log's id, and the visit is recorded at the member's
        // Main branch.
        var log = await Body(await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = member, requestId = request }));
        Assert.Equal((request, desk.Main), (log.GetProperty("id").GetGuid(), log.GetProperty("visitBranchId").GetGuid()));
        // Replaying the same requestId for the same member succeeds without adding a log, since
        // the count below is 2, not 3. Reusing it for another member is a conflict.
        await Body(await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = member, requestId = request }));
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = idle, requestId = request })).StatusCode);
        // A member without a membership is refused with 403, and an unknown source value with 400.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = idle })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = member, source = "gate" })).StatusCode);
        // A check-in without a requestId is accepted too.
        await Body(await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = member, notes = "evening" }));

        Assert.Equal(2, (await Body(await desk.Owner.GetAsync($"{T}/attendance?memberId={member}"))).GetProperty("total").GetInt32());
        // North counts 0 of this member's two logs, because both are at Main.
        Assert.Equal(0, (await Body(await desk.North.GetAsync($"{T}/attendance?memberId={member}"))).GetProperty("total").GetInt32());
        var today = await Body(await desk.Owner.GetAsync(T + "/attendance/daily-summary"));
        // The daily summary covers the whole shared gym, so it is only checked to be at least the
        // two logs made here.
        Assert.True(today.EnumerateArray().Sum(d => d.GetProperty("count").GetInt32()) >= 2);
        // Deleting a log is owner-only. Deleting it a second time answers 404, and the count drops
        // to 1.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.DeleteAsync($"{T}/attendance/{request}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await desk.Owner.DeleteAsync($"{T}/attendance/{request}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await desk.Owner.DeleteAsync($"{T}/attendance/{request}")).StatusCode);
        Assert.Equal(1, (await Body(await desk.Owner.GetAsync($"{T}/attendance?memberId={member}"))).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task MemberImportReportsBadRowsAndCommitsABatchOnce()
    {
        var desk = await Gym(_program);
        var taken = Phone();
        // Uses up a phone, so the third import row clashes with an existing member.
        await Body(await desk.Owner.PostAsJsonAsync(T + "/members", new { fullName = "Existing", phoneNumber = taken }));
        var (a, b) = (Phone(), Phone());
        // Expected row errors: A and B have none, and Taken has one for its used phone. Bad has
        // three, for its phone, gender and birth date formats. Twice has one for repeating B's
        // phone within the batch.
        var rows = new object[]
        {
            new { fullName = "Imported A", phoneNumber = a, email = "A@Import.test", gender = "Male", birthDate = "1990-05-01" },
            new { fullName = "Imported B", phoneNumber = b },
            new { fullName = "Taken", phoneNumber = taken },
            new { fullName = "Bad", phoneNumber = "123", gender = "M", birthDate = "1-1-1990" },
            new { fullName = "Twice", phoneNumber = b },
        };
        var batchId = Guid.NewGuid();
        var preview = await Body(await desk.Owner.PostAsJsonAsync(T + "/member-import/preview", new { batchId, branchId = desk.NorthBranch, rows }));
        // Any bad row blocks the commit: 2 valid, 3 invalid and canCommit false.
        Assert.Equal((2, 3, false), (preview.GetProperty("validCount").GetInt32(), preview.GetProperty("invalidCount").GetInt32(), preview.GetProperty("canCommit").GetBoolean()));
        var errors = preview.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("errors").GetArrayLength()).ToArray();
        Assert.Equal(new[] { 0, 0, 1, 3, 1 }, errors);
        // Reception may not import, even to preview.
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.PostAsJsonAsync(T + "/member-import/preview", new { batchId, rows })).StatusCode);

        var good = rows[..2];
        // A preview of only the two good rows yields the previewHash that a commit has to present.
        var hash = (await Body(await desk.Owner.PostAsJsonAsync(T + "/member-import/preview", new { batchId, branchId = desk.NorthBranch, rows = good }))).GetProperty("previewHash").GetString();
        // A commit without the hash is refused with 400. A commit to a different branch than the
        // preview is refused with 409, so the hash binds the branch as well as the rows.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/member-import/commit", new { batchId, branchId = desk.NorthBranch, rows = good })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PostAsJsonAsync(T + "/member-import/commit", new { batchId, branchId = desk.Main, rows = good, previewHash = hash })).StatusCode);
        // The first commit imports 2. Repeating the same batchId returns alreadyImported instead
        // of adding the rows twice.
        var done = await Body(await desk.Owner.PostAsJsonAsync(T + "/member-import/commit", new { batchId, branchId = desk.NorthBranch, rows = good, previewHash = hash }));
        Assert.Equal((2, false), (done.GetProperty("importedCount").GetInt32(), done.GetProperty("alreadyImported").GetBoolean()));
        var again = await Body(await desk.Owner.PostAsJsonAsync(T + "/member-import/commit", new { batchId, branchId = desk.NorthBranch, rows = good, previewHash = hash }));
        Assert.True(again.GetProperty("alreadyImported").GetBoolean());
        var imported = await Body(await desk.North.GetAsync(T + "/members?search=Imported"));
        Assert.Equal(2, imported.GetProperty("total").GetInt32());
        Assert.Contains(imported.GetProperty("items").EnumerateArray(), m => m.GetProperty("email").GetString() == "a@import.test");
    }

    [Fact]
    public async Task ReportsCountTheDeskAndKeepMoneyFromReception()
    {
        var desk = await Gym(_program);
        // This baseline is read first because the shared gym may already hold expiring memberships
        // from other tests.
        var expiringBefore = (await Body(await desk.Owner.GetAsync(T + "/reports/dashboard"))).GetProperty("expiringMembers").GetInt32();
        var week = await Plan(desk.Owner, 7, 15000);
        var name = Id("Soon ");
        var soon = await Member(desk.Owner, name);
        // Soon is on a 7-day plan from 4 days ago, so it ends in 3 days. It has 5000 of 15000
        // paid, leaving 10000 due.
        await Assign(desk.Owner, soon, week, 5000, DateTime.UtcNow.Date.AddDays(-4));
        var lapsedName = Id("Lapsed ");
        // Lapsed started 10 days ago on a 7-day plan, so it ended 3 days ago.
        await Assign(desk.Owner, await Member(desk.Owner, lapsedName), week, null, DateTime.UtcNow.Date.AddDays(-10));
        var longName = Id("Long "); // started long ago, ends in two days
        await Assign(desk.Owner, await Member(desk.Owner, longName), await Plan(desk.Owner, 35, 15000), null, DateTime.UtcNow.Date.AddDays(-33));
        // One check-in for Soon, so today's attendance and the attendance and peak-hour reports
        // each have at least one entry.
        await Body(await desk.Owner.PostAsJsonAsync(T + "/attendance", new { memberId = soon }));

        var dashboard = await Body(await desk.Owner.GetAsync(T + "/reports/dashboard"));
        Assert.True(dashboard.GetProperty("totalMembers").GetInt32() >= 2);
        Assert.True(dashboard.GetProperty("receiptsRevenue").GetDecimal() >= 5000);
        Assert.True(dashboard.GetProperty("todayAttendance").GetInt32() >= 1);
        Assert.Equal(expiringBefore + 2, dashboard.GetProperty("expiringMembers").GetInt32()); // the two ending within a week, not the lapsed one
        // The North reception user gets the dashboard with monthRevenue null, and the revenue
        // report is forbidden to it.
        Assert.Equal(JsonValueKind.Null, (await Body(await desk.North.GetAsync(T + "/reports/dashboard"))).GetProperty("monthRevenue").ValueKind);
        var revenue = await Body(await desk.Owner.GetAsync(T + "/reports/revenue"));
        Assert.True(revenue.EnumerateArray().Sum(d => d.GetProperty("total").GetDecimal()) >= 5000);
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.GetAsync(T + "/reports/revenue")).StatusCode);
        // A range whose from date is after its to date is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.GetAsync(T + "/reports/revenue?from=2026-06-01&to=2026-01-01")).StatusCode);
        Assert.True((await Body(await desk.Owner.GetAsync(T + "/reports/attendance"))).EnumerateArray().Sum(d => d.GetProperty("checkIns").GetInt32()) >= 1);
        Assert.True((await Body(await desk.Owner.GetAsync(T + "/reports/peak-hours"))).EnumerateArray().Sum(h => h.GetProperty("count").GetInt32()) >= 1);

        var expiring = await Body(await desk.Owner.GetAsync(T + "/reports/expiring-memberships/search?search=" + Uri.EscapeDataString(name)));
        var row = Assert.Single(expiring.GetProperty("items").EnumerateArray());
        // The expiring search finds Soon by name, with amountDue 15000 - 5000 = 10000.
        Assert.Equal((soon, 10000m), (row.GetProperty("memberId").GetGuid(), row.GetProperty("amountDue").GetDecimal()));
        Assert.True((await Body(await desk.Owner.GetAsync(T + "/reports/expiring-memberships"))).GetProperty("total").GetInt32() >= 1);
        // Long, which ends in two days, is in the expiring list as well.
        Assert.Single((await Body(await desk.Owner.GetAsync(T + "/reports/expiring-memberships/search?search=" + Uri.EscapeDataString(longName)))).GetProperty("items").EnumerateArray());
        var expired = await Body(await desk.Owner.GetAsync(T + "/reports/expired-memberships/search?search=" + Uri.EscapeDataString(lapsedName)));
        // Lapsed shows in the expired list with daysOverdue 3: 10 days since the start less the
        // 7-day plan.
        Assert.Equal(3, Assert.Single(expired.GetProperty("items").EnumerateArray()).GetProperty("daysOverdue").GetInt32());
        // Soon has not ended, so the expired search finds nothing for it.
        Assert.Empty((await Body(await desk.Owner.GetAsync(T + "/reports/expired-memberships/search?search=" + Uri.EscapeDataString(name)))).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task BranchAccessLetsAMembershipInOnlyAtTheBranchesItAllows()
    {
        var desk = await Gym(_program);
        var member = await Member(desk.Owner, "Traveller", desk.Main);
        var membership = (await Assign(desk.Owner, member, await Plan(desk.Owner, 30, 1000))).GetProperty("id").GetGuid();
        // North reception sees only its own branch, and the owner sees both.
        Assert.Single((await Body(await desk.North.GetAsync(T + "/branch-access/branches"))).EnumerateArray());
        Assert.Equal(2, (await Body(await desk.Owner.GetAsync(T + "/branch-access/branches"))).GetArrayLength());
        var rows = await Body(await desk.Owner.GetAsync($"{T}/branch-access/members/{member}"));
        // A new membership starts in Home mode, tied to the member's home branch, Main.
        Assert.Equal(("Home", desk.Main), (rows[0].GetProperty("mode").GetString(), rows[0].GetProperty("homeBranchId").GetGuid()));

        // At North, the Home-mode membership is refused with 409. The owner's own check-in request
        // gets 400.
        Assert.Equal(HttpStatusCode.Conflict, (await desk.North.PostAsJsonAsync(T + "/branch-access/check-in", new { requestId = Guid.NewGuid(), memberId = member })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PostAsJsonAsync(T + "/branch-access/check-in", new { requestId = Guid.NewGuid(), memberId = member })).StatusCode);
        // Selected mode with both branches. version must match the stored one, which is 1 for a
        // new membership.
        var both = new { mode = "Selected", branchIds = new[] { desk.Main, desk.NorthBranch }, version = 1 };
        Assert.Equal(HttpStatusCode.Forbidden, (await desk.North.PutAsJsonAsync($"{T}/branch-access/memberships/{membership}", both)).StatusCode);
        // An empty Selected list is refused, and a stale version of 5 is a conflict.
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.Owner.PutAsJsonAsync($"{T}/branch-access/memberships/{membership}", new { mode = "Selected", branchIds = Array.Empty<Guid>(), version = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await desk.Owner.PutAsJsonAsync($"{T}/branch-access/memberships/{membership}", both with { version = 5 })).StatusCode);
        // The accepted update moves version to 2 and stores both branch ids.
        Assert.Equal(2, (await Body(await desk.Owner.PutAsJsonAsync($"{T}/branch-access/memberships/{membership}", both))).GetProperty("version").GetInt32());
        Assert.Equal(2, (await Body(await desk.Owner.GetAsync($"{T}/branch-access/members/{member}")))[0].GetProperty("branchIds").GetArrayLength());

        var request = Guid.NewGuid();
        // North now lets the member in, and the same requestId sent again answers duplicate true.
        var entry = await Body(await desk.North.PostAsJsonAsync(T + "/branch-access/check-in", new { requestId = request, memberId = member }));
        Assert.Equal((true, false), (entry.GetProperty("allow").GetBoolean(), entry.GetProperty("duplicate").GetBoolean()));
        Assert.True((await Body(await desk.North.PostAsJsonAsync(T + "/branch-access/check-in", new { requestId = request, memberId = member }))).GetProperty("duplicate").GetBoolean());
        // Only one attendance log results, recorded at North, so the duplicate check-in wrote
        // nothing.
        var visits = await Body(await desk.Owner.GetAsync($"{T}/attendance?memberId={member}"));
        Assert.Equal(desk.NorthBranch, Assert.Single(visits.GetProperty("items").EnumerateArray()).GetProperty("visitBranchId").GetGuid());
    }
}

/// <summary>The membership expiry worker on its own program: its first pass (a minute after the start) ends memberships past their end date.</summary>
public class MembershipExpiryTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture _program;
    public MembershipExpiryTests(ProgramFixture program) => _program = program;

    [Fact]
    public async Task TheWorkerMarksEndedMembershipsExpired()
    {
        // IClassFixture gives this class its own fixture, so Gym builds a new gym on this program.
        var desk = await FrontDeskTests.Gym(_program);
        var week = await FrontDeskTests.Plan(desk.Owner, 7, 1000);
        // Ended is on a 7-day plan from 10 days ago and is past its end. Running starts now and
        // must stay Active.
        var ended = (await FrontDeskTests.Assign(desk.Owner, await FrontDeskTests.Member(desk.Owner, "Ended"), week, null, DateTime.UtcNow.Date.AddDays(-10))).GetProperty("id").GetGuid();
        var running = (await FrontDeskTests.Assign(desk.Owner, await FrontDeskTests.Member(desk.Owner, "Running"), week)).GetProperty("id").GetGuid();
        using var db = _program.Database.Context();
        // Polls each second for up to 100 seconds, which leaves room for the worker's first pass.
        // It stops as soon as Ended is no longer Active.
        var deadline = DateTime.UtcNow.AddSeconds(100);
        while (DateTime.UtcNow < deadline && await db.TenantMemberships.AnyAsync(m => m.Id == ended && m.Status == "Active"))
            await Task.Delay(1000);
        // Reads both statuses after the wait: Ended must be Expired and Running left Active.
        var statuses = await db.TenantMemberships.Where(m => m.Id == ended || m.Id == running).ToDictionaryAsync(m => m.Id, m => m.Status);
        Assert.Equal(("Expired", "Active"), (statuses[ended], statuses[running]));
    }
}
