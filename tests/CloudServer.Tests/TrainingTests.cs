/*
 * Exercises classes, trainers, training packages, training sessions, workout programs and trainer
 * commissions over HTTP in one shared studio per ProgramFixture, built by Gym. The owner client
 * makes every change, while the coach client belongs to a Trainer user linked to one trainer, so
 * it checks what that role may see and do. Members come from the FrontDeskTests helpers, which are
 * imported statically together with Body and Assign, and the Member helper adds an active
 * membership on a fresh plan. Times come from Day as whole hours on chosen future days, and each
 * test picks its own days so the shared coach trainer's bookings never clash. A few steps read or
 * rewrite rows through a database context, where HTTP cannot show or cause the state needed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Xunit;
using static CloudServer.Tests.FrontDeskTests;

namespace CloudServer.Tests;

/// <summary>
/// Classes, trainers, training packages and sessions, workout programs and trainer commissions (/cloud-api/tenant),
/// driven over HTTP in one provisioned gym by its owner and by a Trainer user linked to a trainer.
/// </summary>
public class TrainingTests : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// Prefix of every tenant endpoint used in this class.
    /// </summary>
    private const string T = "/cloud-api/tenant";
    private readonly ProgramFixture _program;
    public TrainingTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// CoachTrainer is the trainer id linked to the coach user; Main is the gym's first branch.
    /// </summary>
    public sealed record Studio(HttpClient Owner, HttpClient Coach, Guid CoachTrainer, Guid Main);
    /// <summary>
    /// Cached by fixture instance, as a Task, so every test and every caller for that program
    /// shares one provisioned studio.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Studio>> Studios = new();

    /// <summary>A gym, its owner and a Trainer user linked to the trainer "Coach Zaid".</summary>
    private static Task<Studio> Gym(ProgramFixture program) => Studios.GetValue(program, async p =>
    {
        // The super admin provisions the gym and later creates the Trainer user, which the owner
        // cannot do here.
        var admin = await p.SuperAdmin();
        var (owner, coach) = (Key("owner") + "@studio.test", Key("coach") + "@studio.test");
        var (gymId, _, _) = await admin.ProvisionGym(Key("Studio "), owner, "Owner!2026pass");
        // Index 0 is the branch that provisioning creates, since it is the only one at this point.
        var main = (await (await admin.GetAsync($"/cloud-api/super-admin/gyms/{gymId}/branches")).ReadData())[0].GetProperty("id").GetGuid();
        // The Trainer user is created through the super-admin owner-users endpoint. Its id is what
        // links the trainer record below.
        var coachUser = (await (await admin.PostAsJsonAsync($"/cloud-api/super-admin/gyms/{gymId}/owner-users",
            new { email = coach, password = "Coach!2026pass", fullName = "Coach Zaid", role = "Trainer" })).ReadData()).GetProperty("id").GetGuid();
        var ownerClient = p.Client.WithToken(await p.Client.SignIn(owner, "Owner!2026pass"));
        // Linking the trainer to coachUser is what later limits the coach client to that trainer's
        // classes, packages and sessions.
        var trainer = await Trainer(ownerClient, "Coach Zaid", coachUser);
        // The coach signs in only after the trainer link exists, so the link is in place for every
        // request the coach makes.
        return new Studio(ownerClient, p.Client.WithToken(await p.Client.SignIn(coach, "Coach!2026pass")), trainer, main);
    });

    /// <summary>
    /// Appends the first eight hex digits of a GUID's "N" form, so names and idempotency keys never
    /// repeat across tests.
    /// </summary>
    private static string Key(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// With userId left null, the trainer is not linked to any user.
    /// </summary>
    private static Task<Guid> Trainer(HttpClient owner, string name, Guid? userId = null) => Id(owner.PostAsJsonAsync(T + "/training/trainers", new { fullName = name, userId }));
    /// <summary>
    /// Body fails on a non-success response, so Id both asserts success and returns the created
    /// row's id.
    /// </summary>
    private static async Task<Guid> Id(Task<HttpResponseMessage> call) => (await Body(await call)).GetProperty("id").GetGuid();
    /// <summary>
    /// Keeps the server's order, which the tests compare against exactly.
    /// </summary>
    private static List<Guid> Ids(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetGuid()).ToList();
    /// <summary>
    /// Returns only the status code without asserting success, so expected failures can be
    /// compared.
    /// </summary>
    private static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> call) => (await call).StatusCode;

    /// <summary>A member with an active membership on a new plan (classCredits null: unlimited).</summary>
    private static async Task<Guid> Member(Studio s, string name, int? classCredits = null)
    {
        // The member is created in Main. Every member created through this helper therefore lands
        // in that branch.
        var member = await FrontDeskTests.Member(s.Owner, name, s.Main);
        // A new plan per member lets each member have its own class credit limit.
        var plan = await Id(s.Owner.PostAsJsonAsync(T + "/plans", new { name = Key("Plan "), durationDays = 30, price = 10000, classCredits }));
        // Assigns the membership with the full plan price paid.
        await Assign(s.Owner, member, plan, 10000);
        return member;
    }

    /// <summary>
    /// trainerName is sent empty. The update test shows that the server fills it in from trainerId.
    /// </summary>
    private static object Class(string title, DateTime startsAt, int capacity, Guid? trainerId, Guid? branchId = null, int durationMinutes = 60) =>
        new { title, trainerName = "", startsAt, durationMinutes, capacity, location = "Hall", notes = "", trainerId, branchId };

    /// <summary>
    /// By default the package holds 10 sessions valid for 60 days. The key makes a repeated sale a
    /// replay rather than a second sale.
    /// </summary>
    private static object Package(Guid memberId, Guid trainerId, decimal price, decimal amountPaid, string key, int totalSessions = 10) =>
        new { memberId, trainerId, name = "PT", totalSessions, validDays = 60, price, amountPaid, idempotencyKey = key };

    /// <summary>
    /// Counts from UTC midnight today. For example, Day(2, 10) is 10:00 UTC two days from now, so
    /// the slots are whole, predictable hours.
    /// </summary>
    private static DateTime Day(int days, int hour) => DateTime.UtcNow.Date.AddDays(days).AddHours(hour);

    [Fact]
    public async Task ClassesAreScheduledListedReadUpdatedAndCancelled()
    {
        var s = await Gym(_program);
        var huda = await Trainer(s.Owner, "Coach Huda");
        var spin = await Id(s.Owner.PostAsJsonAsync(T + "/classes", Class("Spin", Day(20, 17), 10, s.CoachTrainer, s.Main)));
        var yoga = await Id(s.Owner.PostAsJsonAsync(T + "/classes", Class("Yoga", Day(21, 17), 10, huda)));
        // The class would start 30 minutes into Spin's 60 minutes with the same trainer, so the
        // clash is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PostAsJsonAsync(T + "/classes", Class("Clash", Day(20, 17).AddMinutes(30), 5, s.CoachTrainer))));
        // A whitespace-only title returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/classes", Class(" ", Day(22, 17), 5, null))));
        // A Trainer user may not schedule classes.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(s.Coach.PostAsJsonAsync(T + "/classes", Class("Mine", Day(22, 17), 5, null))));

        // The PUT changes the title, time, capacity and duration. The response carries the
        // trainer's stored name even though the request sent an empty trainerName.
        var updated = await Body(await s.Owner.PutAsJsonAsync($"{T}/classes/{yoga}", Class("Yoga flow", Day(21, 18), 12, huda, durationMinutes: 75)));
        Assert.Equal(("Yoga flow", 12, "Coach Huda"), (updated.GetProperty("title").GetString(), updated.GetProperty("capacity").GetInt32(), updated.GetProperty("trainerName").GetString()));
        Assert.Equal("Spin", (await Body(await s.Owner.GetAsync($"{T}/classes/{spin}"))).GetProperty("title").GetString());
        // The date-only bounds cover the whole of both days, so Yoga at 18:00 on day 21 is inside
        // the range.
        var range = $"from={Day(20, 0):yyyy-MM-dd}&to={Day(21, 0):yyyy-MM-dd}";
        // The classes are listed by start time: Spin on day 20, then Yoga on day 21.
        Assert.Equal([spin, yoga], Ids(await Body(await s.Owner.GetAsync($"{T}/classes?{range}"))));
        // Yoga has no branch, so filtering by Main leaves only Spin.
        Assert.Equal([spin], Ids(await Body(await s.Owner.GetAsync($"{T}/classes?{range}&branchId={s.Main}"))));
        // The trainer user sees only the classes of their own trainer.
        Assert.Equal([spin], Ids(await Body(await s.Coach.GetAsync($"{T}/classes?{range}"))));
        // Another trainer's class is reported to the coach as 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, await Status(s.Coach.GetAsync($"{T}/classes/{yoga}")));

        // A delete cancels the class instead of removing it. It leaves the listing, but a read by
        // id still returns it with isCancelled set.
        Assert.Equal(HttpStatusCode.NoContent, await Status(s.Owner.DeleteAsync($"{T}/classes/{yoga}")));
        Assert.Equal([spin], Ids(await Body(await s.Owner.GetAsync($"{T}/classes?{range}"))));
        Assert.True((await Body(await s.Owner.GetAsync($"{T}/classes/{yoga}"))).GetProperty("isCancelled").GetBoolean());
        // A cancelled class can no longer be updated.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PutAsJsonAsync($"{T}/classes/{yoga}", Class("Again", Day(21, 18), 12, huda))));
    }

    [Fact]
    public async Task ClassBookingsKeepToCapacityAndTheMembersClassCredits()
    {
        var s = await Gym(_program);
        // The first member has one class credit and the second is unlimited. The third has no
        // membership at all, since FrontDeskTests.Member assigns no plan.
        var (ali, sara, omar) = (await Member(s, "Ali", classCredits: 1), await Member(s, "Sara"), await FrontDeskTests.Member(s.Owner, "Omar", s.Main));
        // Small has a single seat. Neither class has a trainer, so trainer clashes play no part
        // here.
        var small = await Id(s.Owner.PostAsJsonAsync(T + "/classes", Class("Small", Day(3, 8), 1, null)));
        var big = await Id(s.Owner.PostAsJsonAsync(T + "/classes", Class("Big", Day(4, 8), 10, null)));
        Task<HttpResponseMessage> Book(Guid session, Guid member) => s.Owner.PostAsJsonAsync($"{T}/classes/{session}/book", new { memberId = member });

        var booking = await Body(await Book(small, ali));
        Assert.Equal(("Confirmed", ali), (booking.GetProperty("status").GetString(), booking.GetProperty("memberId").GetGuid()));
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(small, ali)));              // already booked
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(small, sara)));             // full
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(big, ali)));                // his one class credit is spent
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Book(big, Guid.NewGuid())));   // no such member
        await Body(await Book(big, sara));                                                   // unlimited credits
        Assert.Equal(JsonValueKind.Null, (await Body(await Book(big, omar))).GetProperty("membershipId").ValueKind); // staff booking without a membership spends nothing
        // Only the one-credit member holds a seat in the small class.
        Assert.Equal(["Ali"], (await Body(await s.Owner.GetAsync($"{T}/classes/{small}/bookings"))).EnumerateArray().Select(b => b.GetProperty("memberName").GetString()));
        // The memberId filter lists only the classes that member has booked.
        Assert.Equal([big], Ids(await Body(await s.Owner.GetAsync($"{T}/classes?memberId={sara}"))));
        // Big has two bookings at this point, so lowering its capacity to 1 is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PutAsJsonAsync($"{T}/classes/{big}", Class("Big", Day(4, 8), 1, null))));

        // Cancelling gives the seat and the credit back.
        Assert.Equal(HttpStatusCode.NoContent, await Status(s.Owner.DeleteAsync($"{T}/classes/{small}/book/{ali}")));
        // Cancelling the booking brings the small class back to 0 bookings.
        Assert.Equal(0, (await Body(await s.Owner.GetAsync($"{T}/classes/{small}"))).GetProperty("currentBookings").GetInt32());
        // The returned credit now lets the one-credit member into the big class.
        await Body(await Book(big, ali));
        // The freed seat in the small class goes to the unlimited member.
        await Body(await Book(small, sara));
        // Big now holds 3 bookings: the unlimited member, the member with no membership, and the
        // one-credit member.
        Assert.Equal(3, (await Body(await s.Owner.GetAsync($"{T}/classes/{big}"))).GetProperty("currentBookings").GetInt32());

        // A cancelled class cancels its bookings and takes no more.
        Assert.Equal(HttpStatusCode.NoContent, await Status(s.Owner.DeleteAsync($"{T}/classes/{big}")));
        // A cancelled class refuses new bookings with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Book(big, omar)));
        // Cancelling the class leaves its bookings listed, each with status SessionCancelled.
        Assert.All((await Body(await s.Owner.GetAsync($"{T}/classes/{big}/bookings"))).EnumerateArray(), b => Assert.Equal("SessionCancelled", b.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task TrainersAreSavedAndATrainerUserSeesOnlyTheirOwnWork()
    {
        var s = await Gym(_program);
        var huda = await Trainer(s.Owner, "Coach Huda");
        // The PUT saves the trainer's name, specialty and phone, and returns the saved values.
        var saved = await Body(await s.Owner.PutAsJsonAsync($"{T}/training/trainers/{huda}", new { fullName = "Coach Huda A.", specialty = "Yoga", phone = "0770" }));
        Assert.Equal(("Coach Huda A.", "Yoga"), (saved.GetProperty("fullName").GetString(), saved.GetProperty("specialty").GetString()));
        // An empty name returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/training/trainers", new { fullName = "" })));
        // A userId that matches no user returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/training/trainers", new { fullName = "X", userId = Guid.NewGuid() })));
        // An unknown trainer id returns 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(s.Owner.PutAsJsonAsync($"{T}/training/trainers/{Guid.NewGuid()}", new { fullName = "X" })));
        // A Trainer user may not create trainers.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(s.Coach.PostAsJsonAsync(T + "/training/trainers", new { fullName = "Mine" })));

        var all = (await Body(await s.Owner.GetAsync(T + "/training/trainers"))).EnumerateArray().Select(t => t.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(huda, all);
        Assert.Contains(s.CoachTrainer, all);
        // The coach's list holds only the coach's own linked trainer.
        Assert.Equal([s.CoachTrainer], (await Body(await s.Coach.GetAsync(T + "/training/trainers"))).EnumerateArray().Select(t => t.GetProperty("id").GetGuid()));

        // A trainer with booked work cannot be switched off.
        var sara = await Member(s, "Sara");
        // The package is sold to the second trainer with nothing paid. The one session booked
        // after it is the work that blocks deactivation.
        var package = await Id(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 1000, 0, Key("pkg-"))));
        await Body(await s.Owner.PostAsJsonAsync(T + "/training/sessions", new { packageId = package, startsAt = Day(5, 9), durationMinutes = 60, idempotencyKey = Key("ses-") }));
        // Turning off a trainer who has a booked session is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PutAsJsonAsync($"{T}/training/trainers/{huda}", new { fullName = "Coach Huda A.", isActive = false })));
        // The coach asking for another trainer's packages or sessions gets an empty list rather
        // than an error.
        Assert.Empty(Ids(await Body(await s.Coach.GetAsync($"{T}/training/packages?trainerId={huda}"))));
        Assert.Empty(Ids(await Body(await s.Coach.GetAsync($"{T}/training/sessions?trainerId={huda}"))));
    }

    [Fact]
    public async Task PackagesAreSoldAndPaidWithReceipts()
    {
        var s = await Gym(_program);
        var (sara, omar) = (await Member(s, "Sara"), await FrontDeskTests.Member(s.Owner, "Omar", s.Main));
        var huda = await Trainer(s.Owner, "Coach Huda");
        var key = Key("pkg-");
        // The sale records 40000 paid of 100000 and no sessions used yet.
        var sold = await Body(await s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 100000, 40000, key)));
        var package = sold.GetProperty("id").GetGuid();
        Assert.Equal((40000m, 0), (sold.GetProperty("amountPaid").GetDecimal(), sold.GetProperty("usedSessions").GetInt32()));
        // The same key with the same body returns the package already created.
        Assert.Equal(package, await Id(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 100000, 40000, key))));
        // The same key with a different price is a conflict, not a new sale.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 90000, 40000, key))));
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(omar, huda, 1000, 0, Key("pkg-")))));  // no active membership
        // A payment larger than the price returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 100, 200, Key("pkg-")))));
        // An unknown trainer returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, Guid.NewGuid(), 100, 0, Key("pkg-")))));

        var payKey = Key("pay-");
        // Records a 50000 payment against the package. The receipt returned points back to the
        // package.
        var receipt = await Body(await s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 50000, idempotencyKey = payKey }));
        Assert.Equal((package, 50000m), (receipt.GetProperty("trainingPackageId").GetGuid(), receipt.GetProperty("amount").GetDecimal()));
        // Repeating the payment key returns the same receipt id.
        Assert.Equal(receipt.GetProperty("id").GetGuid(), await Id(s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 50000, idempotencyKey = payKey })));
        // 40000 + 50000 = 90000 is already paid of 100000, so another 20000 would pass the price
        // and is refused.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 20000, idempotencyKey = Key("pay-") })));
        // An amount of 0.001 is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 0.001, idempotencyKey = Key("pay-") })));

        var listed = Assert.Single((await Body(await s.Owner.GetAsync($"{T}/training/packages?memberId={sara}"))).GetProperty("items").EnumerateArray());
        // The listed package shows 90000 paid, which is the sale's 40000 plus the 50000 payment.
        Assert.Equal(90000m, listed.GetProperty("amountPaid").GetDecimal());
        // Only receipts tied to a training package are kept. This drops the membership payment
        // that Assign made.
        var receipts = (await Body(await s.Owner.GetAsync($"{T}/payments?memberId={sara}"))).GetProperty("items").EnumerateArray()
            .Where(p => p.GetProperty("trainingPackageId").ValueKind == JsonValueKind.String).Select(p => p.GetProperty("amount").GetDecimal()).Order();
        // The payment made at sale time shows up as its own 40000 receipt, next to the later 50000
        // one.
        Assert.Equal([40000m, 50000m], receipts);
    }

    [Fact]
    public async Task TrainingSessionsAreBookedListedAndClosed()
    {
        var s = await Gym(_program);
        var (sara, ali) = (await Member(s, "Sara"), await Member(s, "Ali"));
        var huda = await Trainer(s.Owner, "Coach Huda");
        // The package with the coach holds only 2 sessions, so a third booking can be tested. The
        // other package keeps the default 10.
        var withCoach = await Id(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, s.CoachTrainer, 1000, 0, Key("pkg-"), totalSessions: 2)));
        var withHuda = await Id(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(ali, huda, 1000, 0, Key("pkg-"))));
        // Each call gets a fresh idempotency key, so a repeated booking is never read as a replay.
        Task<HttpResponseMessage> Book(Guid package, DateTime startsAt, int minutes = 60) =>
            s.Owner.PostAsJsonAsync(T + "/training/sessions", new { packageId = package, startsAt, durationMinutes = minutes, idempotencyKey = Key("ses-") });

        // The coach is booked 10:00–11:00 and 12:00–13:00 on day 2. The other trainer is booked
        // 11:00–11:30.
        var first = await Id(Book(withCoach, Day(2, 10)));
        var second = await Id(Book(withCoach, Day(2, 12)));
        var other = await Id(Book(withHuda, Day(2, 11), 30));
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(withCoach, Day(3, 10))));            // both sessions of the package reserved
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(withHuda, Day(2, 11).AddMinutes(15)))); // Huda and Ali are busy
        // A session starting in the past is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(withHuda, DateTime.UtcNow.AddHours(-2))));
        Assert.Equal(HttpStatusCode.Conflict, await Status(Book(withHuda, Day(45, 10))));             // after the gym membership ends
        // A class for the coach at 12:00 on day 2 overlaps the coach's session. Classes and
        // sessions are checked against the same trainer's time.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PostAsJsonAsync(T + "/classes", Class("Box", Day(2, 12), 5, s.CoachTrainer))));

        var day = $"{T}/training/sessions?day={Day(2, 0):yyyy-MM-dd}";
        // Listed by start time: 10:00, 11:00, then 12:00.
        Assert.Equal([first, other, second], Ids(await Body(await s.Owner.GetAsync(day))));
        // The trainer filter leaves only the other trainer's session.
        Assert.Equal([other], Ids(await Body(await s.Owner.GetAsync($"{day}&trainerId={huda}"))));
        // The member filter leaves only that member's two sessions.
        Assert.Equal([first, second], Ids(await Body(await s.Owner.GetAsync($"{day}&memberId={sara}"))));
        // The coach sees only the sessions of the coach's own trainer.
        Assert.Equal([first, second], Ids(await Body(await s.Coach.GetAsync(day))));
        // A day that is not a date returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.GetAsync($"{T}/training/sessions?day=tomorrow")));

        Task<HttpResponseMessage> Mark(HttpClient who, Guid id, object body) => who.PostAsJsonAsync($"{T}/training/sessions/{id}/status", body);
        Assert.Equal(HttpStatusCode.Conflict, await Status(Mark(s.Coach, first, new { status = "Attended", rating = 5 })));   // not over yet
        // A status name outside the allowed set returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Mark(s.Owner, first, new { status = "Done" })));
        // A rating is refused on a cancelled session.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Mark(s.Owner, second, new { status = "Cancelled", rating = 3 })));
        // Another trainer's session is reported to the coach as 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(Mark(s.Coach, other, new { status = "Cancelled" })));
        // Cancelling with a note returns the session with status Cancelled.
        Assert.Equal("Cancelled", (await Body(await Mark(s.Owner, second, new { status = "Cancelled", notes = "asked" }))).GetProperty("status").GetString());
        await Id(Book(withCoach, Day(3, 10)));                                                        // the cancelled session's place is free again

        // The sessions' time passes (moved back in the database); then they are closed.
        await using (var db = _program.Database.Context())
            await db.TenantTrainingSessions.Where(x => x.Id == first || x.Id == other)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.StartsAt, x => x.StartsAt.AddDays(-3)).SetProperty(x => x.EndsAt, x => x.EndsAt.AddDays(-3)));
        // The session now started a day ago, so the coach can mark it attended with a rating.
        var attended = await Body(await Mark(s.Coach, first, new { status = "Attended", rating = 5 }));
        Assert.Equal(("Attended", 5), (attended.GetProperty("status").GetString(), attended.GetProperty("rating").GetInt32()));
        // The owner marks the other moved session as Missed.
        Assert.Equal("Missed", (await Body(await Mark(s.Owner, other, new { status = "Missed" }))).GetProperty("status").GetString());
        // A session already closed cannot be marked again.
        Assert.Equal(HttpStatusCode.Conflict, await Status(Mark(s.Owner, first, new { status = "Missed" })));
        var package = Assert.Single((await Body(await s.Owner.GetAsync($"{T}/training/packages?memberId={sara}"))).GetProperty("items").EnumerateArray());
        // The coach's package has one session used, the attended one. The rebooked day-3 session
        // is still reserved, and the cancelled one counts as neither.
        Assert.Equal((1, 1), (package.GetProperty("usedSessions").GetInt32(), package.GetProperty("reservedSessions").GetInt32()));
    }

    [Fact]
    public async Task WorkoutProgramsAreWrittenVersionedSwitchedAndDeleted()
    {
        var s = await Gym(_program);
        var sara = await Member(s, "Sara");
        // The days are given out of order, 2 before 1, to check that the response sorts them.
        var days = new[] { new { dayNumber = 2, name = "Pull", exercises = new[] { new { name = "Rows", reps = "4x10" } } },
                           new { dayNumber = 1, name = "Push", exercises = new[] { new { name = "Bench", reps = "4x8" } } } };
        // The version is sent for optimistic concurrency. The key defaults to null, which the
        // create endpoint refuses.
        object Program(string name, int version, string? key = null, string goal = "Strength", object? withDays = null) =>
            new { memberId = sara, trainerId = s.CoachTrainer, name, goal, level = "Beginner", durationWeeks = 8, days = withDays ?? days, idempotencyKey = key, version };

        var key = Key("wp-");
        var created = await Body(await s.Owner.PostAsJsonAsync(T + "/workout-programs", Program("Strength A", 0, key)));
        var id = created.GetProperty("id").GetGuid();
        // The days come back sorted by dayNumber: Push, then Pull.
        Assert.Equal(["Push", "Pull"], created.GetProperty("days").EnumerateArray().Select(d => d.GetProperty("name").GetString()));
        // The same key returns the program already created.
        Assert.Equal(id, await Id(s.Owner.PostAsJsonAsync(T + "/workout-programs", Program("Strength A", 0, key))));
        var second = await Id(s.Owner.PostAsJsonAsync(T + "/workout-programs", Program("Cardio", 0, Key("wp-"))));
        // An unknown goal returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/workout-programs", Program("X", 0, Key("wp-"), goal: "Flying"))));
        // A create without an idempotency key returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/workout-programs", Program("X", 0))));
        // Two days with the same dayNumber are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(s.Owner.PostAsJsonAsync(T + "/workout-programs",
            Program("X", 0, Key("wp-"), withDays: new[] { new { dayNumber = 1, name = "A", exercises = Array.Empty<object>() }, new { dayNumber = 1, name = "B", exercises = Array.Empty<object>() } }))));
        // A Trainer user may not create workout programs.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(s.Coach.PostAsJsonAsync(T + "/workout-programs", Program("Mine", 0, Key("wp-")))));

        // Both programs are listed for the member, the second one before the first.
        Assert.Equal([second, id], Ids(await Body(await s.Owner.GetAsync($"{T}/workout-programs?memberId={sara}"))));
        // Searching for "Strength" matches only the first program's name.
        Assert.Equal([id], Ids(await Body(await s.Owner.GetAsync($"{T}/workout-programs?memberId={sara}&search=Strength"))));
        // The program is assigned to the coach's trainer, so the coach can see it.
        Assert.Contains(id, Ids(await Body(await s.Coach.GetAsync($"{T}/workout-programs?memberId={sara}"))));
        // Sending version 1 updates the program and returns version 2. So the create left the
        // stored version at 1.
        var updated = await Body(await s.Owner.PutAsJsonAsync($"{T}/workout-programs/{id}", Program("Strength B", 1)));
        Assert.Equal(("Strength B", 2), (updated.GetProperty("name").GetString(), updated.GetProperty("version").GetInt32()));
        // Version 1 is now stale, so the update is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.PutAsJsonAsync($"{T}/workout-programs/{id}", Program("Stale", 1))));
        // The refused update left the name unchanged.
        Assert.Equal("Strength B", (await Body(await s.Owner.GetAsync($"{T}/workout-programs/{id}"))).GetProperty("name").GetString());

        // One active program per member: switching one on switches the other off.
        await Body(await s.Owner.PostAsJsonAsync($"{T}/workout-programs/{second}/status", new { isActive = true, version = 1 }));
        // Turning the first program on, at its current version 2, switches the second one off.
        Assert.True((await Body(await s.Owner.PostAsJsonAsync($"{T}/workout-programs/{id}/status", new { isActive = true, version = 2 }))).GetProperty("isActive").GetBoolean());
        // Only the first program is active now.
        Assert.Equal([id], Ids(await Body(await s.Owner.GetAsync($"{T}/workout-programs?memberId={sara}&active=true"))));
        Assert.Equal(HttpStatusCode.Conflict, await Status(s.Owner.DeleteAsync($"{T}/workout-programs/{second}?version=2")));
        Assert.Equal(HttpStatusCode.NoContent, await Status(s.Owner.DeleteAsync($"{T}/workout-programs/{second}?version=3")));
        // The deleted program can no longer be read.
        Assert.Equal(HttpStatusCode.NotFound, await Status(s.Owner.GetAsync($"{T}/workout-programs/{second}")));
    }

    [Fact]
    public async Task CommissionsAccrueOnPackageReceiptsAndAreSettledOnce()
    {
        var s = await Gym(_program);
        var sara = await Member(s, "Sara");
        var huda = await Trainer(s.Owner, "Coach Huda");
        Task<HttpResponseMessage> Policy(HttpClient who, decimal percentage, int version) => who.PutAsJsonAsync($"{T}/commissions/{huda}/policy", new { percentage, version });
        // The first policy, sent at version 0, returns version 1.
        Assert.Equal(1, (await Body(await Policy(s.Owner, 10, 0))).GetProperty("version").GetInt32());
        // Version 0 is now stale, so the update is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(Policy(s.Owner, 12.5m, 0)));
        // A percentage with three decimal places returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(Policy(s.Owner, 12.555m, 1)));
        // A Trainer user may not set commission policies.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(Policy(s.Coach, 50, 1)));
        // An unknown trainer returns 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(s.Owner.PutAsJsonAsync($"{T}/commissions/{Guid.NewGuid()}/policy", new { percentage = 5, version = 0 })));
        // This moves the policy to 12.5% at version 2, which the entries below record.
        await Body(await Policy(s.Owner, 12.5m, 1));

        // Every receipt of the trainer's packages accrues the trainer's percentage.
        var package = await Id(s.Owner.PostAsJsonAsync(T + "/training/packages", Package(sara, huda, 100000, 30000, Key("pkg-"))));
        // This payment's id is kept so it can be voided later.
        var paid = (await Body(await s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 20000, idempotencyKey = Key("pay-") }))).GetProperty("id").GetGuid();
        List<Models.Entities.TenantCommissionEntry> entries;
        await using (var db = _program.Database.Context())
            entries = await db.TenantCommissionEntries.Where(e => e.TrainerId == huda).OrderBy(e => e.Id).ToListAsync();
        // Each entry is 12.5% of a receipt: 30000 paid at sale gives 3750, and 20000 gives 2500.
        Assert.Equal([2500m, 3750m], entries.Select(e => e.Amount).Order());
        // Each entry stores the percentage and policy version in force, and the member's branch,
        // Main.
        Assert.All(entries, e => Assert.Equal((12.5m, 2, s.Main), (e.Percentage, e.PolicyVersion, e.BranchId!.Value)));

        // The fingerprint is the SHA-256 hex of the JSON array of {Id, Amount} pairs taken in
        // entry Id order. A settlement must send the same value for the open entries.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(entries.Select(e => new { e.Id, e.Amount }))));
        // A settlement request for Main, using payment method 1, with an empty note.
        object Settlement(Guid requestId, string print) => new { requestId, branchId = s.Main, fingerprint = print, method = 1, note = "" };
        var request = Guid.NewGuid();
        Task<HttpResponseMessage> Settle(HttpClient who, object body) => who.PostAsJsonAsync($"{T}/commissions/{huda}/settlements", body);
        // A fingerprint that does not match the open entries is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, await Status(Settle(s.Owner, Settlement(request, "00"))));
        // A Trainer user may not settle commissions.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(Settle(s.Coach, Settlement(request, fingerprint))));
        // The first settlement with this request id is a new one, so replay is false.
        var settled = await Body(await Settle(s.Owner, Settlement(request, fingerprint)));
        Assert.False(settled.GetProperty("replay").GetBoolean());
        // Sending the same request id again returns the stored settlement, with replay true.
        Assert.True((await Body(await Settle(s.Owner, Settlement(request, fingerprint)))).GetProperty("replay").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, await Status(Settle(s.Owner, Settlement(Guid.NewGuid(), fingerprint))));   // nothing left open
        await using (var db = _program.Database.Context())
        {
            // The settlement books an expense of 2500 + 3750 = 6250, with source kind
            // TrainerCommission.
            var expense = await db.TenantExpenses.SingleAsync(x => x.Id == settled.GetProperty("expenseId").GetGuid());
            Assert.Equal((6250m, "TrainerCommission"), (expense.Amount, expense.SourceKind));
            // Each of the two settled entries gets a claim carrying the settlement's request id.
            Assert.Equal(2, await db.TenantCommissionClaims.CountAsync(c => c.SettlementId == request));
        }

        // A voided receipt takes back its commission that no settlement has claimed, so no settlement pays it.
        var voided = (await Body(await s.Owner.PostAsJsonAsync($"{T}/training/packages/{package}/payments", new { amount = 10000, idempotencyKey = Key("pay-") }))).GetProperty("id").GetGuid();
        // Voiding each of the two payments returns 200.
        foreach (var payment in new[] { voided, paid }) Assert.Equal(HttpStatusCode.OK, await Status(s.Owner.DeleteAsync($"{T}/payments/{payment}")));
        await using (var db = _program.Database.Context())
        {
            // IgnoreQueryFilters is needed because the query filter would hide soft-deleted
            // entries.
            var reversed = await db.TenantCommissionEntries.IgnoreQueryFilters().Where(e => e.PaymentId == voided || e.PaymentId == paid).ToDictionaryAsync(e => e.PaymentId);
            // The unclaimed entry is soft-deleted. The settled one stays.
            Assert.Equal((true, false), (reversed[voided].IsDeleted, reversed[paid].IsDeleted));
            var left = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new[] { new { reversed[voided].Id, reversed[voided].Amount } })));
            // Its entry is deleted, so a settlement that names it finds nothing open and returns
            // 409.
            Assert.Equal(HttpStatusCode.Conflict, await Status(Settle(s.Owner, Settlement(Guid.NewGuid(), left))));
        }
    }
}
