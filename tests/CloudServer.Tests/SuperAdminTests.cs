/*
 * Tests the super admin HTTP API and the public registration routes through one shared
 * ProgramFixture. Each test signs in with _program.SuperAdmin() and provisions its own gym, then
 * checks results through responses read with ReadData or Body, and sometimes by querying the
 * database directly. The class fixture keeps one program and one database for every test, so names
 * and emails are made unique with Unique. List assertions filter by gym or use lower bounds like
 * ">= 1", because rows from other tests may be present. Where a state needs rows that no super
 * admin route creates, the test inserts them through a database context before calling the API.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// The super admin platform (/cloud-api/super-admin) and the public registration endpoints, driven over HTTP as the
/// seeded super admin. Installations, manual payment requests and support tickets come from later areas (device
/// activation, the owner portal, the tenant support desk), so those rows are written to the database directly.
/// </summary>
public class SuperAdminTests : IClassFixture<ProgramFixture>
{
    /// <summary>
    /// Base path of every super admin route used below.
    /// </summary>
    private const string Root = "/cloud-api/super-admin";
    private readonly ProgramFixture _program;
    public SuperAdminTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Appends the first eight hex characters of a new GUID, so "Dash " becomes something like
    /// "Dash 3f2a9c1b" and repeated runs against the shared database do not collide.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Returns the root element of the raw response body. It is used for responses the test reads
    /// directly instead of through ReadData.
    /// </summary>
    private static async Task<JsonElement> Body(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task DashboardAndOperationsAnswerTheSuperAdminOnly()
    {
        var admin = await _program.SuperAdmin();
        // A provisioned gym guarantees the dashboard counts at least one gym regardless of test
        // order.
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Dash "), Unique("dash") + "@gym.test", "Owner!2026pass");
        var dashboard = await (await admin.GetAsync(Root + "/dashboard")).ReadData();
        Assert.True(dashboard.GetProperty("gymsTotal").GetInt32() >= 1);
        var operations = await (await admin.GetAsync(Root + "/operations")).ReadData();
        Assert.False(operations.GetProperty("summary").GetProperty("relayReachable").GetBoolean());

        // An anonymous request gets 401. A signed-in gym owner gets 403 on the same route, so the
        // role check is separate from authentication.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.GetAsync(Root + "/dashboard")).StatusCode);
        using var db = _program.Database.Context();
        // SingleAsync expects the provisioned owner to be the gym's only user at this point.
        var ownerEmail = await db.Users.Where(u => u.GymId == gymId).Select(u => u.Email!).SingleAsync();
        var owner = _program.Client.WithToken(await _program.Client.SignIn(ownerEmail, "Owner!2026pass"));
        Assert.Equal(HttpStatusCode.Forbidden, (await owner.GetAsync(Root + "/dashboard")).StatusCode);
    }

    [Fact]
    public async Task GymsAreCreatedUpdatedListedAndDeleted()
    {
        var admin = await _program.SuperAdmin();
        var name = Unique("Alpha ");
        var gym = await (await admin.PostAsJsonAsync(Root + "/gyms", new { name, city = "Baghdad", gymType = "Hybrid" })).ReadData();
        var id = gym.GetProperty("id").GetGuid();
        Assert.Equal("Hybrid", gym.GetProperty("gymType").GetString());
        // An empty gym name is rejected before anything is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Root + "/gyms", new { name = "" })).StatusCode);

        var updated = await (await admin.PutAsJsonAsync($"{Root}/gyms/{id}", new { name = name + " B", city = "Basra", isActive = true })).ReadData();
        Assert.Equal("Basra", updated.GetProperty("city").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PutAsJsonAsync($"{Root}/gyms/{Guid.NewGuid()}", new { name = "x" })).StatusCode);
        // Searching by the unique name must return exactly this gym, proving the q filter matches
        // it and nothing else.
        var found = await (await admin.GetAsync($"{Root}/gyms?q={Uri.EscapeDataString(name)}")).ReadData();
        Assert.Equal(id, Assert.Single(found.EnumerateArray()).GetProperty("id").GetGuid());

        await (await admin.DeleteAsync($"{Root}/gyms/{id}")).ReadData();
        // The same search after deletion returns an empty array, so deleted gyms drop out of the
        // listing.
        Assert.Empty((await (await admin.GetAsync($"{Root}/gyms?q={Uri.EscapeDataString(name)}")).ReadData()).EnumerateArray());
    }

    [Fact]
    public async Task ProvisionMakesGymBranchOwnerAndSubscriptionAndRefusesBadInput()
    {
        var admin = await _program.SuperAdmin();
        var email = Unique("prov") + "@gym.test";
        // ProvisionGym returns the gym id, owner user id and subscription id; here the plan is
        // chosen by the code "basic".
        var (gymId, _, subscriptionId) = await admin.ProvisionGym(Unique("Prov "), email, "Owner!2026pass", "basic");
        // The owner's login answer carries the gym_owner scope and the new gym's id.
        var signIn = await (await _program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email, password = "Owner!2026pass" })).ReadData();
        Assert.Equal("gym_owner", signIn.GetProperty("scope").GetString());
        Assert.Equal(gymId, signIn.GetProperty("gymId").GetGuid());
        // Provisioning creates exactly one branch along with the gym.
        Assert.Single((await (await admin.GetAsync($"{Root}/gyms/{gymId}/branches")).ReadData()).EnumerateArray());
        var subscription = Assert.Single((await (await admin.GetAsync($"{Root}/subscriptions?gymId={gymId}")).ReadData()).EnumerateArray());
        Assert.Equal(subscriptionId, subscription.GetProperty("id").GetGuid());
        Assert.Equal("Active", subscription.GetProperty("status").GetString());

        var planId = subscription.GetProperty("planId").GetGuid();
        // Builds a provision request that varies only the owner email, owner role and end date, so
        // each refusal below isolates one rule.
        object Request(string mail, string role, DateTime endsAt) => new
        {
            gym = new { name = "Refused" }, owner = new { email = mail, password = "Owner!2026pass", fullName = "R", role },
            planId, endsAt,
        };
        // Reusing the already-provisioned owner email gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync(Root + "/gyms/provision", Request(email, "GymOwner", DateTime.UtcNow.AddYears(1)))).StatusCode);
        // An end date in the past gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Root + "/gyms/provision", Request(Unique("r") + "@gym.test", "GymOwner", DateTime.UtcNow.AddDays(-1)))).StatusCode);
        // A Reception owner role gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Root + "/gyms/provision", Request(Unique("r") + "@gym.test", "Reception", DateTime.UtcNow.AddYears(1)))).StatusCode);
    }

    [Fact]
    public async Task ProvisionFromAShowcaseLeadConvertsItOnceAndReplaysTheSameRequest()
    {
        // The showcase site's lead tables (their stand-in in stubs/) and one lead, at version 1.
        var lead = Guid.NewGuid();
        using var db = _program.Database.Context();
        // The SQL script path is resolved relative to the program directory. The lead insert that
        // follows uses interpolated ExecuteSqlAsync, so the GUID is sent as a parameter.
        await db.Database.ExecuteSqlRawAsync(await File.ReadAllTextAsync(Path.Combine(ProgramFixture.ProgramDirectory, "../../../../stubs/showcase_leads.sql")));
        await db.Database.ExecuteSqlAsync($"INSERT INTO public.showcase_leads (id) VALUES ({lead})");
        var admin = await _program.SuperAdmin();
        var planId = (await (await admin.GetAsync(Root + "/plans")).ReadData()).EnumerateArray().First().GetProperty("id").GetGuid();
        var (email, endsAt) = (Unique("lead") + "@gym.test", DateTime.UtcNow.AddYears(1));
        Task<HttpResponseMessage> Provision(string name, int version) => admin.PostAsJsonAsync(Root + "/gyms/provision", new
        {
            gym = new { name }, owner = new { email, password = "Owner!2026pass", fullName = "Lead owner", role = "GymOwner" },
            planId, endsAt, sourceRequestId = lead, sourceRequestVersion = version,
        });

        // Version 2 does not match the lead's current version 1, so provisioning is refused with
        // 409 and nothing is converted.
        Assert.Equal(HttpStatusCode.Conflict, (await Provision("Lead Gym", 2)).StatusCode);
        var created = await Provision("Lead Gym", 1);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var gymId = (await created.ReadData()).GetProperty("gym").GetProperty("id").GetGuid();
        // Sending the identical request again returns 200 with the same gym rather than creating a
        // second one.
        var again = await Provision("Lead Gym", 1);
        Assert.Equal((HttpStatusCode.OK, gymId), (again.StatusCode, (await again.ReadData()).GetProperty("gym").GetProperty("id").GetGuid()));
        // Reusing the lead with a different gym name is a conflict, not a replay.
        Assert.Equal(HttpStatusCode.Conflict, (await Provision("Other Gym", 1)).StatusCode);
        // SqlQuery<string> needs a single column named Value. Status, version, converted gym id
        // and the audit row count are therefore joined into one string.
        var converted = await db.Database.SqlQuery<string>($@"SELECT status || ' ' || version || ' ' || converted_gym_id || ' ' ||
            (SELECT count(*) FROM public.showcase_lead_audit WHERE lead_id = l.id) AS ""Value"" FROM public.showcase_leads l WHERE id = {lead}").SingleAsync();
        // Conversion sets the status, raises the version from 1 to 2, records the gym id and
        // writes exactly one audit row.
        Assert.Equal($"Converted 2 {gymId} 1", converted);
    }

    [Fact]
    public async Task SelfRegisteredGymsWaitInPendingReviewUntilApprovedOrRejected()
    {
        var admin = await _program.SuperAdmin();
        var email = Unique("self") + "@gym.test";
        // Posts a public registration; when no email is given a unique one is generated, so only
        // the first registration uses the tracked email.
        async Task<JsonElement> Register(string planCode, string? mail = null) => await (await _program.Client.PostAsJsonAsync("/cloud-api/public/register-gym", new
        {
            gymName = Unique("Self "), ownerName = "Owner", email = mail ?? Unique("self") + "@gym.test", phone = "07701234567", password = "Self!2026pass", city = "Najaf", planCode,
        })).ReadData();
        // The first registration uses plan code "Professional" and the second "basic"; both must
        // succeed for ReadData to return.
        var first = await Register("Professional", email);
        var second = await Register("basic");
        Assert.Equal("PendingPayment", first.GetProperty("subscriptionStatus").GetString());
        // Self-registration with plan code "enterprise" is refused with 400.
        var refused = await _program.Client.PostAsJsonAsync("/cloud-api/public/register-gym", new
        {
            gymName = "Big", ownerName = "O", email = Unique("big") + "@gym.test", password = "Big!2026pass", planCode = "enterprise",
        });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // The gym code is looked up in lower case and still found.
        var byCode = await (await _program.Client.GetAsync("/cloud-api/public/gym-by-code/" + first.GetProperty("gymCode").GetString()!.ToLower())).ReadData();
        Assert.Equal(first.GetProperty("gymId").GetGuid(), byCode.GetProperty("id").GetGuid());
        // An unknown gym code gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _program.Client.GetAsync("/cloud-api/public/gym-by-code/NOPE00")).StatusCode);
        var plans = await Body(await _program.Client.GetAsync("/cloud-api/public/plans"));
        Assert.Contains(plans.EnumerateArray(), p => p.GetProperty("code").GetString() == "basic");

        async Task<List<Guid>> Pending() => (await (await admin.GetAsync(Root + "/gyms/pending-review")).ReadData())
            .EnumerateArray().Select(g => g.GetProperty("id").GetGuid()).ToList();
        var (firstId, secondId) = (first.GetProperty("gymId").GetGuid(), second.GetProperty("gymId").GetGuid());
        Assert.Contains(firstId, await Pending());
        // The registration lands under the names the super admin reads: contact, subscription dates, an owner of scope gym_owner.
        var listed = (await (await admin.GetAsync(Root + "/gyms/pending-review")).ReadData()).EnumerateArray().Single(g => g.GetProperty("id").GetGuid() == firstId);
        Assert.Equal((email, "07701234567"), (listed.GetProperty("contactEmail").GetString(), listed.GetProperty("contactPhone").GetString()));
        var subscription = (await (await admin.GetAsync($"{Root}/subscriptions?gymId={firstId}")).ReadData()).EnumerateArray().Single();
        // Only the year is compared: a self-registered subscription ends one year after today's
        // year.
        Assert.Equal(DateTime.UtcNow.Year + 1, subscription.GetProperty("endsAt").GetDateTime().Year);
        Assert.Equal(email, (await (await admin.GetAsync($"{Root}/owner-users?gymId={firstId}")).ReadData()).EnumerateArray().Single().GetProperty("email").GetString());
        // At least the two registrations above are pending; other tests may add more.
        Assert.True((await (await admin.GetAsync(Root + "/gyms/pending-review/count")).ReadData()).GetInt32() >= 2);

        // The plan is found by its lower-case code "professional" to use for approval.
        var planId = (await (await admin.GetAsync(Root + "/plans")).ReadData()).EnumerateArray()
            .First(p => p.GetProperty("code").GetString() == "professional").GetProperty("id").GetGuid();
        // Approving with a plan id makes that plan the gym's active plan.
        var approved = await (await admin.PostAsJsonAsync($"{Root}/gyms/{firstId}/approve", new { planId })).ReadData();
        Assert.Equal(planId, approved.GetProperty("activePlanId").GetGuid());
        // Rejecting with a reason leaves the gym inactive.
        var rejected = await (await admin.PostAsJsonAsync($"{Root}/gyms/{secondId}/reject", new { reason = "No papers" })).ReadData();
        Assert.False(rejected.GetProperty("isActive").GetBoolean());
        // The approved gym is no longer listed as pending review.
        Assert.DoesNotContain(firstId, await Pending());
    }

    [Fact]
    public async Task BranchesOfAGymAreListedCreatedUpdatedAndDeleted()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Branches "), Unique("br") + "@gym.test", "Owner!2026pass");
        var branch = await (await admin.PostAsJsonAsync(Root + "/branches", new { gymId, name = "North", phone = "0750" })).ReadData();
        var id = branch.GetProperty("id").GetGuid();
        // A branch for an unknown gym gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync(Root + "/branches", new { gymId = Guid.NewGuid(), name = "X" })).StatusCode);
        var updated = await (await admin.PutAsJsonAsync($"{Root}/branches/{id}", new { name = "North 2", isActive = true })).ReadData();
        Assert.Equal("North 2", updated.GetProperty("name").GetString());
        // Two branches: the one created by provisioning plus North.
        Assert.Equal(2, (await (await admin.GetAsync($"{Root}/gyms/{gymId}/branches")).ReadData()).GetArrayLength());

        await (await admin.DeleteAsync($"{Root}/branches/{id}")).ReadData();
        // Deleting the same branch twice gives 404 the second time.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Root}/branches/{id}")).StatusCode);
        Assert.Single((await (await admin.GetAsync($"{Root}/gyms/{gymId}/branches")).ReadData()).EnumerateArray());
        using var db = _program.Database.Context();
        // The sync queue entries for this gym's branches, in creation order, must be two upserts
        // followed by one delete.
        Assert.Equal(["upsert", "upsert", "delete"], await db.SyncQueueItems.Where(s => s.GymId == gymId && s.Resource == "branch")
            .OrderBy(s => s.CreatedAt).Select(s => s.Operation).ToListAsync());
    }

    [Fact]
    public async Task OwnerUsersAreManagedWithTheirFeaturePermissions()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Staff "), Unique("own") + "@gym.test", "Owner!2026pass");
        var email = Unique("rec") + "@gym.test";
        var user = await (await admin.PostAsJsonAsync($"{Root}/gyms/{gymId}/owner-users",
            new { email, password = "Rec!2026pass", fullName = "Front Desk", role = "Reception" })).ReadData();
        var id = user.GetProperty("id").GetGuid();
        // SuperAdmin cannot be assigned as a gym staff role, so creation is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"{Root}/gyms/{gymId}/owner-users",
            new { email = Unique("x") + "@gym.test", password = "Rec!2026pass", fullName = "X", role = "SuperAdmin" })).StatusCode);
        // Two staff users: the provisioned owner and the new reception user.
        Assert.Equal(2, (await (await admin.GetAsync($"{Root}/owner-users?gymId={gymId}")).ReadData()).GetArrayLength());

        await (await admin.PutAsJsonAsync($"{Root}/owner-users/{id}", new { fullName = "Desk Lead", role = "BranchManager", isActive = true })).ReadData();
        // Updating a staff user to SuperAdmin is refused the same way as creating one.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"{Root}/owner-users/{id}", new { fullName = "X", role = "SuperAdmin" })).StatusCode);
        var read = await (await admin.GetAsync($"{Root}/owner-users/{id}")).ReadData();
        Assert.Equal(("Desk Lead", "BranchManager"), (read.GetProperty("fullName").GetString(), read.GetProperty("role").GetString()));

        // The feature list is stored normalised: "Reports", " pos ", "reports" and "" become
        // ["pos", "reports"], with whitespace trimmed, case folded, duplicates and blanks dropped.
        await (await admin.PutAsJsonAsync($"{Root}/owner-users/{id}/permissions", new { features = new[] { "Reports", " pos ", "reports", "" } })).ReadData();
        var features = await (await admin.GetAsync($"{Root}/owner-users/{id}/permissions")).ReadData();
        Assert.Equal(["pos", "reports"], features.EnumerateArray().Select(f => f.GetProperty("feature").GetString()));
        using (var db = _program.Database.Context())
        {
            var superAdminId = await db.Users.Where(u => u.Email == ProgramFixture.SuperAdminEmail).Select(u => u.Id).SingleAsync();
            // Reading permissions of the super admin account gives 422.
            Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.GetAsync($"{Root}/owner-users/{superAdminId}/permissions")).StatusCode);
        }

        // Logging in as the changed user reports the updated role, BranchManager.
        Assert.Equal("BranchManager", (await (await _program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email, password = "Rec!2026pass" })).ReadData()).GetProperty("role").GetString());
        await (await admin.DeleteAsync($"{Root}/owner-users/{id}")).ReadData();
        // After deletion the same credentials give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _program.Client.PostAsJsonAsync("/cloud-api/auth/login", new { email, password = "Rec!2026pass" })).StatusCode);
    }

    [Fact]
    public async Task PlansAreCreatedUpdatedAndDeletedUnlessInUse()
    {
        var admin = await _program.SuperAdmin();
        var code = Unique("gold");
        var plan = await (await admin.PostAsJsonAsync(Root + "/plans", new { code, name = "Gold", maxBranches = 3, features = new[] { "members" }, annualPrice = 500, currency = "IQD" })).ReadData();
        var id = plan.GetProperty("id").GetGuid();
        // Plan codes are unique; reusing one gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync(Root + "/plans", new { code, name = "Again" })).StatusCode);
        var updated = await (await admin.PutAsJsonAsync($"{Root}/plans/{id}", new { name = "Gold+", maxBranches = 4, features = new[] { "members", "reports" }, annualPrice = 600, currency = "IQD", isActive = true })).ReadData();
        Assert.Equal(2, updated.GetProperty("features").GetArrayLength());
        Assert.Contains((await (await admin.GetAsync(Root + "/plans")).ReadData()).EnumerateArray(), p => p.GetProperty("name").GetString() == "Gold+");

        // Provisioning a gym on the new plan puts it in use, so its deletion is refused with 409.
        await admin.ProvisionGym(Unique("Gold "), Unique("gold") + "@gym.test", "Owner!2026pass", code);
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync($"{Root}/plans/{id}")).StatusCode);
        // A plan no gym uses can be deleted, and deleting it again gives 404.
        var spare = (await (await admin.PostAsJsonAsync(Root + "/plans", new { code = Unique("tmp"), name = "Temp" })).ReadData()).GetProperty("id").GetGuid();
        await (await admin.DeleteAsync($"{Root}/plans/{spare}")).ReadData();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Root}/plans/{spare}")).StatusCode);
    }

    [Fact]
    public async Task SubscriptionLifecycleDrivesTheGymsTenantRoutes()
    {
        var admin = await _program.SuperAdmin();
        var email = Unique("sub") + "@gym.test";
        var (gymId, _, id) = await admin.ProvisionGym(Unique("Subs "), email, "Owner!2026pass");
        var owner = _program.Client.WithToken(await _program.Client.SignIn(email, "Owner!2026pass"));
        // Probes a tenant route with a random object id. Only the status matters: it is not 403
        // while the subscription is active, 403 while suspended, and 410 after cancellation.
        async Task<HttpStatusCode> Tenant() => (await owner.GetAsync($"/cloud-api/tenant/objects/member-photo/{Guid.NewGuid()}")).StatusCode;
        // Posts a lifecycle action for the provisioned subscription, sending an empty JSON object
        // when there is no body.
        Task<HttpResponseMessage> Post(string action, object? body = null) => admin.PostAsJsonAsync($"{Root}/subscriptions/{id}/{action}", body ?? new { });
        Assert.NotEqual(HttpStatusCode.Forbidden, await Tenant());

        Assert.Equal("Suspended", (await (await Post("suspend", new { reason = "Unpaid" })).ReadData()).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, await Tenant());
        // Suspending an already suspended subscription gives 409; the same holds for reactivating
        // an active one and cancelling a cancelled one.
        Assert.Equal(HttpStatusCode.Conflict, (await Post("suspend", new { reason = "Again" })).StatusCode);
        Assert.Equal("Active", (await (await Post("reactivate")).ReadData()).GetProperty("status").GetString());
        Assert.NotEqual(HttpStatusCode.Forbidden, await Tenant());
        Assert.Equal(HttpStatusCode.Conflict, (await Post("reactivate")).StatusCode);
        // Renewing with a new end date stores the given amount, so the response shows 750.
        var renewed = await (await Post("renew", new { newEndsAt = DateTime.UtcNow.AddYears(2), amount = 750 })).ReadData();
        Assert.Equal(750, renewed.GetProperty("amount").GetDecimal());
        Assert.Equal("Cancelled", (await (await Post("cancel")).ReadData()).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Gone, await Tenant());
        Assert.Equal(HttpStatusCode.Conflict, (await Post("cancel")).StatusCode);

        // The planId is read from the first subscription listed for this gym, using the
        // JsonElement array indexer.
        var planId = (await (await admin.GetAsync($"{Root}/subscriptions?gymId={gymId}")).ReadData())[0].GetProperty("planId").GetGuid();
        // A new active subscription makes the tenant route stop answering 410 for the cancelled
        // gym.
        var created = await (await admin.PostAsJsonAsync(Root + "/subscriptions", new { gymId, planId, startsAt = DateTime.UtcNow, endsAt = DateTime.UtcNow.AddYears(3), amount = 100, currency = "IQD" })).ReadData();
        Assert.Equal("Active", created.GetProperty("status").GetString());
        Assert.NotEqual(HttpStatusCode.Gone, await Tenant());
        // An end date before the start date gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(Root + "/subscriptions", new { gymId, planId, startsAt = DateTime.UtcNow, endsAt = DateTime.UtcNow.AddDays(-1), amount = 1 })).StatusCode);

        await (await admin.DeleteAsync($"{Root}/gyms/{gymId}")).ReadData();
        var orphans = await (await admin.GetAsync(Root + "/subscriptions/orphans")).ReadData();
        // After the gym is deleted, both of its subscriptions are reported as orphans and no
        // longer appear in the normal subscription list.
        Assert.Equal(2, orphans.GetProperty("rows").EnumerateArray().Count(r => r.GetProperty("gymId").GetGuid() == gymId));
        Assert.DoesNotContain((await (await admin.GetAsync(Root + "/subscriptions")).ReadData()).EnumerateArray(), s => s.GetProperty("gymId").GetGuid() == gymId);
    }

    [Fact]
    public async Task ActivationCodesAndInstallationsAreManaged()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Codes "), Unique("code") + "@gym.test", "Owner!2026pass");
        var code = await (await admin.PostAsJsonAsync(Root + "/activation-codes", new { gymId, expiresAt = DateTime.UtcNow.AddDays(30) })).ReadData();
        // Codes are four dash-separated groups of four characters drawn from A–Z and 2–9.
        Assert.Matches("^[A-Z2-9]{4}(-[A-Z2-9]{4}){3}$", code.GetProperty("code").GetString());
        // A second code with rebinding allowed and no expiry, so the gym has two codes.
        await (await admin.PostAsJsonAsync(Root + "/activation-codes", new { gymId, allowRebind = true })).ReadData();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync(Root + "/activation-codes", new { gymId = Guid.NewGuid() })).StatusCode);
        Assert.True((await (await admin.PostAsync($"{Root}/activation-codes/{code.GetProperty("id")}/revoke", null)).ReadData()).GetProperty("isRevoked").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"{Root}/activation-codes/{Guid.NewGuid()}/revoke", null)).StatusCode);
        // The revoked code is still listed, so the gym shows two codes.
        Assert.Equal(2, (await (await admin.GetAsync($"{Root}/gyms/{gymId}/activation-codes")).ReadData()).GetArrayLength());

        // Installation, validation, device and license token rows are written directly and share
        // the installation's Id.
        var installation = new Installation { GymId = gymId, MachineFingerprintHash = "fp-1", Label = "Front desk", ExpiresAt = DateTime.UtcNow.AddDays(300) };
        using (var db = _program.Database.Context())
        {
            db.Installations.Add(installation);
            db.InstallationValidations.Add(new InstallationValidation { InstallationId = installation.Id, Outcome = "valid", ClientIp = "10.0.0.5" });
            db.InstallationDevices.Add(new InstallationDevice { InstallationId = installation.Id, DeviceId = "gate-1", DeviceType = "turnstile", IsOnline = true });
            db.LicenseTokens.Add(new LicenseToken { InstallationId = installation.Id, GymId = gymId, TokenHash = Unique("h"), ExpiresAt = installation.ExpiresAt });
            await db.SaveChangesAsync();
        }
        var id = installation.Id;
        Assert.Single((await (await admin.GetAsync($"{Root}/installations?gymId={gymId}")).ReadData()).EnumerateArray());
        Assert.Equal("Front desk", (await (await admin.GetAsync($"{Root}/installations/{id}")).ReadData()).GetProperty("label").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Root}/installations/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal("valid", (await (await admin.GetAsync($"{Root}/installations/{id}/validations")).ReadData())[0].GetProperty("outcome").GetString());
        Assert.Equal("gate-1", (await (await admin.GetAsync($"{Root}/devices?gymId={gymId}")).ReadData())[0].GetProperty("deviceId").GetString());

        // Resetting rebind reports a code that allows rebinding and names this installation as its
        // user.
        var rebind = await (await admin.PostAsync($"{Root}/installations/{id}/reset-rebind", null)).ReadData();
        Assert.True(rebind.GetProperty("allowRebind").GetBoolean());
        Assert.Equal(id, rebind.GetProperty("usedByInstallationId").GetGuid());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"{Root}/installations/{Guid.NewGuid()}/reset-rebind", null)).StatusCode);
        // Every license token of the installation is revoked by the reset.
        using (var db = _program.Database.Context())
            Assert.True(await db.LicenseTokens.Where(t => t.InstallationId == id).AllAsync(t => t.Revoked));
        // The first license event for the installation is rebind.reset. The audit log records both
        // the code revoke and the rebind reset.
        Assert.Equal("rebind.reset", (await (await admin.GetAsync($"{Root}/license-events?installationId={id}")).ReadData())[0].GetProperty("eventType").GetString());
        var actions = (await (await admin.GetAsync($"{Root}/audit-logs?gymId={gymId}")).ReadData()).EnumerateArray().Select(a => a.GetProperty("action").GetString());
        Assert.Contains("activation_code.revoke", actions);
        Assert.Contains("installation.reset_rebind", actions);
    }

    [Fact]
    public async Task ManualPaymentRequestsAreListedAndReviewed()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, ownerId, _) = await admin.ProvisionGym(Unique("Pay "), Unique("pay") + "@gym.test", "Owner!2026pass");
        // Two pending requests from the owner are inserted directly: one to approve and one to
        // reject.
        var (approve, reject) = (new PaymentRequest { GymId = gymId, SubmittedByUserId = ownerId, Amount = 500, Currency = "IQD", Method = "BankTransfer" },
            new PaymentRequest { GymId = gymId, SubmittedByUserId = ownerId, Amount = 90, Currency = "IQD", Method = "Cash" });
        using (var db = _program.Database.Context())
        {
            db.PaymentRequests.AddRange(approve, reject);
            await db.SaveChangesAsync();
        }
        // The filter status=pending (lower case) returns both requests.
        Assert.Equal(2, (await (await admin.GetAsync($"{Root}/payment-requests?gymId={gymId}&status=pending")).ReadData()).GetArrayLength());
        var approved = await (await admin.PostAsJsonAsync($"{Root}/payment-requests/{approve.Id}/review", new { approve = true, notes = "Received" })).ReadData();
        Assert.Equal("Approved", approved.GetProperty("status").GetString());
        await (await admin.PostAsJsonAsync($"{Root}/payment-requests/{reject.Id}/review", new { approve = false, notes = "No proof" })).ReadData();
        // Reviewing an unknown request gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{Root}/payment-requests/{Guid.NewGuid()}/review", new { approve = true })).StatusCode);
        // The filter status=Rejected (capitalised) returns only the rejected request.
        Assert.Equal(reject.Id, Assert.Single((await (await admin.GetAsync($"{Root}/payment-requests?gymId={gymId}&status=Rejected")).ReadData()).EnumerateArray()).GetProperty("id").GetGuid());
        // Each review notifies the gym owner. The kinds are sorted on the client because the query
        // sets no order.
        using (var db = _program.Database.Context())
            Assert.Equal(["payment_request.approved", "payment_request.rejected"],
                (await db.OwnerNotifications.Where(n => n.GymId == gymId).Select(n => n.Kind).ToListAsync()).Order());
    }

    [Fact]
    public async Task NetworkAccessPricingIsReadAndSetWithinLimits()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, _, _) = await admin.ProvisionGym(Unique("Price "), Unique("price") + "@gym.test", "Owner!2026pass");
        var url = $"{Root}/gyms/{gymId}/pricing";
        // Before any update, the gym's pricing reports a host payout of 80 percent.
        Assert.Equal(80, (await (await admin.GetAsync(url)).ReadData()).GetProperty("hostPayoutPercent").GetInt32());
        await (await admin.PutAsJsonAsync(url, new { creditsPerEntry = 10, peakCreditsPerEntry = 15, peakStartLocal = "17:00", peakEndLocal = "21:00", allowsNetworkAccess = true, hostPayoutPercent = 75 })).ReadData();
        // A negative credit price gives 400, and so does a payout of 120 percent.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(url, new { creditsPerEntry = -1 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync(url, new { creditsPerEntry = 5, hostPayoutPercent = 120 })).StatusCode);
        var pricing = await (await admin.GetAsync(url)).ReadData();
        // The stored values match the accepted update.
        Assert.Equal((10, 15, 75), (pricing.GetProperty("creditsPerEntry").GetInt32(), pricing.GetProperty("peakCreditsPerEntry").GetInt32(), pricing.GetProperty("hostPayoutPercent").GetInt32()));
    }

    [Fact]
    public async Task SupportInboxListsOpensAndRepliesToTickets()
    {
        var admin = await _program.SuperAdmin();
        var (gymId, ownerId, _) = await admin.ProvisionGym(Unique("Help "), Unique("help") + "@gym.test", "Owner!2026pass");
        // A ticket and its first message are inserted directly.
        var ticket = new TenantSupportTicket { GymId = gymId, CreatedBy = ownerId, Subject = "Gate not opening", CreationHash = "h" };
        using (var db = _program.Database.Context())
        {
            db.TenantSupportTickets.Add(ticket);
            db.TenantSupportMessages.Add(new TenantSupportMessage { GymId = gymId, TicketId = ticket.Id, ActorId = ownerId, Body = "Since morning", RequestHash = "h" });
            await db.SaveChangesAsync();
        }
        var list = await Body(await admin.GetAsync($"{Root}/support?gymId={gymId}"));
        Assert.Equal("Gate not opening", Assert.Single(list.GetProperty("rows").EnumerateArray()).GetProperty("subject").GetString());

        // Builds a reply with a new requestId each time. The version must match the ticket's
        // current version.
        object Reply(string body, int version, string? status = null) => new { requestId = Guid.NewGuid(), body, version, status };
        var reply = await admin.PostAsJsonAsync($"{Root}/support/{ticket.Id}/messages", Reply("On the way", 0, "InProgress"));
        // A reply sent at version 0 moves the ticket to version 1 and sets status InProgress.
        Assert.Equal(1, (await Body(reply)).GetProperty("version").GetInt32());
        // A second reply still sending version 0 is stale and gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync($"{Root}/support/{ticket.Id}/messages", Reply("Stale", 0))).StatusCode);
        // A reply to an unknown ticket gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{Root}/support/{Guid.NewGuid()}/messages", Reply("X", 0))).StatusCode);

        var opened = await Body(await admin.GetAsync($"{Root}/support/{ticket.Id}"));
        Assert.Equal("InProgress", opened.GetProperty("ticket").GetProperty("status").GetString());
        // The platform reply, written after the owner's message, is listed first.
        Assert.Equal([true, false], opened.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("fromPlatform").GetBoolean()));
    }
}
