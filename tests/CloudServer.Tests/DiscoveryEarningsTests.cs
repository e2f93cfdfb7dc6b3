/*
 * Drives the gym discovery and earnings endpoints over HTTP against a shared program fixture. A
 * super admin client provisions gyms and writes their profiles, photos, hours and pricing, and an
 * anonymous client reads the public discovery listing. Rows that no endpoint writes (attendance
 * logs, reviews, wallet debits) go straight into the database through the fixture's context,
 * before the reads that count them. Each test provisions its own gyms under fresh owner emails, so
 * the tests share the program but not the data they assert on exactly. List checks filter to their
 * own gym ids because other tests' gyms are listed too.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CloudServer.Models.Entities;
using Xunit;

namespace CloudServer.Tests;

/// <summary>Gym discovery profiles (super admin upkeep, public discovery), earnings, payouts and the payout worker.</summary>
public class DiscoveryEarningsTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture _program;
    public DiscoveryEarningsTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Provisions a gym whose owner email carries a fresh GUID, so repeated calls never collide on
    /// the owner address, and returns only the gym id.
    /// </summary>
    private static async Task<Guid> NewGym(HttpClient admin, string name) =>
        (await admin.ProvisionGym(name, $"owner-{Guid.NewGuid():N}@gym.test", "Owner!2026pass")).GymId;

    /// <summary>
    /// Awaits the call and returns its status code without checking success, so refusals such as
    /// 400 or 404 can be asserted.
    /// </summary>
    private static async Task<HttpStatusCode> Status(Task<HttpResponseMessage> call) => (await call).StatusCode;

    /// <summary>
    /// Reads the id of each object in a JSON array, so listings can be compared by membership and
    /// order.
    /// </summary>
    private static IEnumerable<Guid> Ids(JsonElement list) => list.EnumerateArray().Select(g => g.GetProperty("id").GetGuid());

    [Fact]
    public async Task SuperAdminWritesTheProfilePhotosAndHours()
    {
        var admin = await _program.SuperAdmin();
        var gym = await NewGym(admin, "Profile Gym");
        var url = $"/cloud-api/super-admin/gyms/{gym}";

        // Categories come in with a repeat and stray spaces. The next assertion shows they are
        // trimmed, deduplicated and kept in first-seen order: "crossfit, yoga ,crossfit" becomes
        // "crossfit,yoga".
        var profile = await (await admin.PutAsJsonAsync(url + "/profile", new
        {
            latitude = 31.9539, longitude = 35.9106, genderPolicy = "WomenOnly", categories = "crossfit, yoga ,crossfit",
            coverPhotoUrl = "https://cdn.example.com/cover.jpg", shortDescriptionEn = "Central", isPubliclyListed = true
        })).ReadData();
        Assert.Equal("crossfit,yoga", profile.GetProperty("categories").GetString());
        Assert.Equal("WomenOnly", profile.GetProperty("genderPolicy").GetString());
        // A latitude of 120 is outside the valid range and is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PutAsJsonAsync(url + "/profile", new { latitude = 120, longitude = 35 })));
        // A latitude without a longitude is refused too, so coordinates are set as a pair.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PutAsJsonAsync(url + "/profile", new { latitude = 31 })));
        // An unknown gym answers 404, even for an empty body.
        Assert.Equal(HttpStatusCode.NotFound, await Status(admin.PutAsJsonAsync($"/cloud-api/super-admin/gyms/{Guid.NewGuid()}/profile", new { })));

        // A new primary photo takes the mark from the old one; a photo goes only from its own gym.
        var first = (await (await admin.PostAsJsonAsync(url + "/photos", new { url = "https://cdn.example.com/a.jpg", isPrimary = true })).ReadData()).GetProperty("id").GetGuid();
        var second = await (await admin.PostAsJsonAsync(url + "/photos", new { url = "https://cdn.example.com/b.jpg", isPrimary = true })).ReadData();
        // Photos are numbered in the order they are added, and the second one added gets sortOrder
        // 1.
        Assert.Equal(1, second.GetProperty("sortOrder").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PostAsJsonAsync(url + "/photos", new { url = "not a url" })));
        var other = await NewGym(admin, "Other Gym");
        // Deleting a real photo through another gym's path answers 404 and leaves the photo in
        // place, because the delete below still succeeds.
        Assert.Equal(HttpStatusCode.NotFound, await Status(admin.DeleteAsync($"/cloud-api/super-admin/gyms/{other}/photos/{first}")));
        await (await admin.DeleteAsync($"{url}/photos/{first}")).ReadData();
        // A second delete of the same photo finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, await Status(admin.DeleteAsync($"{url}/photos/{first}")));

        // Hours replace the week: days left out go, a closed day keeps no times.
        await (await admin.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 0, openLocal = "06:00", closeLocal = "23:00" }, new { dayOfWeek = 5, isClosed = true } })).ReadData();
        // This second PUT leaves out day 0 from the first one. Day 1 closes at 02:00, before it
        // opens, and is accepted, so a day may run past midnight. Day 5 is closed but sends an
        // opening time, which comes back null.
        var hours = await (await admin.PutAsJsonAsync(url + "/hours", new object[]
            { new { dayOfWeek = 1, openLocal = "06:00", closeLocal = "02:00" }, new { dayOfWeek = 5, isClosed = true, openLocal = "09:00" } })).ReadData();
        Assert.Equal([1, 5], hours.EnumerateArray().Select(h => h.GetProperty("dayOfWeek").GetInt32()));
        Assert.Equal(JsonValueKind.Null, hours[1].GetProperty("openLocal").ValueKind);
        // The same day twice in one week is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 2, isClosed = true }, new { dayOfWeek = 2, isClosed = true } })));
        // Times must be in HH:mm form, so "6am" is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 2, openLocal = "6am", closeLocal = "22:00" } })));
        // dayOfWeek runs from 0 to 6, so 7 is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(admin.PutAsJsonAsync(url + "/hours", new object[] { new { dayOfWeek = 7, isClosed = true } })));

        // The read shows the end state: only the second photo is left and it is still primary, and
        // the hours are the two days of the last PUT.
        var read = await (await admin.GetAsync(url + "/profile")).ReadData();
        Assert.Equal([second.GetProperty("id").GetGuid()], Ids(read.GetProperty("photos")));
        Assert.True(read.GetProperty("photos")[0].GetProperty("isPrimary").GetBoolean());
        Assert.Equal(2, read.GetProperty("hours").GetArrayLength());
        // The profile read needs a signed-in super admin, and the fixture's plain client gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(_program.Client.GetAsync(url + "/profile")));
    }

    [Fact]
    public async Task DiscoveryShowsListedGymsByDistanceFiltersAndAnswersOccupancyAndReviews()
    {
        var admin = await _program.SuperAdmin();
        // Provisions a gym and sets the location, gender policy, categories and listing flag that
        // discovery filters on.
        async Task<Guid> Gym(string name, double lat, double lng, string gender, string categories, bool listed)
        {
            var id = await NewGym(admin, name);
            await (await admin.PutAsJsonAsync($"/cloud-api/super-admin/gyms/{id}/profile",
                new { latitude = lat, longitude = lng, genderPolicy = gender, categories, isPubliclyListed = listed })).ReadData();
            return id;
        }
        var near = await Gym("Near Gym", 31.9539, 35.9106, "Mixed", "yoga", true);
        var far = await Gym("Far Gym", 32.0728, 36.0880, "MenOnly", "boxing", true);
        // hidden sits right by near but is not publicly listed, so it must be missing from every
        // public answer while near is present.
        var hidden = await Gym("Hidden Gym", 31.95, 35.91, "Mixed", "yoga", false);

        var anonymous = _program.Client;
        async Task<JsonElement> List(string query) => await (await anonymous.GetAsync("/cloud-api/discovery/gyms?" + query)).ReadData();
        // A radius query sends lat, lng and radiusKm together. The 10 km circle holds near but not
        // far.
        var within10 = await List("lat=31.95&lng=35.91&radiusKm=10");
        Assert.Contains(near, Ids(within10));
        Assert.DoesNotContain(far, Ids(within10));
        Assert.DoesNotContain(hidden, Ids(within10));
        // Results are ordered by distance, so the first one lies under 1 km from the query point.
        Assert.True(within10[0].GetProperty("distanceKm").GetDouble() < 1);
        var within50 = Ids(await List("lat=31.95&lng=35.91&radiusKm=50")).ToList();
        // Over 50 km both gyms are in, and the nearer one comes first.
        Assert.True(within50.IndexOf(near) < within50.IndexOf(far));
        // Other tests' gyms may also match, so the gender filter is checked only on these two ids:
        // MenOnly keeps far and drops the Mixed near.
        Assert.Equal([far], Ids(await List("gender=MenOnly")).Where(id => id == far || id == near));
        // Category matching ignores case: YOGA finds the gym stored with yoga.
        Assert.Contains(near, Ids(await List("category=YOGA")));
        // A latitude without a longitude is refused, and so is a radius without a point.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(anonymous.GetAsync("/cloud-api/discovery/gyms?lat=31.95")));
        Assert.Equal(HttpStatusCode.BadRequest, await Status(anonymous.GetAsync("/cloud-api/discovery/gyms?radiusKm=5")));

        Assert.Equal("Near Gym", (await (await anonymous.GetAsync($"/cloud-api/discovery/gyms/{near}")).ReadData()).GetProperty("name").GetString());
        // An unlisted gym's detail answers 404 to the public, and so does its occupancy below.
        Assert.Equal(HttpStatusCode.NotFound, await Status(anonymous.GetAsync($"/cloud-api/discovery/gyms/{hidden}")));

        // Occupancy counts check-ins less check-outs of the last 12 hours; only approved reviews are shown.
        using (var db = _program.Database.Context())
        {
            // All logs share the same At and only CreatedAt varies, and the window follows
            // CreatedAt. The 3 check-ins within 3 hours, less the 1 check-out, give 2, and the
            // check-in from 20 hours ago is left out.
            foreach (var (direction, hoursAgo) in new[] { ("in", 1), ("in", 2), ("in", 3), ("out", 1), ("in", 20) })
                db.CloudAttendanceLogs.Add(new CloudAttendanceLog { GymId = near, Direction = direction, At = DateTime.UtcNow, CreatedAt = DateTime.UtcNow.AddHours(-hoursAgo) });
            // One approved and one unapproved review. Only the approved one is listed and counted
            // in reviewCount.
            db.GymReviews.Add(new GymReview { GymId = near, MemberId = Guid.NewGuid(), AuthorName = "Sara", Comment = "Clean", IsApproved = true });
            db.GymReviews.Add(new GymReview { GymId = near, MemberId = Guid.NewGuid(), Comment = "Waiting", IsApproved = false });
            await db.SaveChangesAsync();
        }
        Assert.Equal(2, (await (await anonymous.GetAsync($"/cloud-api/discovery/gyms/{near}/occupancy")).ReadData()).GetProperty("currentCount").GetInt32());
        var reviews = await (await anonymous.GetAsync($"/cloud-api/discovery/gyms/{near}/reviews")).ReadData();
        Assert.Equal(["Clean"], reviews.EnumerateArray().Select(r => r.GetProperty("comment").GetString()));
        Assert.Equal(1, (await (await anonymous.GetAsync($"/cloud-api/discovery/gyms/{near}")).ReadData()).GetProperty("reviewCount").GetInt32());
        Assert.Equal(HttpStatusCode.NotFound, await Status(anonymous.GetAsync($"/cloud-api/discovery/gyms/{hidden}/occupancy")));
    }

    [Fact]
    public async Task EarningsFollowHostDebitsAndPayoutsAreComputedOnceAndPaid()
    {
        var admin = await _program.SuperAdmin();
        var gym = await NewGym(admin, "Host Gym");
        // Entry pricing for the gym. A host payout percent of 70 sets the net share in the sums
        // below.
        await (await admin.PutAsJsonAsync($"/cloud-api/super-admin/gyms/{gym}/pricing", new { creditsPerEntry = 10, dayPassCredits = 25, allowsNetworkAccess = true, hostPayoutPercent = 70 })).ReadData();

        // Wallet debits come from member entries, which no endpoint of this build writes yet.
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        using (var db = _program.Database.Context())
        {
            var wallet = new CloudWallet { MemberId = Guid.NewGuid(), GymId = gym };
            db.Wallets.Add(wallet);
            // Debits dated before this month's start fall in the previous month, and the last two
            // are a minute old and fall in the current one. The Purchase credit and the HomeAccess
            // debit are rows that the sums below leave out.
            foreach (var (type, direction, credits, at) in new[]
            {
                (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, monthStart.AddDays(-10)),
                (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, monthStart.AddDays(-9)),
                (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, monthStart.AddDays(-8)),
                (WalletTxnType.DayPass, WalletTxnDirection.Debit, 25L, monthStart.AddDays(-7)),
                (WalletTxnType.Purchase, WalletTxnDirection.Credit, 200L, monthStart.AddDays(-20)),
                (WalletTxnType.HomeAccess, WalletTxnDirection.Debit, 15L, monthStart.AddDays(-5)),
                (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, DateTime.UtcNow.AddMinutes(-1)),
                (WalletTxnType.NetworkAccess, WalletTxnDirection.Debit, 10L, DateTime.UtcNow.AddMinutes(-1)),
            })
                db.WalletTransactions.Add(new CloudWalletTransaction
                {
                    WalletId = wallet.Id, MemberId = wallet.MemberId, GymId = gym, Type = type, Direction = direction,
                    Credits = credits, IdempotencyKey = Guid.NewGuid().ToString("N"), CreatedAt = at
                });
            await db.SaveChangesAsync();
        }

        const string earnings = "/cloud-api/super-admin/earnings";
        var month = await (await admin.GetAsync($"{earnings}/gyms/{gym}/earnings/current-month")).ReadData();
        // The current month holds the two 10-credit NetworkAccess debits: 20 credits over 2
        // entries, and 70 percent of 20 is 14 net.
        Assert.Equal((20L, 2, 14L), (month.GetProperty("totalCredits").GetInt64(), month.GetProperty("entries").GetInt32(), month.GetProperty("netCredits").GetInt64()));
        var top = (await (await admin.GetAsync($"{earnings}/overview")).ReadData()).GetProperty("topGyms").EnumerateArray().Single(g => g.GetProperty("gymId").GetGuid() == gym);
        // Commission is the rest of the current month's credits: 20 - 14 = 6.
        Assert.Equal(6L, top.GetProperty("commissionCredits").GetInt64());

        // Computing payouts creates one for this gym, and a second run creates none, so a period
        // is computed only once.
        Assert.Equal(1, (await (await admin.PostAsync($"{earnings}/payouts/compute", null)).ReadData()).GetProperty("payouts").GetInt32());
        Assert.Equal(0, (await (await admin.PostAsync($"{earnings}/payouts/compute", null)).ReadData()).GetProperty("payouts").GetInt32());
        var payout = (await (await admin.GetAsync($"{earnings}/gyms/{gym}/payouts")).ReadData()).EnumerateArray().Single();
        // The payout covers only the earlier debits: three NetworkAccess debits at 10 and one
        // DayPass at 25 give 55 credits over 4 entries. The Purchase credit, the HomeAccess debit
        // and this month's debits are left out. 70 percent of 55 is 38.5, which comes back as 38,
        // and commission takes the remaining 17, so net plus commission equals gross.
        Assert.Equal((55L, 4, 55L, 38L, 17L, "Pending"), (payout.GetProperty("creditsConsumed").GetInt64(), payout.GetProperty("entryCount").GetInt32(), payout.GetProperty("grossCredits").GetInt64(),
            payout.GetProperty("netCredits").GetInt64(), payout.GetProperty("commissionCredits").GetInt64(), payout.GetProperty("status").GetString()));
        var id = payout.GetProperty("id").GetGuid();

        // Marking the payout paid stores its notes, which the payout list filtered by gym and Paid
        // status returns.
        Assert.Equal("Paid", (await (await admin.PostAsJsonAsync($"{earnings}/payouts/{id}/mark-paid", new { notes = "Transfer 77" })).ReadData()).GetProperty("status").GetString());
        // An unknown payout id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(admin.PostAsJsonAsync($"{earnings}/payouts/{Guid.NewGuid()}/mark-paid", new { })));
        var paid = (await (await admin.GetAsync($"{earnings}/payouts?gymId={gym}&status=Paid")).ReadData()).GetProperty("items").EnumerateArray().Single();
        Assert.Equal("Transfer 77", paid.GetProperty("notes").GetString());
    }
}
