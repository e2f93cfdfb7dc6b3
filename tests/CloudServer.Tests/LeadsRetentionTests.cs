/*
 * Integration tests drive a gym owner's HTTP calls against leads, lead activities, lead
 * conversion, the retention cohorts and follow-ups, WhatsApp consent, and member portal
 * invitations. Each test signs in as one owner that is cached per started program, so every test
 * shares one gym and its data. Rows are told apart by random phones or a short random tag used as
 * a search term. The helpers post JSON, check the status through Body, and read ids from the
 * reply. Where the API cannot set a value, a few steps write to the database directly and then
 * read the results back from it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// Leads (/cloud-api/tenant/leads), retention (/cloud-api/tenant/retention) and member portal accounts
/// (/cloud-api/tenant/members/{id}/portal), driven by a gym owner; members, plans and memberships come from the
/// front desk's own endpoints.
/// </summary>
public class LeadsRetentionTests : IClassFixture<ProgramFixture>
{
    private const string T = "/cloud-api/tenant";
    private readonly ProgramFixture _program;
    public LeadsRetentionTests(ProgramFixture program) => _program = program;

    /// <summary>
    /// Holds one owner-client task per ProgramFixture instance. xUnit creates a new test-class
    /// instance per test, so this static table lets all of them reuse one provisioned gym and one
    /// sign-in. The weak key drops the entry once the fixture itself is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ProgramFixture, Task<HttpClient>> Owners = new();

    /// <summary>The owner of one gym per started program (sign-in allows 10 a minute).</summary>
    private Task<HttpClient> Owner() => Owners.GetValue(_program, async p =>
    {
        // Eight hex characters from a new Guid keep the email distinct from gyms provisioned by
        // earlier fixtures on the same database.
        var email = "owner" + Guid.NewGuid().ToString("N")[..8] + "@leads.test";
        await (await p.SuperAdmin()).ProvisionGym("Leads gym", email, "Owner!2026pass");
        return p.Client.WithToken(await p.Client.SignIn(email, "Owner!2026pass"));
    });

    /// <summary>
    /// NextInt64 excludes its upper bound, so the eight digits fall in 10000000..99999998 and the
    /// result is always 11 characters, such as 07712345678.
    /// </summary>
    private static string Local() => "077" + Random.Shared.NextInt64(10_000_000, 99_999_999); // +96477... once normalised
    /// <summary>
    /// Replaces the leading 0 with +964, so 07712345678 becomes +9647712345678. The tests compare
    /// this form with the phone the server returns.
    /// </summary>
    private static string Canonical(string local) => "+964" + local[1..];

    /// <summary>
    /// Fails the test with the status code and the raw body on any non-success reply, so a failing
    /// call shows what the server said.
    /// </summary>
    private static async Task<JsonElement> Body(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        // An empty body, as from a 204 reply, yields default (an Undefined element). Clone makes
        // the element independent of the JsonDocument it was parsed from.
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    private static async Task<Guid> Lead(HttpClient owner, object lead) =>
        (await Body(await owner.PostAsJsonAsync(T + "/leads", lead))).GetProperty("id").GetGuid();

    private static async Task<Guid> Member(HttpClient owner, string name, string phone) =>
        (await Body(await owner.PostAsJsonAsync(T + "/members", new { fullName = name, phoneNumber = phone }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a fresh plan with a random name and the given length, then a membership on it. It
    /// returns the plan's id, not the membership's. A null startDate is sent as null.
    /// </summary>
    private static async Task<Guid> Membership(HttpClient owner, Guid memberId, int days, DateTime? startDate = null)
    {
        var plan = (await Body(await owner.PostAsJsonAsync(T + "/plans", new { name = "Plan " + Guid.NewGuid().ToString("N")[..6], durationDays = days, price = 1000 }))).GetProperty("id").GetGuid();
        await Body(await owner.PostAsJsonAsync(T + "/memberships", new { memberId, planId = plan, startDate }));
        return plan;
    }

    /// <summary>
    /// Projects one string property of each array row, fullName by default; activities and
    /// follow-up history pass "notes".
    /// </summary>
    private static string[] Names(JsonElement rows, string property = "fullName") =>
        rows.EnumerateArray().Select(r => r.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public async Task LeadsAreAssignedListedReadUpdatedAndDeleted()
    {
        var owner = await Owner();
        var assignees = await Body(await owner.GetAsync(T + "/leads/assignees"));
        // The first listed assignee serves as a valid assignee id for Sara and for the
        // assignedToId filter below.
        var me = assignees[0].GetProperty("id").GetGuid();
        var phone = Local();
        // Sara is posted with the +964 form but later searched by the local 077 form, so a lookup
        // by either form finds the same lead.
        var sara = await Lead(owner, new { fullName = "Sara Lead", phoneNumber = Canonical(phone), source = 1, status = 0, assignedToId = me, notes = "walk-in" });
        var omarPhone = Local();
        var omar = await Lead(owner, new { fullName = "Omar Lead", phoneNumber = omarPhone, source = 2, status = 1 });

        // Source 9 is rejected, and so is an assignee id that matches no assignee (next line).
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync(T + "/leads", new { fullName = "Bad", phoneNumber = Local(), source = 9, status = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync(T + "/leads", new { fullName = "Bad", phoneNumber = Local(), source = 0, status = 0, assignedToId = Guid.NewGuid() })).StatusCode);

        Assert.Contains("Omar Lead", Names((await Body(await owner.GetAsync(T + "/leads?status=1"))).GetProperty("data")));
        Assert.DoesNotContain("Sara Lead", Names((await Body(await owner.GetAsync(T + "/leads?source=2"))).GetProperty("data")));
        // Exact equality holds because the random phone is unique to Sara even though the gym is
        // shared with other tests.
        Assert.Equal(["Sara Lead"], Names((await Body(await owner.GetAsync($"{T}/leads?search={phone}"))).GetProperty("data")));
        var assigned = (await Body(await owner.GetAsync($"{T}/leads?assignedToId={me}"))).GetProperty("data");
        Assert.Equal("Sara Lead", assigned[0].GetProperty("fullName").GetString());
        Assert.NotNull(assigned[0].GetProperty("assignedToName").GetString());

        var read = (await Body(await owner.GetAsync($"{T}/leads/{sara}"))).GetProperty("data");
        Assert.Equal("walk-in", read.GetProperty("notes").GetString());

        // The PUT sends every field, including the unchanged phone, and moves Omar to status 2.
        await Body(await owner.PutAsJsonAsync($"{T}/leads/{omar}", new { fullName = "Omar Renamed", phoneNumber = omarPhone, source = 2, status = 2, notes = "called" }));
        await Body(await owner.PatchAsJsonAsync($"{T}/leads/{sara}/status", new { status = 3 }));
        // Status 6 is refused. The read that follows shows Sara still at 3, so the failed patch
        // changed nothing.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PatchAsJsonAsync($"{T}/leads/{sara}/status", new { status = 6 })).StatusCode);
        Assert.Equal(3, (await Body(await owner.GetAsync($"{T}/leads/{sara}"))).GetProperty("data").GetProperty("status").GetInt32());
        Assert.Equal("Omar Renamed", (await Body(await owner.GetAsync($"{T}/leads/{omar}"))).GetProperty("data").GetProperty("fullName").GetString());

        await Body(await owner.DeleteAsync($"{T}/leads/{omar}"));
        // After deletion the single read is a 404 and the list no longer shows the renamed lead.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"{T}/leads/{omar}")).StatusCode);
        Assert.DoesNotContain("Omar Renamed", Names((await Body(await owner.GetAsync(T + "/leads"))).GetProperty("data")));
    }

    [Fact]
    public async Task LeadActivitiesAreAddedListedAndDeleted()
    {
        var owner = await Owner();
        var lead = await Lead(owner, new { fullName = "Huda Lead", phoneNumber = Local(), source = 0, status = 0 });
        var call = (await Body(await owner.PostAsJsonAsync($"{T}/leads/{lead}/activities", new { activityType = 1, notes = "phone call" }))).GetProperty("id").GetGuid();
        // updateLeadStatus moves the lead to status 2 as part of adding the activity; the read at
        // the end confirms it.
        await Body(await owner.PostAsJsonAsync($"{T}/leads/{lead}/activities", new { activityType = 2, notes = "visited", updateLeadStatus = 2 }));
        // Notes made only of whitespace count as empty and are refused. An unknown lead id gives
        // 404 rather than 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"{T}/leads/{lead}/activities", new { activityType = 1, notes = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsJsonAsync($"{T}/leads/{Guid.NewGuid()}/activities", new { activityType = 1, notes = "x" })).StatusCode);

        // "visited" was posted after "phone call" but comes first, so activities list newest
        // first.
        Assert.Equal(["visited", "phone call"], Names((await Body(await owner.GetAsync($"{T}/leads/{lead}/activities"))).GetProperty("data"), "notes"));
        await Body(await owner.DeleteAsync($"{T}/leads/{lead}/activities/{call}"));
        // Deleting the same activity twice gives 404 the second time. activityCount then drops
        // from 2 to 1 while the status set by the activity stays.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.DeleteAsync($"{T}/leads/{lead}/activities/{call}")).StatusCode);
        var read = (await Body(await owner.GetAsync($"{T}/leads/{lead}"))).GetProperty("data");
        Assert.Equal(2, read.GetProperty("status").GetInt32());
        Assert.Equal(1, read.GetProperty("activityCount").GetInt32());
    }

    [Fact]
    public async Task ConvertingALeadMakesItsMemberOnce()
    {
        var owner = await Owner();
        var phone = Local();
        var lead = await Lead(owner, new { fullName = "Zaid Convert", phoneNumber = phone, email = "zaid@leads.test", source = 0, status = 1 });
        // An empty body asks the server to build the member from the lead's own fields.
        var first = await Body(await owner.PostAsJsonAsync($"{T}/leads/{lead}/convert", new { }));
        var memberId = first.GetProperty("memberId").GetGuid();
        Assert.False(first.GetProperty("alreadyConverted").GetBoolean());
        // A second convert returns the same member with alreadyConverted set. The phone search
        // below finds one member, so no duplicate was created.
        var again = await Body(await owner.PostAsJsonAsync($"{T}/leads/{lead}/convert", new { }));
        Assert.True(again.GetProperty("alreadyConverted").GetBoolean());
        Assert.Equal(memberId, again.GetProperty("memberId").GetGuid());

        var member = await Body(await owner.GetAsync($"{T}/members/{memberId}"));
        // The lead was given the local 077 form, yet the member carries the +964 form.
        Assert.Equal(("Zaid Convert", Canonical(phone)), (member.GetProperty("fullName").GetString(), member.GetProperty("phoneNumber").GetString()));
        Assert.Equal(1, (await Body(await owner.GetAsync($"{T}/members?search={phone}"))).GetProperty("total").GetInt32());
        var converted = (await Body(await owner.GetAsync($"{T}/leads/{lead}"))).GetProperty("data");
        // Conversion sets the lead to status 4 and records the member id on it.
        Assert.Equal(4, converted.GetProperty("status").GetInt32());
        Assert.Equal(memberId, converted.GetProperty("convertedMemberId").GetGuid());

        // A lead joins a member who is already there; an unknown member, a second member and a taken phone are refused.
        var existing = await Member(owner, "Rana Member", Local());
        var other = await Lead(owner, new { fullName = "Rana Lead", phoneNumber = Local(), source = 3, status = 0 });
        // An existingMemberId that matches no member is a 400, not a 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"{T}/leads/{other}/convert", new { existingMemberId = Guid.NewGuid() })).StatusCode);
        Assert.Equal(existing, (await Body(await owner.PostAsJsonAsync($"{T}/leads/{other}/convert", new { existingMemberId = existing }))).GetProperty("memberId").GetGuid());
        // Once "other" is linked to Rana, converting it again to a different member (Zaid)
        // conflicts instead of relinking.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync($"{T}/leads/{other}/convert", new { existingMemberId = memberId })).StatusCode);
        var twin = await Lead(owner, new { fullName = "Twin", phoneNumber = Local(), source = 0, status = 0 });
        // A phone override equal to Zaid's member phone conflicts, so two members cannot share a
        // phone.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync($"{T}/leads/{twin}/convert", new { phoneNumber = Canonical(phone) })).StatusCode);
    }

    [Fact]
    public async Task RetentionListsMembersExpiringExpiredAndAbsent()
    {
        var owner = await Owner();
        // Every member name carries this tag, and each cohort query searches for it, so members
        // from other tests in the shared gym are left out.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var expiring = await Member(owner, "Expiring " + tag, Local());
        var lapsed = await Member(owner, "Lapsed " + tag, Local());
        var absent = await Member(owner, "Absent " + tag, Local());
        var steady = await Member(owner, "Steady " + tag, Local());
        await Membership(owner, expiring, 5);
        // A 7-day plan that started 10 days ago ended about 3 days ago, which puts Lapsed in
        // "expired".
        await Membership(owner, lapsed, 7, DateTime.UtcNow.Date.AddDays(-10));
        // A 60-day plan that started 20 days ago is still running, so Absent is in neither the
        // expiring nor the expired cohort.
        await Membership(owner, absent, 60, DateTime.UtcNow.Date.AddDays(-20));
        // Steady has a long plan and a fresh join date, and the exact-array asserts below show it
        // is in none of the three cohorts.
        await Membership(owner, steady, 60);
        // ExecuteUpdateAsync writes CreatedAt straight to the table without loading the entity,
        // and IgnoreQueryFilters lets the Where see the row past any global filters.
        using (var db = _program.Database.Context()) // joined three weeks ago; visits come from the front desk
            await db.TenantMembers.IgnoreQueryFilters().Where(m => m.Id == absent)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.CreatedAt, DateTime.UtcNow.AddDays(-21)));

        // Retention replies list rows under "items", not "data" as leads do.
        async Task<string[]> Cohort(string cohort) =>
            Names((await Body(await owner.GetAsync($"{T}/retention?cohort={cohort}&search={tag}"))).GetProperty("items"));
        Assert.Equal(["Expiring " + tag], await Cohort("expiring"));
        Assert.Equal(["Lapsed " + tag], await Cohort("expired"));
        Assert.Equal(["Absent " + tag], await Cohort("absent"));
        // An unknown cohort name is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.GetAsync(T + "/retention?cohort=everyone")).StatusCode);
    }

    [Fact]
    public async Task FollowUpsAreSavedOnceReadBackAndComeDue()
    {
        var owner = await Owner();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var member = await Member(owner, "Follow " + tag, Local());
        var request = Guid.NewGuid();
        // The next follow-up falls due two seconds from now, so the follow-up cohort can be
        // checked after a short wait.
        var due = DateTime.UtcNow.AddSeconds(2);
        object FollowUp(string outcome, string notes, DateTime? next) =>
            new { requestId = request, cohort = "expired", outcome, notes, nextFollowUpAt = next };

        // The notes carry surrounding spaces. The replay below sends the trimmed text and still
        // counts as a replay, and the history shows the trimmed text.
        var saved = await Body(await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("NoAnswer", " rang twice ", due)));
        Assert.False(saved.GetProperty("replay").GetBoolean());
        var replay = await Body(await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("NoAnswer", "rang twice", due)));
        Assert.True(replay.GetProperty("replay").GetBoolean());
        // Reusing the requestId with a different outcome and notes is a 409, not a replay.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("Contacted", "other", null))).StatusCode);
        // A new requestId ensures the rejections below are judged on their content, not as reuses
        // of the first request.
        request = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("Maybe", "x", null))).StatusCode);
        // A Resolved outcome may not carry a next follow-up date.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("Resolved", "x", due))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsJsonAsync($"{T}/retention/members/{Guid.NewGuid()}", FollowUp("Contacted", "x", null))).StatusCode);

        var history = await Body(await owner.GetAsync($"{T}/retention/members/{member}"));
        Assert.Equal(["rang twice"], Names(history, "notes"));
        // Waits until the due time has passed plus 500 ms. Math.Max keeps the delay at zero or
        // more if the time is already past.
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, (due - DateTime.UtcNow).TotalMilliseconds) + 500));
        var list = await Body(await owner.GetAsync($"{T}/retention?cohort=follow-up&search={tag}"));
        Assert.Equal("NoAnswer", list.GetProperty("items")[0].GetProperty("lastFollowUp").GetProperty("outcome").GetString());

        // This reuses the requestId from the rejected calls. None of them was saved, so it is
        // accepted as a new follow-up.
        await Body(await owner.PostAsJsonAsync($"{T}/retention/members/{member}", FollowUp("Resolved", "renewed", null)));
        // Resolving removes the member from the follow-up cohort. The history holds exactly two
        // entries, because the replay and the refused requests added none.
        Assert.Equal(0, (await Body(await owner.GetAsync($"{T}/retention?cohort=follow-up&search={tag}"))).GetProperty("total").GetInt32());
        Assert.Equal(2, (await Body(await owner.GetAsync($"{T}/retention/members/{member}"))).GetArrayLength());
    }

    [Fact]
    public async Task ConsentIsBoundToTheMembersPhone()
    {
        var owner = await Owner();
        var phone = Local();
        var member = await Member(owner, "Consent", phone);
        var path = $"{T}/retention/members/{member}/consent";
        var none = await Body(await owner.GetAsync(path));
        // A member with no consent record reads as opted out at version 0.
        Assert.Equal((false, 0), (none.GetProperty("whatsAppOptIn").GetBoolean(), none.GetProperty("version").GetInt32()));

        // Blank evidence is a 400. A phone other than the member's, or a version other than the
        // current 0, is a 409 (next two lines).
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PutAsJsonAsync(path, new { whatsAppOptIn = true, evidence = " ", version = 0, phoneNumber = phone })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PutAsJsonAsync(path, new { whatsAppOptIn = true, evidence = "form", version = 0, phoneNumber = Local() })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PutAsJsonAsync(path, new { whatsAppOptIn = true, evidence = "form", version = 4, phoneNumber = phone })).StatusCode);
        // A successful save moves the version from 0 to 1.
        Assert.Equal(1, (await Body(await owner.PutAsJsonAsync(path, new { whatsAppOptIn = true, evidence = "signed form", version = 0, phoneNumber = phone }))).GetProperty("version").GetInt32());
        var given = await Body(await owner.GetAsync(path));
        Assert.True(given.GetProperty("whatsAppOptIn").GetBoolean());
        Assert.Equal("signed form", given.GetProperty("evidence").GetString());

        // A new phone number needs the consent again; withdrawing needs no number.
        await Body(await owner.PutAsJsonAsync($"{T}/members/{member}", new { fullName = "Consent", phoneNumber = Local() }));
        var stale = await Body(await owner.GetAsync(path));
        // After the member's phone changes, the stored opt-in reads as off and is flagged for
        // reconfirmation.
        Assert.Equal((false, true), (stale.GetProperty("whatsAppOptIn").GetBoolean(), stale.GetProperty("needsReconfirmation").GetBoolean()));
        // Withdrawal omits phoneNumber and still passes, with version 1 moving to 2. This also
        // clears the reconfirmation flag.
        Assert.Equal(2, (await Body(await owner.PutAsJsonAsync(path, new { whatsAppOptIn = false, evidence = "asked to stop", version = 1 }))).GetProperty("version").GetInt32());
        Assert.False((await Body(await owner.GetAsync(path))).GetProperty("needsReconfirmation").GetBoolean());
    }

    [Fact]
    public async Task PortalAccountsAreInvitedAndDisabled()
    {
        var owner = await Owner();
        var member = await Member(owner, "Portal", Local());
        var path = $"{T}/members/{member}/portal";
        var none = await Body(await owner.GetAsync(path));
        // A member without a portal account reads as version 0 and disabled, while an unknown
        // member is a 404.
        Assert.Equal((0, false), (none.GetProperty("version").GetInt32(), none.GetProperty("enabled").GetBoolean()));
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"{T}/members/{Guid.NewGuid()}/portal")).StatusCode);

        var request = Guid.NewGuid();
        var invite = await Body(await owner.PostAsJsonAsync(path + "/invite", new { requestId = request, version = 0 }));
        var token = invite.GetProperty("inviteToken").GetString()!;
        // The login code must be exactly eight digits.
        Assert.Matches("^[0-9]{8}$", invite.GetProperty("loginCode").GetString());
        // The same requestId returns the same invite token marked as a replay, and no new
        // invitation is made.
        var replay = await Body(await owner.PostAsJsonAsync(path + "/invite", new { requestId = request, version = 0 }));
        Assert.Equal((token, true), (replay.GetProperty("inviteToken").GetString(), replay.GetProperty("replay").GetBoolean()));
        // A new requestId with version 0 conflicts because the invite moved the account to version
        // 1. An empty requestId is a 400 even with the current version.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync(path + "/invite", new { requestId = Guid.NewGuid(), version = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync(path + "/invite", new { requestId = Guid.Empty, version = 1 })).StatusCode);
        var second = await Body(await owner.PostAsJsonAsync($"{T}/members/{await Member(owner, "Portal two", Local())}/portal/invite", new { requestId = Guid.NewGuid(), version = 0 }));
        // Two members invited in turn receive different login codes.
        Assert.NotEqual(invite.GetProperty("loginCode").GetString(), second.GetProperty("loginCode").GetString());

        Guid account;
        using (var db = _program.Database.Context()) // the invitation keeps only the token's hash; a portal session as portal login writes it
        {
            var row = await db.TenantMemberAccounts.IgnoreQueryFilters().SingleAsync(a => a.MemberId == member);
            // The stored InviteHash is the uppercase hex SHA-256 of the token's UTF-8 bytes,
            // matching Convert.ToHexString output.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))), row.InviteHash);
            account = row.Id;
            // The session copies the account's current SecurityVersion, so it can be checked for
            // revocation when the account is disabled.
            db.TenantMemberSessions.Add(new TenantMemberSession { AccountId = account, TokenHash = "session", SecurityVersion = row.SecurityVersion, ExpiresAt = DateTime.UtcNow.AddHours(1) });
            await db.SaveChangesAsync();
        }

        // Disable needs the current version 1, so version 0 conflicts. Success returns 204 and
        // leaves the account at version 2, disabled.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync(path + "/disable", new { version = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync(path + "/disable", new { version = 1 })).StatusCode);
        var disabled = await Body(await owner.GetAsync(path));
        Assert.Equal((2, false), (disabled.GetProperty("version").GetInt32(), disabled.GetProperty("enabled").GetBoolean()));
        using (var db = _program.Database.Context())
        {
            // Disabling clears the invite hash and stamps RevokedAt on the open session.
            Assert.Null((await db.TenantMemberAccounts.IgnoreQueryFilters().SingleAsync(a => a.Id == account)).InviteHash);
            Assert.NotNull((await db.TenantMemberSessions.IgnoreQueryFilters().SingleAsync(s => s.AccountId == account)).RevokedAt);
        }
    }
}
