/*
 * Drives the tenant administration HTTP API as the owner and as a branch manager of one
 * provisioned gym, checking each JSON response body and status code. SharedGym builds that gym
 * once per ProgramFixture instance and caches the task, so every test in the class shares the same
 * owner and manager clients and the rows the other tests leave behind. For that reason tests use
 * unique emails and names, and they assert only on data they can tell apart. Rows the tenant API
 * does not create are inserted through a database context before the HTTP calls that read them.
 * The setup checklist test provisions its own gym, because it asserts on a gym's initial state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CloudServer.Models.Entities;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// Tenant administration as a gym owner: staff, branches and installations, permissions, settings, the setup
/// checklist, acceptance checks, notifications, the workday overview and the gym's info. Installations, notifications
/// and the members, memberships, expenses and leads the workday reads come from other areas (device activation,
/// expenses, the front desk), so those rows are written to the database directly.
/// </summary>
public class TenantAdminTests : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// Prefix of every tenant endpoint in this class. Only settings/public/{gymId} is called
    /// without a token.
    /// </summary>
    private const string Root = "/cloud-api/tenant";
    /// <summary>
    /// Every invited staff member gets this password, so Login needs only an email.
    /// </summary>
    private const string Password = "Staff!2026pass";
    /// <summary>
    /// One instance per test class through IClassFixture. It is also the key that Gyms caches the
    /// shared gym under.
    /// </summary>
    private readonly ProgramFixture _program;
    public TenantAdminTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Appends the first eight hex digits of a GUID formatted with "N" (32 digits, no hyphens), so
    /// "desk" becomes "desk" plus eight hex characters. This keeps emails and names distinct across
    /// tests that share one gym.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Reads the body as a string before asserting, so a failure message shows both the numeric
    /// status and the server's text.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        // An empty body, as on 204 responses, yields a default JsonElement whose ValueKind is
        // Undefined. Otherwise the root is cloned so the element does not depend on the parsed
        // JsonDocument.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>One gym per started program (sign-in allows 10 a minute): its owner, and a branch manager of branch North.</summary>
    private sealed record Gym(Guid Id, Guid OwnerId, HttpClient Owner, Guid North, Guid Main, HttpClient Manager);
    /// <summary>
    /// Keyed by the fixture instance, so each started program gets its own gym. The Task is stored
    /// rather than the result, so later callers for the same fixture await the same provisioning
    /// instead of starting another one.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<Gym>> Gyms = new();

    /// <summary>
    /// Order matters here. The gym must exist before the owner can sign in, and North must exist
    /// before the manager can be invited with its branchId. The manager signs in only after the
    /// invite has succeeded.
    /// </summary>
    private Task<Gym> SharedGym() => Gyms.GetValue(_program, async p =>
    {
        var admin = await p.SuperAdmin();
        var email = Unique("owner") + "@gym.test";
        var (gymId, ownerId, _) = await admin.ProvisionGym(Unique("Admin Gym "), email, "Owner!2026pass");
        var owner = p.Client.WithToken(await p.Client.SignIn(email, "Owner!2026pass"));
        // Right after provisioning the gym has a single branch, so index 0 is taken as Main.
        var main = (await Json(await owner.GetAsync(Root + "/branches")))[0].GetProperty("id").GetGuid();
        var north = (await Json(await owner.PostAsJsonAsync(Root + "/branches", new { name = "North" }))).GetProperty("id").GetGuid();
        var managerEmail = Unique("mgr") + "@gym.test";
        await (await owner.PostAsJsonAsync(Root + "/staff/invite",
            new { email = managerEmail, password = Password, fullName = "Branch Manager", role = "BranchManager", branchId = north })).ReadData();
        var manager = p.Client.WithToken(await p.Client.SignIn(managerEmail, Password));
        return new Gym(gymId, ownerId, owner, north, main, manager);
    });

    /// <summary>
    /// Returns the raw response without asserting success, so tests can check for 401 after a staff
    /// member is removed.
    /// </summary>
    private async Task<HttpResponseMessage> Login(string email) =>
        await _program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email, password = Password });

    /// <summary>
    /// Follows one staff member through invite, list, read, update, role change and removal.
    /// </summary>
    [Fact]
    public async Task StaffAreInvitedUpdatedGivenRolesAndRemoved()
    {
        var gym = await SharedGym();
        var email = Unique("desk") + "@gym.test";
        var invited = await (await gym.Owner.PostAsJsonAsync(Root + "/staff/invite",
            new { email, password = Password, fullName = "Front Desk", role = "Reception" })).ReadData();
        var id = invited.GetProperty("id").GetGuid();
        // The sign-in response carries the role, which proves the invite stored Reception.
        Assert.Equal("Reception", (await (await Login(email)).ReadData()).GetProperty("role").GetString());

        var list = await (await gym.Owner.GetAsync(Root + "/staff")).ReadData();
        Assert.Contains(list.EnumerateArray(), s => s.GetProperty("email").GetString() == email && s.GetProperty("isActive").GetBoolean());
        Assert.Equal("Reception", (await (await gym.Owner.GetAsync($"{Root}/staff/{id}")).ReadData()).GetProperty("role").GetString());

        // The update changes the email and moves the staff member to North. The later sign-in with
        // newEmail proves both changes were persisted.
        var newEmail = Unique("front") + "@gym.test";
        var updated = await (await gym.Owner.PutAsJsonAsync($"{Root}/staff/{id}",
            new { fullName = "Front Desk Two", email = newEmail, phoneNumber = "0770 123 4567", branchId = gym.North })).ReadData();
        Assert.Equal(gym.North, updated.GetProperty("branchId").GetGuid());
        // The role changes through its own /role endpoint, not through the profile PUT above.
        await (await gym.Owner.PutAsJsonAsync($"{Root}/staff/{id}/role", new { role = "Accountant" })).ReadData();
        var signIn = await (await Login(newEmail)).ReadData();
        Assert.Equal("Accountant", signIn.GetProperty("role").GetString());
        Assert.Equal(gym.North, signIn.GetProperty("branchId").GetGuid());

        // Removal blocks sign-in with 401 but keeps the row: the staff list still has it, with
        // isActive false.
        await (await gym.Owner.DeleteAsync($"{Root}/staff/{id}")).ReadData();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(newEmail)).StatusCode);
        Assert.False((await (await gym.Owner.GetAsync(Root + "/staff")).ReadData()).EnumerateArray()
            .Single(s => s.GetProperty("id").GetGuid() == id).GetProperty("isActive").GetBoolean());
    }

    /// <summary>
    /// Each refused change is checked separately from the others. None of them alters state, so the
    /// later assertions still see the original accounts.
    /// </summary>
    [Fact]
    public async Task StaffRefusesRolesOutsideTheGymAndChangesToTheOwnAccount()
    {
        var gym = await SharedGym();
        // Single relies on the shared gym having only one BranchManager. The other tests in this
        // class invite Reception and Accountant staff only.
        var managerId = (await (await gym.Owner.GetAsync(Root + "/staff")).ReadData()).EnumerateArray()
            .Single(s => s.GetProperty("role").GetString() == "BranchManager").GetProperty("id").GetGuid();
        // All five requests return 400. They are: inviting a SuperAdmin, promoting someone to
        // SuperAdmin, changing the owner's own role, deleting the owner's own account, and moving
        // a staff member to a branch id that does not belong to the gym.
        var refused = new[]
        {
            await gym.Owner.PostAsJsonAsync(Root + "/staff/invite", new { email = Unique("x") + "@gym.test", password = Password, fullName = "X", role = "SuperAdmin" }),
            await gym.Owner.PutAsJsonAsync($"{Root}/staff/{managerId}/role", new { role = "SuperAdmin" }),
            await gym.Owner.PutAsJsonAsync($"{Root}/staff/{gym.OwnerId}/role", new { role = "Viewer" }),
            await gym.Owner.DeleteAsync($"{Root}/staff/{gym.OwnerId}"),
            await gym.Owner.PutAsJsonAsync($"{Root}/staff/{managerId}", new { fullName = "M", email = "m@gym.test", branchId = Guid.NewGuid() }),
        };
        Assert.All(refused, r => Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode));
        var ownerEmail = (await (await gym.Owner.GetAsync($"{Root}/staff/{gym.OwnerId}")).ReadData()).GetProperty("email").GetString();
        // The owner's email is already in use, so giving it to the manager is a 409 conflict
        // rather than a validation error.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PutAsJsonAsync($"{Root}/staff/{managerId}", new { fullName = "M", email = ownerEmail })).StatusCode);
        // A random id matches no staff member, so the response is 404.
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.DeleteAsync($"{Root}/staff/{Guid.NewGuid()}")).StatusCode);
        // A branch manager may not list staff at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Manager.GetAsync(Root + "/staff")).StatusCode);
    }

    [Fact]
    public async Task BranchesAreManagedWithinThePlanAndInstallationsAssigned()
    {
        var gym = await SharedGym();
        // Creates East (with a phone) and West. The rename returns the updated name, and deleting
        // West returns 204.
        var a = (await Json(await gym.Owner.PostAsJsonAsync(Root + "/branches", new { name = "East", phone = "0770" }))).GetProperty("id").GetGuid();
        var b = (await Json(await gym.Owner.PostAsJsonAsync(Root + "/branches", new { name = "West" }))).GetProperty("id").GetGuid();
        Assert.Equal("East Side", (await Json(await gym.Owner.PutAsJsonAsync($"{Root}/branches/{a}", new { name = "East Side", isActive = true }))).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.DeleteAsync($"{Root}/branches/{b}")).StatusCode);
        var names = (await Json(await gym.Owner.GetAsync(Root + "/branches"))).EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToList();
        Assert.Contains("East Side", names);
        Assert.DoesNotContain("West", names);
        // A name of only whitespace is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(Root + "/branches", new { name = " " })).StatusCode);
        // West is already gone, so a second delete returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Owner.DeleteAsync($"{Root}/branches/{b}")).StatusCode);

        // The professional plan allows 5 branches; the manager sees and changes none but their own.
        while ((await gym.Owner.GetFromJsonAsync<JsonElement>(Root + "/branches")).GetArrayLength() < 5)
            await Json(await gym.Owner.PostAsJsonAsync(Root + "/branches", new { name = Unique("B ") }));
        // The loop above tops the count up to 5, whatever other tests have already added. So this
        // post is the one that goes over the limit, whichever order the tests run in.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(Root + "/branches", new { name = "Sixth" })).StatusCode);
        // Assert.Single checks that the manager's branch list holds exactly one entry, and that it
        // is North.
        Assert.Equal(gym.North, Assert.Single((await Json(await gym.Manager.GetAsync(Root + "/branches"))).EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Manager.PutAsJsonAsync($"{Root}/branches/{gym.North}", new { name = "Mine" })).StatusCode);

        using (var db = _program.Database.Context())
        {
            // Installations are written straight to the database with no branch set. Both expire a
            // year ahead, so they count as current.
            db.Installations.AddRange(
                new Installation { GymId = gym.Id, MachineFingerprintHash = "fp-desk", Label = "Desk", ExpiresAt = DateTime.UtcNow.AddYears(1) },
                new Installation { GymId = gym.Id, MachineFingerprintHash = "fp-gate", Label = "Gate", ExpiresAt = DateTime.UtcNow.AddYears(1) });
            await db.SaveChangesAsync();
        }
        var installations = (await Json(await gym.Owner.GetAsync(Root + "/branches/installations"))).EnumerateArray().Select(i => i.GetProperty("id").GetGuid()).ToList();
        // Exactly 2 holds because no other test in this class adds installations to the shared
        // gym.
        Assert.Equal(2, installations.Count);
        foreach (var id in installations)
            Assert.Equal(gym.North, (await Json(await gym.Owner.PutAsJsonAsync($"{Root}/branches/installations/{id}", new { branchId = gym.North }))).GetProperty("branchId").GetGuid());
        // Branch b was deleted above, so assigning an installation to it returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PutAsJsonAsync($"{Root}/branches/installations/{installations[0]}", new { branchId = b })).StatusCode);
        // After both assignments, North's listing counts 2 installations.
        Assert.Equal(2, (await Json(await gym.Owner.GetAsync(Root + "/branches"))).EnumerateArray()
            .Single(x => x.GetProperty("id").GetGuid() == gym.North).GetProperty("installationCount").GetInt32());
        // A branch with installations (and staff) is kept: stop it instead.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.DeleteAsync($"{Root}/branches/{gym.North}")).StatusCode);
    }

    [Fact]
    public async Task PermissionsDescribeTheCallerAndTheCatalog()
    {
        var gym = await SharedGym();
        // The owner's permissions name the gym as tenantId and allow branch management.
        var owner = await Json(await gym.Owner.GetAsync(Root + "/permissions"));
        Assert.Equal(gym.Id, owner.GetProperty("tenantId").GetGuid());
        Assert.True(owner.GetProperty("canManageBranches").GetBoolean());
        // A branch manager may view finance but not manage branches.
        var manager = await Json(await gym.Manager.GetAsync(Root + "/permissions"));
        Assert.False(manager.GetProperty("canManageBranches").GetBoolean());
        Assert.True(manager.GetProperty("canViewFinance").GetBoolean());

        // The catalog's role list leaves out SuperAdmin. Each action's key has the form "METHOD
        // route".
        var catalog = await Json(await gym.Owner.GetAsync(Root + "/permissions/catalog"));
        Assert.DoesNotContain("SuperAdmin", catalog.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        var invite = catalog.GetProperty("actions").EnumerateArray().Single(a => a.GetProperty("key").GetString() == "POST cloud-api/tenant/staff/invite");
        // Assert.Equal on arrays is order-sensitive, so the invite action must list exactly
        // SuperAdmin then GymOwner.
        Assert.Equal(new[] { "SuperAdmin", "GymOwner" }, invite.GetProperty("roles").EnumerateArray().Select(r => r.GetString()!).ToArray());
        // Only the owner may read the catalog; a branch manager gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await gym.Manager.GetAsync(Root + "/permissions/catalog")).StatusCode);
    }

    [Fact]
    public async Task SettingsAreWrittenReadAndPublishedByGymId()
    {
        var gym = await SharedGym();
        // Writes every settings field in one PUT. The read and the public view below check that
        // the values came back.
        await Json(await gym.Owner.PutAsJsonAsync(Root + "/settings", new
        {
            logoUrl = "https://cdn.example/logo.png", primaryColor = "#112233", nameOverride = "Iron", phoneNumber = "0770 555 1212",
            openHours = "06:00-23:00", timezone = "Asia/Baghdad",
        }));
        var read = await Json(await gym.Owner.GetAsync(Root + "/settings"));
        Assert.Equal("Iron", read.GetProperty("nameOverride").GetString());
        // _program.Client carries no token, so the public view is reached anonymously by gym id.
        var published = await Json(await _program.Client.GetAsync($"{Root}/settings/public/{gym.Id}"));
        Assert.Equal("#112233", published.GetProperty("primaryColor").GetString());
        Assert.Equal("06:00-23:00", published.GetProperty("openHours").GetString());
        // An unknown gym id returns 404 on the public endpoint.
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync($"{Root}/settings/public/{Guid.NewGuid()}")).StatusCode);

        // Each body carries a single invalid field, so each 400 can be traced to one check: an
        // unknown timezone, a colour not written as a hex code, and a URL with a non-web scheme.
        foreach (var bad in new object[] { new { timezone = "Mars/Olympus" }, new { primaryColor = "red" }, new { logoUrl = "javascript:alert(1)" } })
            Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PutAsJsonAsync(Root + "/settings", bad)).StatusCode);
        // Without a token the private settings endpoint returns 401, unlike the public one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync(Root + "/settings")).StatusCode);
    }

    [Fact]
    public async Task SetupChecklistFollowsWhatTheGymHasDone()
    {
        // A fresh gym is provisioned because this test asserts on the checklist before any setup.
        // The shared gym's other tests would already have changed it.
        var admin = await _program.SuperAdmin();
        var email = Unique("setup") + "@gym.test";
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Setup Gym "), email, "Owner!2026pass");
        var owner = _program.Client.WithToken(await _program.Client.SignIn(email, "Owner!2026pass"));
        // Maps each step's id to its status so the assertions can look steps up by id.
        async Task<Dictionary<string, string>> Steps() => (await Json(await owner.GetAsync(Root + "/setup"))).GetProperty("steps")
            .EnumerateArray().ToDictionary(s => s.GetProperty("id").GetString()!, s => s.GetProperty("status").GetString()!);

        var before = await Steps();
        // A new gym needs setup for identity and plans. The branch step is already Ready, since
        // provisioning creates a branch.
        Assert.Equal(("NeedsSetup", "NeedsSetup", "Ready"), (before["identity"], before["plans"], before["branch"]));
        Assert.Equal("ManualVerification", before["field-test"]);

        // After a phone number and timezone are saved, the identity step is expected to report
        // Ready.
        await Json(await owner.PutAsJsonAsync(Root + "/settings", new { phoneNumber = "0770 000 0000", timezone = "Asia/Baghdad" }));
        using (var db = _program.Database.Context())
        {
            // A plan row is inserted directly, which moves the plans step to Ready.
            db.TenantPlans.Add(new TenantPlan { GymId = gymId, Name = "Monthly", Price = 50000 });
            await db.SaveChangesAsync();
        }
        var after = await Steps();
        Assert.Equal(("Ready", "Ready"), (after["identity"], after["plans"]));
    }

    [Fact]
    public async Task AcceptanceChecksAreRecordedOnceAndReadByRole()
    {
        var gym = await SharedGym();
        // Builds an acceptance check request. By default the outcome is passed, the duration 60
        // seconds and there are no notes.
        object Check(Guid id, string scenario, string outcome = "passed", int seconds = 60, string? notes = null) =>
            new { requestId = id, scenario, outcome, durationSeconds = seconds, notes };
        var first = Guid.NewGuid();
        // The first submission of a request id reports logged true.
        Assert.True((await Json(await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(first, "registration", notes: " printed ")))).GetProperty("logged").GetBoolean());
        await Json(await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(Guid.NewGuid(), "caccess", "failed")));
        // The same check sent again is the one recorded; with another outcome it is refused.
        Assert.True((await Json(await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(first, "registration", notes: "printed")))).GetProperty("duplicate").GetBoolean());
        // Reusing a request id with a different outcome is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(first, "registration", "failed"))).StatusCode);
        // An outcome outside the allowed values returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(Guid.NewGuid(), "finance", "maybe"))).StatusCode);
        // A duration of zero seconds returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await gym.Owner.PostAsJsonAsync(Root + "/acceptance", Check(Guid.NewGuid(), "finance", seconds: 0))).StatusCode);

        // Reception records its own scenarios only, and reads only its own checks.
        var email = Unique("rec") + "@gym.test";
        await (await gym.Owner.PostAsJsonAsync(Root + "/staff/invite", new { email, password = Password, fullName = "Reception", role = "Reception" })).ReadData();
        // Here the token is read from the login response's token property, rather than through
        // SignIn.
        var reception = _program.Client.WithToken((await (await Login(email)).ReadData()).GetProperty("token").GetString()!);
        await Json(await reception.PostAsJsonAsync(Root + "/acceptance", Check(Guid.NewGuid(), "attendance")));
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync(Root + "/acceptance", Check(Guid.NewGuid(), "caccess"))).StatusCode);
        // Reception's list holds only its own attendance check, not the owner's.
        Assert.Equal("attendance", Assert.Single((await Json(await reception.GetAsync(Root + "/acceptance"))).EnumerateArray())
            .GetProperty("data").GetProperty("scenario").GetString());
        // The owner sees 3 checks: registration, caccess and reception's attendance. The replayed
        // and refused submissions added nothing.
        Assert.Equal(3, (await Json(await gym.Owner.GetAsync(Root + "/acceptance"))).GetArrayLength());
    }

    [Fact]
    public async Task NotificationsAreListedAndMarkedReadWithinTheOperatorsBranch()
    {
        var gym = await SharedGym();
        // A null BranchId makes a notification gym-wide, so every operator in the gym sees it.
        OwnerNotification Note(string title, Guid? branch) => new() { GymId = gym.Id, BranchId = branch, Kind = "test", Title = title };
        // Main and North notes are kept in variables because their Ids are needed for the read
        // calls after saving.
        var other = Note("Main branch", gym.Main);
        var north = Note("North branch", gym.North);
        using (var db = _program.Database.Context())
        {
            db.OwnerNotifications.AddRange(Note("Gym-wide 1", null), Note("Gym-wide 2", null), north, other);
            await db.SaveChangesAsync();
        }
        var all = await Json(await gym.Owner.GetAsync(Root + "/notifications"));
        // Exactly 4, all unread, holds because no other test in this class writes notifications.
        Assert.Equal((4, 4), (all.GetProperty("totalCount").GetInt32(), all.GetProperty("unreadCount").GetInt32()));
        var mine = await Json(await gym.Manager.GetAsync(Root + "/notifications"));
        Assert.DoesNotContain("Main branch", mine.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("title").GetString()));
        // The manager sees 3: the two gym-wide notes and North's, but not Main's.
        Assert.Equal(3, mine.GetProperty("totalCount").GetInt32());

        // Another branch's notification is reported to the manager as 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, (await gym.Manager.PostAsync($"{Root}/notifications/{other.Id}/read", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Manager.PostAsync($"{Root}/notifications/{north.Id}/read", null)).StatusCode);
        // The owner may mark any branch's notification as read.
        Assert.Equal(HttpStatusCode.NoContent, (await gym.Owner.PostAsync($"{Root}/notifications/{other.Id}/read", null)).StatusCode);
        var unread = await Json(await gym.Owner.GetAsync(Root + "/notifications?unreadOnly=true"));
        // Main's and North's notes are now read, so 2 unread remain, and both are gym-wide.
        Assert.Equal(2, unread.GetProperty("unreadCount").GetInt32());
        Assert.All(unread.GetProperty("rows").EnumerateArray(), r => Assert.StartsWith("Gym-wide", r.GetProperty("title").GetString()));
    }

    [Fact]
    public async Task WorkdayListsTheDaysWorkAndGymAnswersItsInfo()
    {
        var gym = await SharedGym();
        using (var db = _program.Database.Context())
        {
            // Seed data: one membership ends in 3 days with 20000 of 50000 paid, and another ended
            // 10 days ago. There is also an expense dated 5 days ago and a lead with status 1
            // whose follow-up was due yesterday.
            var plan = new TenantPlan { GymId = gym.Id, Name = "Monthly", Price = 50000 };
            var ali = new TenantGymMember { GymId = gym.Id, BranchId = gym.North, FullName = "Ali Expiring" };
            var sara = new TenantGymMember { GymId = gym.Id, BranchId = gym.North, FullName = "Sara Lapsed" };
            db.AddRange(plan, ali, sara,
                new TenantMembership { GymId = gym.Id, MemberId = ali.Id, PlanId = plan.Id, TotalAmount = 50000, AmountPaid = 20000, StartDate = DateTime.UtcNow.AddDays(-27), EndDate = DateTime.UtcNow.AddDays(3) },
                new TenantMembership { GymId = gym.Id, MemberId = sara.Id, PlanId = plan.Id, TotalAmount = 50000, AmountPaid = 50000, StartDate = DateTime.UtcNow.AddDays(-40), EndDate = DateTime.UtcNow.AddDays(-10) },
                new TenantExpense { GymId = gym.Id, Amount = 15000, Date = DateTime.UtcNow.AddDays(-5), Description = "Cleaning" },
                new TenantLead { GymId = gym.Id, FullName = "Omar Lead", Status = 1, FollowUpDate = DateTime.UtcNow.AddDays(-1) });
            await db.SaveChangesAsync();
        }
        var day = await Json(await gym.Owner.GetAsync(Root + "/workday"));
        // The workday counts expected from that data are one renewal, one frozen, one pending
        // expense and three tasks.
        Assert.Equal((1, 1, 1, 3), (day.GetProperty("renewCount").GetInt32(), day.GetProperty("frozenCount").GetInt32(),
            day.GetProperty("pendingExpenseCount").GetInt32(), day.GetProperty("taskCount").GetInt32()));
        // The single pending payment is the unpaid balance: 50000 − 20000 = 30000.
        Assert.Equal(30000m, Assert.Single(day.GetProperty("pendingPayments").EnumerateArray()).GetProperty("amount").GetDecimal());
        // The task kinds are sorted before comparing, so the order the endpoint returns them in
        // does not matter.
        Assert.Equal(new[] { "expense", "lead", "renewal" }, day.GetProperty("tasks").EnumerateArray().Select(t => t.GetProperty("kind").GetString()!).Order().ToArray());

        // A branch manager may read the gym's info. Its name keeps the "Admin Gym " prefix given
        // at provisioning.
        var info = await Json(await gym.Manager.GetAsync(Root + "/gym"));
        Assert.Equal(gym.Id, info.GetProperty("id").GetGuid());
        Assert.StartsWith("Admin Gym ", info.GetProperty("name").GetString());
        // Without a token the workday endpoint returns 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync(Root + "/workday")).StatusCode);
    }
}
