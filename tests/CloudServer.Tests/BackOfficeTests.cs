/*
 * Exercises the gym back office over HTTP against one gym per ProgramFixture, provisioned once and
 * cached with an owner, an Accountant and a Reception client. Expense and Rule build request
 * bodies; Body and Member come from FrontDeskTests through the static import. Because the tests
 * share that gym and their order is not fixed, each one isolates its data: fresh request ids, a
 * past date for the expense list and summary, random serials, and ">=" where another test may add
 * to the same total. Many assertions check idempotent replays (same request id) and optimistic
 * versions, where a stale version answers 409.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>
/// The gym's back office (/cloud-api/tenant: expenses and their categories, recurring expenses and their worker, cash
/// shifts, the daily close, equipment, support tickets with the platform's support inbox), driven over HTTP in one
/// provisioned gym by its owner, an accountant and a reception user (sign-in allows 10 a minute, so they are shared).
/// Cash control is switched on by the cash test, so the other tests approve only non-cash expenses.
/// </summary>
public class BackOfficeTests : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// This is the route prefix that every tenant call here is built from.
    /// </summary>
    private const string T = "/cloud-api/tenant";
    /// <summary>
    /// Payment method 2 is the one these tests treat as non-cash. Method 0 is cash: the cash test
    /// approves a method-0 expense against an open shift, and a paid equipment service books one.
    /// </summary>
    private const int Transfer = 2;
    private readonly ProgramFixture _program;
    public BackOfficeTests(ProgramFixture program) => _program = program;

    private sealed record Office(HttpClient Owner, HttpClient Accountant, HttpClient Desk);
    /// <summary>
    /// The cache is keyed by the fixture and stores the Task rather than its result. Concurrent
    /// first calls therefore share one provisioning and the same three signed-in clients, and the
    /// entry goes away with the fixture.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Office>> Offices = new();

    private Task<Office> Gym() => Offices.GetValue(_program, async p =>
    {
        var email = Guid.NewGuid().ToString("N")[..8] + "@office.test";
        await (await p.SuperAdmin()).ProvisionGym("Office " + email, email, "Owner!2026pass");
        var owner = p.Client.WithToken(await p.Client.SignIn(email, "Owner!2026pass"));
        async Task<HttpClient> Staff(string role)
        {
            var staff = role + email;
            // ReadData throws with the body if the owner's invite fails, so a broken invite stops
            // the whole cached setup instead of a later sign-in failing vaguely.
            await (await owner.PostAsJsonAsync(T + "/staff/invite", new { email = staff, password = "Staff!2026pass", fullName = role + " One", role })).ReadData();
            return p.Client.WithToken(await p.Client.SignIn(staff, "Staff!2026pass"));
        }
        return new Office(owner, await Staff("Accountant"), await Staff("Reception"));
    });

    /// <summary>
    /// Each call gets a new request id unless one is given, so replay is opt-in. The date defaults
    /// to today's UTC midnight.
    /// </summary>
    private static object Expense(decimal amount, string currency = "IQD", Guid? requestId = null, Guid? categoryId = null, DateTime? date = null, int method = Transfer, string description = "Rent") =>
        new { categoryId, amount, date = date ?? DateTime.UtcNow.Date, paymentMethod = method, description, currency, requestId = requestId ?? Guid.NewGuid() };

    [Fact]
    public async Task ExpenseCategoriesAreCreatedRenamedListedAndDeleted()
    {
        var gym = await Gym();
        // Both the owner and the accountant may create categories. A whitespace-only name is
        // refused, and a rename trims the name, so " Rent & lease " is stored as "Rent & lease". A
        // delete answers 204 and removes the category from the list.
        var rent = await Body(await gym.Owner.PostAsJsonAsync(T + "/expenses/categories", new { name = "Rent", color = "#f00" }));
        var id = rent.GetProperty("id").GetGuid();
        await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses/categories", new { name = "Power" }));
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/expenses/categories", new { name = " " })).StatusCode);
        Assert.Equal("Rent & lease", (await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/categories/{id}", new { name = " Rent & lease " }))).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.DeleteAsync($"{T}/expenses/categories/{id}")).StatusCode);
        var names = (await Body(await gym.Owner.GetAsync(T + "/expenses/categories"))).EnumerateArray().Select(c => c.GetProperty("name").GetString()).ToList();
        Assert.Contains("Power", names);
        Assert.DoesNotContain("Rent & lease", names);
        // A deleted category no longer takes expenses.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(10, categoryId: id))).StatusCode);
    }

    [Fact]
    public async Task ExpensesAreCreatedUpdatedApprovedSummarisedPerCurrencyAndDeleted()
    {
        var gym = await Gym();
        var category = (await Body(await gym.Owner.PostAsJsonAsync(T + "/expenses/categories", new { name = "Rent" }))).GetProperty("id").GetGuid();
        // Every expense here falls on a fixed 2025 day, so the date-filtered list and summaries
        // see only this test's rows, not today's rows from the other tests.
        var day = new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        var rent = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(250000, categoryId: category, date: day)))).GetProperty("id").GetGuid();
        var water = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(5000, date: day, description: "Water")))).GetProperty("id").GetGuid();
        // The currency "usd" is accepted in lower case. GBP is refused, and so is 10.123, which
        // has three decimal places.
        var software = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(120.50m, "usd", date: day)))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(10, "GBP"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(10.123m))).StatusCode);

        var updated = await Body(await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{water}", Expense(6000, date: day, description: "Water bill")));
        Assert.Equal((6000m, "Water bill"), (updated.GetProperty("amount").GetDecimal(), updated.GetProperty("description").GetString()));
        var approved = await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{rent}/approve", new { status = 1 }));
        Assert.Equal((1, "Rent"), (approved.GetProperty("approvalStatus").GetInt32(), approved.GetProperty("categoryName").GetString()));
        await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{software}/approve", new { status = 1 }));
        // Water is deleted before the totals are read, so they hold only Rent (250000 IQD,
        // approved) and Software (120.50 USD, approved). totalCount is 2 across both currencies,
        // and the IQD summary shows nothing pending. Deleting Water a second time answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.DeleteAsync($"{T}/expenses/{water}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.DeleteAsync($"{T}/expenses/{water}")).StatusCode);

        var list = await Body(await gym.Owner.GetAsync($"{T}/expenses?from=2025-03-10&to=2025-03-10"));
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
        // Summaries are per currency. IQD shows only Rent under byCategory, because the USD
        // software expense has no category. A currency outside the accepted set, such as EUR,
        // answers 400.
        var iqd = await Body(await gym.Owner.GetAsync($"{T}/expenses/summary?from=2025-03-10&to=2025-03-10&currency=IQD"));
        Assert.Equal((250000m, 0m), (iqd.GetProperty("approvedTotal").GetDecimal(), iqd.GetProperty("pendingTotal").GetDecimal()));
        Assert.Equal("Rent", Assert.Single(iqd.GetProperty("byCategory").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(120.50m, (await Body(await gym.Owner.GetAsync($"{T}/expenses/summary?from=2025-03-10&to=2025-03-10&currency=usd"))).GetProperty("approvedTotal").GetDecimal());
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.GetAsync($"{T}/expenses/summary?currency=EUR")).StatusCode);
    }

    [Fact]
    public async Task ExpensesReplayByRequestAndNeedAnIndependentApprover()
    {
        var gym = await Gym();
        var request = Guid.NewGuid();
        var first = await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(700, requestId: request));
        // The same request id with the same body returns the first expense and the header
        // Idempotency-Replayed: true. The same id with a different amount (701) answers 409. A
        // body without a request id, currency and description answers 400.
        var replay = await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(700, requestId: request));
        Assert.Equal((await Body(first)).GetProperty("id").GetGuid(), (await Body(replay)).GetProperty("id").GetGuid());
        Assert.Equal("true", replay.Headers.GetValues("Idempotency-Replayed").Single());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(701, requestId: request))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/expenses", new { amount = 1, date = DateTime.UtcNow.Date, paymentMethod = Transfer })).StatusCode);

        // The creator approves only as owner, with an explicit override and a reason; a rejection needs a note.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/expenses/{request}/approve", new { status = 1 })).StatusCode);
        // The accountant's own override is forbidden (403), so the override belongs to the owner
        // alone.
        var own = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(50)))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{own}/approve", new { status = 1, note = "my own pens", ownExpenseOverride = true })).StatusCode);
        // The owner creates this expense, but the accountant edits it, and that edit leaves the
        // accountant unable to approve it (409).
        var edited = (await Body(await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(80)))).GetProperty("id").GetGuid();
        await Body(await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{edited}", Expense(90)));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{edited}/approve", new { status = 1 })).StatusCode);
        await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{request}/approve", new { status = 1, note = "owner's own rent", ownExpenseOverride = true }));
        // Rejection is status 2. It needs a note: without one it answers 400, and with one it
        // answers 2. A rejected expense can no longer be approved, an approved one can no longer
        // be edited (both 409), and Reception cannot read expenses at all.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PutAsJsonAsync($"{T}/expenses/{own}/approve", new { status = 2 })).StatusCode);
        Assert.Equal(2, (await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{own}/approve", new { status = 2, note = "duplicate" }))).GetProperty("approvalStatus").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/expenses/{own}/approve", new { status = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/expenses/{request}", Expense(1))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.GetAsync(T + "/expenses")).StatusCode);
    }

    /// <summary>
    /// The request id is also the rule's id, as the update and status routes show. Exactly one of
    /// days or months is set, and version carries the optimistic check.
    /// </summary>
    private static object Rule(Guid id, decimal amount, DateTime due, int days = 0, int months = 0, int version = 0, string description = "Rent") =>
        new { requestId = id, description, amount, paymentMethod = Transfer, intervalDays = days, intervalMonths = months, nextDueAt = due, version };

    [Fact]
    public async Task RecurringExpensesAreManagedAndGenerateEachDueDateOnce()
    {
        var gym = await Gym();
        var today = DateTime.UtcNow.Date;
        var (weekly, monthly, paused) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Posting the same rule again answers 200. The same id with different content answers 409.
        // A rule with both days and months set, or an amount of 10.555, answers 400.
        await Body(await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(weekly, 20000, today.AddDays(-8), days: 7, description: "Cleaning")));
        Assert.Equal(HttpStatusCode.OK, (await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(weekly, 20000, today.AddDays(-8), days: 7, description: "Cleaning"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(weekly, 1, today, days: 7))).StatusCode);
        await Body(await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(monthly, 300000, today.AddDays(40), months: 1)));
        await Body(await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(paused, 100, today.AddDays(3), days: 1)));
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(Guid.NewGuid(), 10, today, days: 7, months: 1))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(Guid.NewGuid(), 10.555m, today, days: 7))).StatusCode);

        // An update at version 0 returns version 1, and a second update that still sends 0 answers
        // 409. Pausing works the same way on the status route.
        var renamed = await Body(await gym.Owner.PutAsJsonAsync($"{T}/recurring-expenses/{monthly}", Rule(monthly, 320000, today.AddDays(40), months: 1, description: "Rent and service")));
        Assert.Equal((1, 320000m), (renamed.GetProperty("version").GetInt32(), renamed.GetProperty("amount").GetDecimal()));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/recurring-expenses/{monthly}", Rule(monthly, 1, today, months: 1))).StatusCode);
        Assert.Equal(1, (await Body(await gym.Owner.PutAsJsonAsync($"{T}/recurring-expenses/{paused}/status", new { isActive = false, version = 0 }))).GetProperty("version").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/recurring-expenses/{paused}/status", new { isActive = true, version = 0 })).StatusCode);

        // Whoever runs first (this call or the worker), each due date gives one expense; a second run finds nothing due.
        await Body(await gym.Owner.PostAsync(T + "/recurring-expenses/generate", null));
        // Weekly was first due 8 days ago. Generating books due dates at -8 and -8+7 = -1 days,
        // then moves the next due date to -1+7 = +6, which is in the future. Monthly (+40 days)
        // and the paused rule (+3 days) are not due.
        var again = await Body(await gym.Owner.PostAsync(T + "/recurring-expenses/generate", null));
        Assert.Equal((0, false), (again.GetProperty("generated").GetInt32(), again.GetProperty("hasMoreDue").GetBoolean()));
        var dues = (await Body(await gym.Owner.GetAsync($"{T}/recurring-expenses/{weekly}/occurrences"))).EnumerateArray().Select(o => o.GetProperty("dueAt").GetDateTime().Date).ToList();
        // Occurrences come back newest first.
        Assert.Equal([today.AddDays(-1), today.AddDays(-8)], dues);
        var rules = (await Body(await gym.Owner.GetAsync(T + "/recurring-expenses"))).EnumerateArray().ToDictionary(r => r.GetProperty("id").GetGuid());
        Assert.Equal(today.AddDays(6), rules[weekly].GetProperty("nextDueAt").GetDateTime().Date);
        Assert.False(rules[paused].GetProperty("isActive").GetBoolean());
        // An unknown rule id answers 404 on its occurrences route.
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.GetAsync($"{T}/recurring-expenses/{Guid.NewGuid()}/occurrences")).StatusCode);
    }

    [Fact]
    public async Task TheRecurringExpenseWorkerGeneratesDueDatesOnce()
    {
        var gym = await Gym();
        var today = DateTime.UtcNow.Date;
        var rule = Guid.NewGuid();
        // A daily rule first due two days ago is owed three expenses, on days -2, -1 and 0, since
        // today's midnight has passed.
        await Body(await gym.Owner.PostAsJsonAsync(T + "/recurring-expenses", Rule(rule, 1500, today.AddDays(-2), days: 1, description: "Towels")));
        // A second start on the same database: its worker's first pass comes 20 s after the start.
        var second = new ProgramFixture.Second(_program.Database);
        try
        {
            await second.StartAsync();
            List<JsonElement> occurrences = [];
            // Polling runs once a second for up to 60 s, which leaves room for the second
            // program's first pass.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); occurrences.Count < 3 && DateTime.UtcNow < deadline; await Task.Delay(1000))
                occurrences = (await Body(await gym.Owner.GetAsync($"{T}/recurring-expenses/{rule}/occurrences"))).EnumerateArray().ToList();
            // After the count reaches three, a further 2 s wait and re-read checks that no other
            // run adds a duplicate. Every generated expense starts pending (approvalStatus 0).
            await Task.Delay(2000);
            Assert.Equal(3, (await Body(await gym.Owner.GetAsync($"{T}/recurring-expenses/{rule}/occurrences"))).GetArrayLength());
            Assert.All(occurrences, o => Assert.Equal(0, o.GetProperty("approvalStatus").GetInt32()));
        }
        finally { await second.StopAsync(); }
        // After the second program stops, a manual run finds nothing left to generate.
        Assert.Equal(0, (await Body(await gym.Owner.PostAsync(T + "/recurring-expenses/generate", null))).GetProperty("generated").GetInt32());
    }

    [Fact]
    public async Task CashShiftsOpenTakeMovementsCloseAgainstTheCountAndAreApproved()
    {
        var gym = await Gym();
        const string S = T + "/cash-shifts";
        // Only a manager may change the cash policy, but Reception may read it. With no shift open
        // yet, readiness says payments are not payable.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.PutAsJsonAsync(S + "/policy", new { enabled = true })).StatusCode);
        Assert.True((await Body(await gym.Owner.PutAsJsonAsync(S + "/policy", new { enabled = true }))).GetProperty("enabled").GetBoolean());
        Assert.True((await Body(await gym.Desk.GetAsync(S + "/policy"))).GetProperty("enabled").GetBoolean());
        Assert.False((await Body(await gym.Desk.GetAsync(S + "/readiness"))).GetProperty("payable").GetBoolean());

        var key = Guid.NewGuid().ToString("N");
        // Replaying the same idempotency key returns the same shift. A second open IQD shift for
        // the same user answers 409, while a USD one is allowed, so the limit is one open shift
        // per user per currency. GBP answers 400.
        var shift = (await Body(await gym.Desk.PostAsJsonAsync(S, new { currency = "IQD", openingAmount = 10000, idempotencyKey = key }))).GetProperty("id").GetGuid();
        Assert.Equal(shift, (await Body(await gym.Desk.PostAsJsonAsync(S, new { currency = "IQD", openingAmount = 10000, idempotencyKey = key }))).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Desk.PostAsJsonAsync(S, new { currency = "IQD", openingAmount = 0, idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Desk.PostAsJsonAsync(S, new { currency = "GBP", openingAmount = 0, idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        await Body(await gym.Desk.PostAsJsonAsync(S, new { currency = "USD", openingAmount = 50, idempotencyKey = Guid.NewGuid().ToString("N") }));
        Assert.Equal(shift, (await Body(await gym.Desk.GetAsync(S + "/readiness?currency=IQD"))).GetProperty("operatorShiftId").GetGuid());

        // A cash payment lands in the open shift; adjustments are the manager's, in the manager's own open shift.
        var member = await Member(gym.Owner, "Cash payer");
        // The cash payment needs the open shift, and it is recorded there as a receipt of 20000.
        await Body(await gym.Desk.PostAsJsonAsync(T + "/payments", new { memberId = member, amount = 20000, method = "Cash", idempotencyKey = Guid.NewGuid().ToString("N") }));
        // Reception may not adjust a shift (403), and the owner may not adjust Reception's shift
        // (409). Adjustments go only into the manager's own open shift, here named safe.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.PostAsJsonAsync($"{S}/{shift}/adjustments", new { amount = -1000, note = "bank drop", idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{S}/{shift}/adjustments", new { amount = -1000, note = "bank drop", idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        var safe = (await Body(await gym.Owner.PostAsJsonAsync(S, new { currency = "IQD", openingAmount = 0, idempotencyKey = Guid.NewGuid().ToString("N") }))).GetProperty("id").GetGuid();
        await Body(await gym.Owner.PostAsJsonAsync($"{S}/{safe}/adjustments", new { amount = 30000, note = "float from safe", idempotencyKey = Guid.NewGuid().ToString("N") }));
        await Body(await gym.Owner.PostAsJsonAsync($"{S}/{safe}/adjustments", new { amount = -10000, note = "to the bank", idempotencyKey = Guid.NewGuid().ToString("N") }));
        // Safe holds 0 + 30000 - 10000 = 20000, so taking out 20001 would go below zero and
        // answers 409. A zero amount answers 400. Movements come back newest first.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{S}/{safe}/adjustments", new { amount = -20001, note = "too much", idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync($"{S}/{safe}/adjustments", new { amount = 0, note = "nothing", idempotencyKey = Guid.NewGuid().ToString("N") })).StatusCode);
        Assert.Equal([-10000m, 30000m], (await Body(await gym.Owner.GetAsync($"{S}/{safe}/movements"))).EnumerateArray().Select(m => m.GetProperty("amount").GetDecimal()));
        var receipt = Assert.Single((await Body(await gym.Desk.GetAsync($"{S}/{shift}/movements"))).EnumerateArray());
        Assert.Equal(("receipt", 20000m), (receipt.GetProperty("kind").GetString(), receipt.GetProperty("amount").GetDecimal()));
        // Reception lists only its own two shifts (IQD and USD), and the owner's safe is not found
        // for it. The owner sees all shifts: Reception's IQD shift holds 10000 opening + 20000
        // receipt = 30000, and safe holds 20000.
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Desk.GetAsync($"{S}/{safe}/movements")).StatusCode);
        Assert.Equal(2, (await Body(await gym.Desk.GetAsync(S))).GetArrayLength());
        var all = (await Body(await gym.Owner.GetAsync(S))).EnumerateArray().ToDictionary(s => s.GetProperty("id").GetGuid(), s => s.GetProperty("balance").GetDecimal());
        Assert.Equal((30000m, 20000m), (all[shift], all[safe]));

        // Closing counts against the expected balance; another manager approves, explaining a difference.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Desk.PostAsJsonAsync($"{S}/{shift}/close", new { countedAmount = 29000, expectedAmount = 10000 })).StatusCode);
        var closed = await Body(await gym.Desk.PostAsJsonAsync($"{S}/{shift}/close", new { countedAmount = 29000, expectedAmount = 30000, notes = "end of day" }));
        Assert.Equal(("PendingApproval", 30000m), (closed.GetProperty("status").GetString(), closed.GetProperty("expectedAmount").GetDecimal()));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Desk.PostAsJsonAsync($"{S}/{shift}/close", new { countedAmount = 30000, expectedAmount = 30000, notes = "end of day" })).StatusCode);
        // Reception cannot approve a close. The accountant must give a note because the count is
        // 1000 short. The owner cannot approve the owner's own shift, even when the count matches,
        // so it needs another manager.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.PostAsJsonAsync($"{S}/{shift}/approve", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Accountant.PostAsJsonAsync($"{S}/{shift}/approve", new { })).StatusCode);
        Assert.Equal("Approved", (await Body(await gym.Accountant.PostAsJsonAsync($"{S}/{shift}/approve", new { note = "1000 short" }))).GetProperty("status").GetString());
        await Body(await gym.Owner.PostAsJsonAsync($"{S}/{safe}/close", new { countedAmount = 20000, expectedAmount = 20000 }));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{S}/{safe}/approve", new { })).StatusCode);

        // With cash control on, a cash payment or a cash expense approval without an open shift is refused.
        var refused = await gym.Desk.PostAsJsonAsync(T + "/payments", new { memberId = member, amount = 1000, method = "Cash", idempotencyKey = Guid.NewGuid().ToString("N") });
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("open-cash-shift", JsonDocument.Parse(await refused.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString());
        // A cash expense can be approved only once the approver has an open IQD shift. The expense
        // then appears there as a single -400 movement.
        var cash = (await Body(await gym.Owner.PostAsJsonAsync(T + "/expenses", Expense(400, method: 0)))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{cash}/approve", new { status = 1 })).StatusCode);
        var till = (await Body(await gym.Accountant.PostAsJsonAsync(S, new { currency = "IQD", openingAmount = 500, idempotencyKey = Guid.NewGuid().ToString("N") }))).GetProperty("id").GetGuid();
        await Body(await gym.Accountant.PutAsJsonAsync($"{T}/expenses/{cash}/approve", new { status = 1 }));
        Assert.Equal(-400m, Assert.Single((await Body(await gym.Accountant.GetAsync($"{S}/{till}/movements"))).EnumerateArray()).GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task TheDailyCloseReadsTheDayPerCurrencyAndClosesItOnce()
    {
        var gym = await Gym();
        // The day is taken from the server's default view, so the test uses the server's day
        // rather than the machine clock.
        var view = await Body(await gym.Owner.GetAsync(T + "/daily-close"));
        var day = view.GetProperty("view").GetProperty("day").GetString()!;
        var date = DateTime.SpecifyKind(DateTime.Parse(day), DateTimeKind.Utc);
        var usd = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(75, "USD", date: date)))).GetProperty("id").GetGuid();
        await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{usd}/approve", new { status = 1 }));

        view = await Body(await gym.Owner.GetAsync($"{T}/daily-close?day={day}"));
        var fingerprint = view.GetProperty("fingerprint").GetString();
        var totals = view.GetProperty("view").GetProperty("totals").EnumerateArray().ToDictionary(t => t.GetProperty("currency").GetString()!);
        // The USD total only has to be at least 75, because other tests in the shared gym may add
        // USD expenses on the same day.
        Assert.True(totals["USD"].GetProperty("expenses").GetDecimal() >= 75);
        // A day written in any other format answers 400, Reception is forbidden, and a fingerprint
        // that does not match answers 409.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.GetAsync(T + "/daily-close?day=10-03-2025")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.GetAsync(T + "/daily-close")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/daily-close", new { day, fingerprint = "stale" })).StatusCode);
        // Saving with the current fingerprint reports saved. Sending the same fingerprint and
        // notes again reports unchanged, and the stored close keeps the notes and is not stale.
        Assert.True((await Body(await gym.Owner.PostAsJsonAsync(T + "/daily-close", new { day, fingerprint, notes = "counted" }))).GetProperty("saved").GetBoolean());
        Assert.True((await Body(await gym.Owner.PostAsJsonAsync(T + "/daily-close", new { day, fingerprint, notes = "counted" }))).GetProperty("unchanged").GetBoolean());
        var closed = await Body(await gym.Owner.GetAsync($"{T}/daily-close?day={day}"));
        Assert.Equal(("counted", false), (closed.GetProperty("last").GetProperty("notes").GetString(), closed.GetProperty("staleMatch").GetBoolean()));

        // A later approved expense of that day makes the close stale and its old figures are refused.
        var late = (await Body(await gym.Accountant.PostAsJsonAsync(T + "/expenses", Expense(5, "USD", date: date)))).GetProperty("id").GetGuid();
        await Body(await gym.Owner.PutAsJsonAsync($"{T}/expenses/{late}/approve", new { status = 1 }));
        Assert.True((await Body(await gym.Owner.GetAsync($"{T}/daily-close?day={day}"))).GetProperty("staleMatch").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/daily-close", new { day, fingerprint })).StatusCode);
    }

    [Fact]
    public async Task EquipmentIsListedCreatedUpdatedAndServiced()
    {
        var gym = await Gym();
        var today = DateTime.UtcNow.Date;
        // A random serial keeps the duplicate-serial check from meeting a serial left by an
        // earlier run.
        var serial = Guid.NewGuid().ToString("N")[..10];
        object Asset(Guid id, string name, string status, string? sn, int version = 0) =>
            new { requestId = id, name, serialNumber = sn, status, purchasedAt = today.AddYears(-1), warrantyEndsAt = today.AddYears(1), nextServiceAt = today.AddDays(-1), version };
        var (treadmill, rower) = (Guid.NewGuid(), Guid.NewGuid());
        // Posting the same request id again answers 200. A new id with the same serial answers
        // 409, an unknown status such as "Broken" answers 400, and Reception cannot create
        // equipment.
        await Body(await gym.Owner.PostAsJsonAsync(T + "/equipment", Asset(treadmill, "Treadmill", "Available", serial)));
        Assert.Equal(HttpStatusCode.OK, (await gym.Owner.PostAsJsonAsync(T + "/equipment", Asset(treadmill, "Treadmill", "Available", serial))).StatusCode);
        await Body(await gym.Accountant.PostAsJsonAsync(T + "/equipment", Asset(rower, "Rower", "Available", null)));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/equipment", Asset(Guid.NewGuid(), "Twin", "Available", serial))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/equipment", Asset(Guid.NewGuid(), "Bike", "Broken", null))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.PostAsJsonAsync(T + "/equipment", Asset(Guid.NewGuid(), "Bike", "Available", null))).StatusCode);

        // An update at version 0 returns version 1, and re-sending 0 answers 409. Reception can
        // list equipment and filter it by status. Both items count as service-due because each was
        // saved with a next-service date of yesterday.
        var updated = await Body(await gym.Owner.PutAsJsonAsync($"{T}/equipment/{rower}", Asset(rower, "Rower R2", "OutOfService", null)));
        Assert.Equal(("OutOfService", 1), (updated.GetProperty("status").GetString(), updated.GetProperty("version").GetInt32()));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{T}/equipment/{rower}", Asset(rower, "Rower", "Available", null))).StatusCode);
        Assert.Equal(2, (await Body(await gym.Desk.GetAsync(T + "/equipment"))).GetProperty("total").GetInt32());
        Assert.Equal("Rower R2", Assert.Single((await Body(await gym.Desk.GetAsync(T + "/equipment?status=OutOfService"))).GetProperty("items").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(2, (await Body(await gym.Desk.GetAsync(T + "/equipment?serviceDue=true"))).GetProperty("total").GetInt32());

        // A paid service books a pending cash expense; a replay gives the same event.
        var service = new { requestId = Guid.NewGuid(), notes = "Belt replaced", resultStatus = "Available", cost = 45000, nextServiceAt = today.AddMonths(6), version = 0 };
        // The replay returns the same expense id with replay true, so no second expense is booked.
        // The first service raised the item to version 1.
        var done = await Body(await gym.Owner.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", service));
        var replay = await Body(await gym.Owner.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", service));
        Assert.Equal((done.GetProperty("expenseId").GetGuid(), true), (replay.GetProperty("expenseId").GetGuid(), replay.GetProperty("replay").GetBoolean()));
        // The free service at version 1 succeeds and raises the item to version 2. Version 0 is
        // now stale (409). A next-service date in the past answers 400, and Reception may not log
        // services.
        await Body(await gym.Owner.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", new { requestId = Guid.NewGuid(), notes = "Oiled", resultStatus = "Available", cost = 0, version = 1 }));
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", new { requestId = Guid.NewGuid(), notes = "x", resultStatus = "Available", cost = 0, version = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", new { requestId = Guid.NewGuid(), notes = "x", resultStatus = "Available", cost = 0, nextServiceAt = today.AddDays(-1), version = 2 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Desk.PostAsJsonAsync($"{T}/equipment/{treadmill}/maintenance", service)).StatusCode);
        // History comes back newest first.
        Assert.Equal(["Oiled", "Belt replaced"], (await Body(await gym.Desk.GetAsync($"{T}/equipment/{treadmill}/maintenance"))).EnumerateArray().Select(e => e.GetProperty("notes").GetString()));
        // The booked expense is 45000 with method 0 and status 0, so it is a pending cash expense.
        // Leaving it unapproved means it needs no open shift.
        var expense = Assert.Single((await Body(await gym.Owner.GetAsync($"{T}/expenses?expenseId={done.GetProperty("expenseId").GetGuid()}"))).GetProperty("items").EnumerateArray());
        Assert.Equal((45000m, 0, 0), (expense.GetProperty("amount").GetDecimal(), expense.GetProperty("paymentMethod").GetInt32(), expense.GetProperty("approvalStatus").GetInt32()));
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.GetAsync($"{T}/equipment/{Guid.NewGuid()}/maintenance")).StatusCode);
    }

    [Fact]
    public async Task SupportTicketsAreOpenedAndRepliedAndThePlatformAnswersThem()
    {
        var gym = await Gym();
        var admin = await _program.SuperAdmin();
        var (gate, printer) = (Guid.NewGuid(), Guid.NewGuid());
        // Each reply gets a new request id, so only its version can make it stale.
        object Ticket(Guid id, string subject, string category = "Access") => new { requestId = id, subject, body = "Details of " + subject, category, priority = "High" };
        object Reply(string body, int version, string? status = null) => new { requestId = Guid.NewGuid(), body, version, status };
        // The same request id reports replayed, and the same id with a different subject answers
        // 409. A Billing category answers 400, while Access and Operations are accepted.
        Assert.False((await Body(await gym.Owner.PostAsJsonAsync(T + "/support", Ticket(gate, "Gate stuck")))).GetProperty("replayed").GetBoolean());
        Assert.True((await Body(await gym.Owner.PostAsJsonAsync(T + "/support", Ticket(gate, "Gate stuck")))).GetProperty("replayed").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(T + "/support", Ticket(gate, "Other"))).StatusCode);
        await Body(await gym.Desk.PostAsJsonAsync(T + "/support", Ticket(printer, "Printer", "Operations")));
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(T + "/support", Ticket(Guid.NewGuid(), "X", "Billing"))).StatusCode);

        // Managers see every ticket of the gym; other staff their own.
        Assert.Equal(2, (await Body(await gym.Owner.GetAsync(T + "/support"))).GetProperty("count").GetInt32());
        Assert.Equal(printer, Assert.Single((await Body(await gym.Desk.GetAsync(T + "/support"))).GetProperty("rows").EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Desk.GetAsync($"{T}/support/{gate}")).StatusCode);

        // A reply at version 0 moves the ticket to version 1, and re-sending 0 answers 409. The
        // gym may not set InProgress (403), but it may set Resolved later in this test.
        Assert.Equal(1, (await Body(await gym.Owner.PostAsJsonAsync($"{T}/support/{gate}/messages", Reply("South gate too", 0)))).GetProperty("version").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{T}/support/{gate}/messages", Reply("Again", 0))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Owner.PostAsJsonAsync($"{T}/support/{gate}/messages", Reply("Working", 1, "InProgress"))).StatusCode);

        // The platform's inbox sees the ticket and its reply reaches the gym.
        var inbox = (await Body(await admin.GetAsync("/cloud-api/super-admin/support?status=Open"))).GetProperty("rows").EnumerateArray();
        Assert.Contains(inbox, t => t.GetProperty("id").GetGuid() == gate && t.GetProperty("gymName").GetString()!.StartsWith("Office "));
        Assert.Equal(2, (await Body(await admin.GetAsync($"/cloud-api/super-admin/support/{gate}"))).GetProperty("total").GetInt32());
        Assert.Equal(2, (await Body(await admin.PostAsJsonAsync($"/cloud-api/super-admin/support/{gate}/messages", Reply("Controller restarted", 1, "WaitingCustomer")))).GetProperty("version").GetInt32());
        var seen = await Body(await gym.Owner.GetAsync($"{T}/support/{gate}"));
        Assert.Equal("WaitingCustomer", seen.GetProperty("ticket").GetProperty("status").GetString());
        // Messages come back newest first, so the platform's reply is row 0 and is flagged
        // fromPlatform.
        var latest = seen.GetProperty("rows")[0];
        Assert.Equal(("Controller restarted", true), (latest.GetProperty("body").GetString(), latest.GetProperty("fromPlatform").GetBoolean()));

        await Body(await gym.Owner.PostAsJsonAsync($"{T}/support/{gate}/messages", Reply("Works now", 2, "Resolved")));
        // After the gym sets Resolved, a further reply answers 409, and the Resolved filter lists
        // only this ticket.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync($"{T}/support/{gate}/messages", Reply("One more", 3))).StatusCode);
        Assert.Equal(gate, Assert.Single((await Body(await gym.Owner.GetAsync(T + "/support?status=Resolved"))).GetProperty("rows").EnumerateArray()).GetProperty("id").GetGuid());
    }
}
