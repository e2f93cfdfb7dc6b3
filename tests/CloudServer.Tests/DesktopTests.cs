/*
 * Runs a cloud instance and desktop instances of the same program against their own PostgreSQL
 * databases. The tests check trial setup, licences and activation, two-way sync, conflicts and
 * reconciliation, chunked transfers, offline files and moving an installation to a restored copy.
 * DesktopSite is the shared fixture: it starts the cloud, has it write the licence key, provisions
 * a gym with its owner and starts desktop A. Linked caches its first Link(A) task, so every test
 * that needs a linked A shares one activation. Device signs raw replica calls the way a desktop
 * does, and Retry repeats calls while A's minute sync worker is busy.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Desktop;
using Npgsql;
using Xunit;

namespace CloudServer.Tests;

/// <summary>
/// A cloud instance (offline files kept under a temporary directory) with a provisioned gym, its licence public key
/// written by <c>--desktop-cert-create</c>, and desktop A: a desktop instance on its own database that the gym's owner
/// links to the cloud with a super-admin activation code (done once, by <see cref="Linked"/>).
/// </summary>
public sealed class DesktopSite : IAsyncLifetime
{
    /// <summary>
    /// The cloud program with its offline object root inside the temporary directory, so stored
    /// files go away when Root is deleted.
    /// </summary>
    private sealed class Cloud(string objects) : ProgramFixture
    {
        protected override IDictionary<string, string> Settings => new Dictionary<string, string> { ["OfflineObjects__Root"] = objects };
    }

    /// <summary>
    /// Created before either program starts; DisposeAsync deletes it recursively only after desktop
    /// A and the cloud have stopped.
    /// </summary>
    public DirectoryInfo Root { get; } = Directory.CreateTempSubdirectory("cgym-desktops-");
    public ProgramFixture CloudProgram { get; }
    /// <summary>
    /// The licence key file: InitializeAsync has the cloud write it, every desktop is started with
    /// its path, and the activation test reads it as an RSA key to encrypt an envelope.
    /// </summary>
    public string Pem => Path.Combine(Root.FullName, "platform.pem");
    public string CloudUrl => CloudProgram.BaseAddress.ToString().TrimEnd('/');
    public DesktopFixture A { get; private set; } = null!;
    public Guid GymId { get; private set; }
    public const string OwnerEmail = "owner@desktop.test", Password = "Owner!2026pass";
    public HttpClient Admin { get; private set; } = null!;
    public HttpClient Owner { get; private set; } = null!;
    /// <summary>
    /// Holds the task of the first Link(A) call so A is activated once, however many tests call
    /// Linked and in whatever order.
    /// </summary>
    private Task<HttpClient>? _linked;

    public DesktopSite() => CloudProgram = new Cloud(Path.Combine(Root.FullName, "objects"));

    /// <summary>
    /// The order matters: the cloud must run before it can write the key file, the key file must
    /// exist before desktop A starts with it, and the owner can sign in only after the gym has been
    /// provisioned.
    /// </summary>
    public async Task InitializeAsync()
    {
        await CloudProgram.StartAsync();
        // A separate process of the program with the cloud's environment; any exit code other than
        // 0 fails the whole fixture, so no test runs without a key.
        var cert = Process.Start(ProgramFixture.Command(CloudProgram.Environment(), "--desktop-cert-create", Pem))!;
        await cert.WaitForExitAsync();
        Assert.Equal(0, cert.ExitCode);
        Admin = await CloudProgram.SuperAdmin();
        GymId = (await Admin.ProvisionGym("Desktop Gym", OwnerEmail, Password)).GymId;
        Owner = CloudProgram.Client.WithToken(await CloudProgram.Client.SignIn(OwnerEmail, Password));
        A = await StartDesktop("a");
    }

    /// <summary>
    /// Each desktop gets a state directory under Root named after name; the restore test passes the
    /// secret, fingerprint and database copy of another desktop, and other callers leave them null.
    /// </summary>
    public async Task<DesktopFixture> StartDesktop(string name, string? secret = null, string? fingerprint = null, Database? database = null)
    {
        var desktop = new DesktopFixture(Pem, Path.Combine(Root.FullName, name), CloudUrl, secret, fingerprint, database);
        await desktop.StartAsync();
        return desktop;
    }

    /// <summary>
    /// Asks the super-admin API for a fresh activation code for gymId, or for the site's gym when
    /// gymId is null, and returns the code string from the response data.
    /// </summary>
    public async Task<string> NewCode(Guid? gymId = null) =>
        (await (await Admin.PostAsJsonAsync("/cloud-api/super-admin/activation-codes", new { gymId = gymId ?? GymId })).ReadData()).GetProperty("code").GetString()!;

    /// <summary>Desktop A activated with a fresh code and set up for the cloud gym: its owner's client.</summary>
    public Task<HttpClient> Linked() => _linked ??= Link(A);

    /// <summary>
    /// Activation comes before setup, and setup uses the cloud owner's email and password so the
    /// same credentials sign in on the desktop; each step fails the test on a non-success status.
    /// </summary>
    public async Task<HttpClient> Link(DesktopFixture desktop)
    {
        var code = await NewCode();
        (await desktop.Client.PostAsJsonAsync("/cloud-api/desktop/activate", new { activationCode = code })).EnsureSuccessStatusCode();
        (await desktop.Client.PostAsJsonAsync("/cloud-api/desktop/setup", new { gymName = "Desktop Gym", fullName = "Desk Owner", email = OwnerEmail, password = Password })).EnsureSuccessStatusCode();
        return SignedIn(desktop, await desktop.Client.SignIn(OwnerEmail, Password));
    }

    /// <summary>A desktop client with the owner's token (every desktop call carries the local key).</summary>
    public static HttpClient SignedIn(DesktopFixture desktop, string token)
    {
        // The desktop key header is what the local API checks: the trial test shows that a client
        // without it gets 403 even for the status call.
        var client = desktop.Client.WithToken(token);
        client.DefaultRequestHeaders.Add("X-CGYM-Desktop-Key", desktop.Secret);
        return client;
    }

    /// <summary>The lease desktop A keeps in its licence state.</summary>
    public static string Lease(DesktopFixture desktop) =>
        JsonDocument.Parse(File.ReadAllLines(Path.Combine(desktop.StateDirectory, "licence.state"))[0]).RootElement.GetProperty("LeaseToken").GetString()!;

    /// <summary>A call to the cloud's /cloud-api/offline as the desktop makes it: its lease and a request proof signed with its secret.</summary>
    public async Task<HttpResponseMessage> Device(DesktopFixture desktop, HttpMethod method, string path, object? body = null, HttpContent? content = null, string? token = null)
    {
        // The body is serialized with DesktopSyncService.Json, the options the desktop sync uses;
        // content, when given, takes the place of body.
        using var request = new HttpRequestMessage(method, new Uri(CloudProgram.BaseAddress, path))
        { Content = content ?? (body is null ? null : JsonContent.Create(body, options: DesktopSyncService.Json)) };
        // Buffers the content so the body can be read by the proof signing and still be sent
        // afterwards.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync();
        // Uses the lease read from the desktop's state file unless a token is given; the restore
        // test passes the old device's lease here to see it refused.
        request.Headers.Add("X-License-Token", token ?? Lease(desktop));
        // Signed last, after the lease header is set and the body is buffered, so the proof is
        // made over the request as it will be sent.
        await DesktopDeviceProof.Sign(request, desktop.Secret, default);
        return await CloudProgram.Client.SendAsync(request);
    }

    /// <summary>
    /// Desktop A stops before the cloud, then the directory with the key file and objects is
    /// deleted; the other desktops are disposed by the tests that start them.
    /// </summary>
    public async Task DisposeAsync()
    {
        await A.DisposeAsync();
        await CloudProgram.DisposeAsync();
        Root.Delete(true);
    }
}

/// <summary>
/// The desktop offline replica against a cloud instance, both this program on their own databases: setup and licence,
/// activation, replication both ways, chunked transfers, conflicts, financial reconciliation, offline files and the
/// move of an installation to a restored copy. The desktop's sync worker also runs every minute, so a sync the test
/// asks for may find one in progress and is asked again.
/// </summary>
public class DesktopTests(DesktopSite site) : IClassFixture<DesktopSite>
{
    private const string T = "/cloud-api/tenant";

    /// <summary>
    /// Repeats a call while its answer says a sync is busy, waiting one second between tries. Busy
    /// means 202 with sync_in_progress or sync_continuing in the body, or 409 with the given Arabic
    /// text. After 31 tries (attempt 0 to 30) it returns the last answer, whatever it is.
    /// </summary>
    private static async Task<HttpResponseMessage> Retry(Func<Task<HttpResponseMessage>> call)
    {
        for (var attempt = 0; ; attempt++)
        {
            var response = await call();
            var body = await response.Content.ReadAsStringAsync();
            // && binds tighter than ||, so each status goes only with its own body texts; a 409
            // without the text, such as a real sync conflict, is returned at once.
            var busy = response.StatusCode == HttpStatusCode.Accepted && (body.Contains("sync_in_progress") || body.Contains("sync_continuing"))
                || response.StatusCode == HttpStatusCode.Conflict && body.Contains("تعمل الآن");
            if (!busy || attempt == 30) return response;
            await Task.Delay(1000);
        }
    }

    private static Task<HttpResponseMessage> Sync(HttpClient desk) => Retry(() => desk.PostAsync("/cloud-api/desktop/sync", null));

    /// <summary>
    /// Creates a member with a random eight-digit phone suffix between 10,000,000 and 99,999,998
    /// (the upper bound is exclusive), so members made by different tests on the shared gym seldom
    /// share a number; returns the new id.
    /// </summary>
    private static async Task<Guid> Member(HttpClient staff, string name) =>
        (await FrontDeskTests.Body(await staff.PostAsJsonAsync(T + "/members", new { fullName = name, phoneNumber = "+96477" + Random.Shared.NextInt64(10_000_000, 99_999_999) }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Returns the full names of up to 100 members matching search; the tests use name prefixes of
    /// their own, so members made by other tests on the shared gym do not change the counts.
    /// </summary>
    private static async Task<string[]> Names(HttpClient staff, string search) =>
        (await FrontDeskTests.Body(await staff.GetAsync($"{T}/members?search={Uri.EscapeDataString(search)}&pageSize=100"))).GetProperty("items").EnumerateArray().Select(m => m.GetProperty("fullName").GetString()!).ToArray();

    /// <summary>
    /// On a non-success answer it fails with the status code and body as the message; Clone gives
    /// an element that does not depend on the parsed document.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    [Fact]
    public async Task SetupMakesATrialGymThatStaysLocalUntilLinked()
    {
        // A desktop of its own that is never linked, so its trial state does not touch desktop A.
        var b = await site.StartDesktop("trial");
        try
        {
            Assert.Equal("trial", (await Json(await b.Client.GetAsync("/cloud-api/desktop/status"))).GetProperty("licence").GetProperty("mode").GetString());
            // An invalid email and a short password give 400; the valid setup that follows
            // succeeds once, and a second identical setup gives 409.
            Assert.Equal(HttpStatusCode.BadRequest, (await b.Client.PostAsJsonAsync("/cloud-api/desktop/setup", new { gymName = "T", fullName = "Trial Owner", email = "no-mail", password = "short" })).StatusCode);
            var setup = new { gymName = "Trial Gym", fullName = "Trial Owner", email = "trial@desktop.test", password = DesktopSite.Password };
            Assert.Equal(HttpStatusCode.OK, (await b.Client.PostAsJsonAsync("/cloud-api/desktop/setup", setup)).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await b.Client.PostAsJsonAsync("/cloud-api/desktop/setup", setup)).StatusCode);
            var owner = DesktopSite.SignedIn(b, await b.Client.SignIn("trial@desktop.test", DesktopSite.Password));
            await Member(owner, "Trial Member");
            // Unlinked, the sync answers 202 with sync_not_linked, which Retry does not treat as
            // busy, so it returns on the first try.
            var sync = await Sync(owner);
            Assert.Equal(HttpStatusCode.Accepted, sync.StatusCode);
            Assert.Contains("sync_not_linked", await sync.Content.ReadAsStringAsync());
            var status = await Json(await owner.GetAsync("/cloud-api/desktop/status"));
            Assert.Equal(("trial", true), (status.GetProperty("licence").GetProperty("mode").GetString(), status.GetProperty("licence").GetProperty("canWrite").GetBoolean()));
            Assert.Equal(2, status.GetProperty("sync").GetProperty("pending").GetInt64()); // the settings row and the member, kept for a later link
            // Without the desktop key (or from another host) the local API answers nothing.
            Assert.Equal(HttpStatusCode.Forbidden, (await new HttpClient { BaseAddress = b.BaseAddress }.GetAsync("/cloud-api/desktop/status")).StatusCode);
        }
        finally { await b.DisposeAsync(); }
    }

    [Fact]
    public async Task ActivationIssuesTheGymLeaseAndRefusesAUsedCodeOrAnotherDevice()
    {
        // Linked may already have run in an earlier test; either way A is linked and licensed for
        // the site's gym from here on.
        var owner = await site.Linked();
        var status = await Json(await owner.GetAsync("/cloud-api/desktop/status"));
        Assert.Equal(("licensed", site.GymId), (status.GetProperty("licence").GetProperty("mode").GetString(), status.GetProperty("licence").GetProperty("gymId").GetGuid()));
        string code;
        using (var db = site.CloudProgram.Database.Context())
        {
            // Finds A's installation by gym and the fixture's fingerprint, then reads the code
            // that installation spent.
            var installation = db.Installations.Single(i => i.GymId == site.GymId && i.MachineFingerprintHash == site.A.Fingerprint);
            Assert.Equal("desktop", installation.Label);
            code = db.ActivationCodes.Single(c => c.UsedByInstallationId == installation.Id).Code;
        }
        // The code is spent: activating with it again is refused by the cloud.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsJsonAsync("/cloud-api/desktop/activate", new { activationCode = code })).StatusCode);
        // A fingerprint that is no device's, and a renewal for another device than the lease's, are refused.
        using var rsa = RSA.Create();
        // Builds an activation envelope as a desktop would: the key derived from A's secret,
        // encrypted to the licence key with RSA-OAEP SHA-256. With a fresh code and a valid
        // envelope, the 400 comes from the short fingerprint.
        rsa.ImportFromPem(File.ReadAllText(site.Pem));
        var envelope = Convert.ToBase64String(rsa.Encrypt(DesktopDeviceProof.Key(site.A.Secret), RSAEncryptionPadding.OaepSHA256));
        Assert.Equal(HttpStatusCode.BadRequest, (await site.CloudProgram.Client.PostAsJsonAsync("/cloud-api/offline/activate",
            new OfflineActivationRequest(await site.NewCode(), "short-fingerprint", "1.0.0", envelope))).StatusCode);
        // The renewal carries A's own lease and a valid proof but names a fingerprint of 64 'f'
        // characters that is not A's, and it is refused with 401.
        var lease = DesktopSite.Lease(site.A);
        using var renew = new HttpRequestMessage(HttpMethod.Post, new Uri(site.CloudProgram.BaseAddress, "/cloud-api/offline/renew"))
        { Content = JsonContent.Create(new OfflineRenewRequest(lease, new string('f', 64)), options: DesktopSyncService.Json) };
        await renew.Content!.LoadIntoBufferAsync();
        renew.Headers.Add("X-License-Token", lease);
        await DesktopDeviceProof.Sign(renew, site.A.Secret, default);
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.CloudProgram.Client.SendAsync(renew)).StatusCode);
        // Without the device's request proof the cloud answers no replica call.
        var bare = new HttpRequestMessage(HttpMethod.Get, "/cloud-api/offline/changes?since=0");
        bare.Headers.Add("X-License-Token", lease);
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.CloudProgram.Client.SendAsync(bare)).StatusCode);
    }

    [Fact]
    public async Task MembersMadeOnEitherSideReachTheOther()
    {
        // The first sync pulls the two cloud members, the second pushes the two desk members;
        // afterwards nothing is pending and there are no conflicts.
        var desk = await site.Linked();
        await Member(site.Owner, "Cloud Made One");
        await Member(site.Owner, "Cloud Made Two");
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        Assert.Equal(2, (await Names(desk, "Cloud Made")).Length);
        await Member(desk, "Desk Made One");
        await Member(desk, "Desk Made Two");
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        Assert.Equal(2, (await Names(site.Owner, "Desk Made")).Length);
        var sync = (await Json(await desk.GetAsync("/cloud-api/desktop/status"))).GetProperty("sync");
        Assert.Equal((0, 0), (sync.GetProperty("pending").GetInt64(), sync.GetProperty("conflicts").GetInt64()));
        // The cloud's journal pages refuse a cursor before the start.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Get, "/cloud-api/offline/changes?since=-1")).StatusCode);
    }

    [Fact]
    public async Task AnEditMadeOnBothSidesWaitsForTheOwnersReview()
    {
        // After one sync both sides rename the same member, so the next sync finds it edited on
        // both sides and answers 409.
        var desk = await site.Linked();
        var id = await Member(site.Owner, "Twice Edited");
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        (await site.Owner.PutAsJsonAsync($"{T}/members/{id}", new { fullName = "Twice Edited (cloud)" })).EnsureSuccessStatusCode();
        (await desk.PutAsJsonAsync($"{T}/members/{id}", new { fullName = "Twice Edited (desk)" })).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Conflict, (await Sync(desk)).StatusCode);

        // The conflict is recorded once for each direction; the pull record reports
        // canAcceptPlatform false and is closed below through a review note.
        var conflicts = (await Json(await desk.GetAsync("/cloud-api/desktop/conflicts"))).EnumerateArray().ToArray();
        var push = conflicts.Single(c => c.GetProperty("detail").GetProperty("direction").GetString() == "push").GetProperty("id").GetInt64();
        var pull = conflicts.Single(c => c.GetProperty("detail").GetProperty("direction").GetString() == "pull").GetProperty("id").GetInt64();
        Assert.False((await Json(await desk.GetAsync($"/cloud-api/desktop/conflicts/{pull}/review"))).GetProperty("canAcceptPlatform").GetBoolean());
        // The note quotes the revision from batch-review; a too-short note gives 400 and a stale
        // revision gives 409 before the real note is stored.
        var batch = await Json(await desk.GetAsync($"/cloud-api/desktop/conflicts/{pull}/batch-review"));
        var note = new { requestId = Guid.NewGuid(), revision = batch.GetProperty("revision").GetString(), note = "Cloud name checked with the front desk." };
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.PostAsJsonAsync($"/cloud-api/desktop/conflicts/{pull}/review-notes", note with { note = "short" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await desk.PostAsJsonAsync($"/cloud-api/desktop/conflicts/{pull}/review-notes", note with { revision = "stale" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await desk.PostAsJsonAsync($"/cloud-api/desktop/conflicts/{pull}/review-notes", note)).StatusCode);

        // Accepting the cloud copy quotes both hashes from the review; a stale platform hash is
        // refused with 409, so the decision applies only to the versions the owner was shown.
        // Retry covers a sync still running.
        var review = await Json(await desk.GetAsync($"/cloud-api/desktop/conflicts/{push}/review"));
        Assert.True(review.GetProperty("canAcceptPlatform").GetBoolean());
        Assert.Contains("FullName", review.GetProperty("changedFields").EnumerateArray().Select(f => f.GetString()));
        var local = review.GetProperty("local").GetProperty("hash").GetString();
        Assert.Equal(HttpStatusCode.Conflict, (await Retry(() => desk.PostAsJsonAsync($"/cloud-api/desktop/conflicts/{push}/accept-platform", new { localHash = local, platformHash = "stale" }))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Retry(() => desk.PostAsJsonAsync($"/cloud-api/desktop/conflicts/{push}/accept-platform",
            new { localHash = local, platformHash = review.GetProperty("platform").GetProperty("hash").GetString() }))).StatusCode);
        // After the next sync the desk holds the cloud's name and no conflicts are open; the
        // export marks both records resolved and lists a reconciliation decision for the pull
        // record.
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        Assert.Equal("Twice Edited (cloud)", (await FrontDeskTests.Body(await desk.GetAsync($"{T}/members/{id}"))).GetProperty("fullName").GetString());
        Assert.Empty((await Json(await desk.GetAsync("/cloud-api/desktop/conflicts"))).EnumerateArray());
        var export = await Json(await desk.GetAsync("/cloud-api/desktop/conflicts/export"));
        Assert.All(export.GetProperty("conflicts").EnumerateArray().Where(c => c.GetProperty("Id").GetInt64() is var i && (i == push || i == pull)),
            c => Assert.Equal(JsonValueKind.String, c.GetProperty("ResolvedAt").ValueKind));
        Assert.Contains(export.GetProperty("reconciliationDecisions").EnumerateArray(), r => r.GetProperty("ConflictId").GetInt64() == pull);
    }

    [Fact]
    public async Task PaymentsTakenOnBothSidesAreReconciledByTheOwner()
    {
        var desk = await site.Linked();
        var member = await Member(site.Owner, "Paid Twice");
        // A 30-day plan and a membership with nothing paid are synced to the desk before either
        // side takes a payment.
        var plan = (await FrontDeskTests.Body(await site.Owner.PostAsJsonAsync(T + "/plans", new { name = "Desk Month", durationDays = 30, price = 50000 }))).GetProperty("id").GetGuid();
        var membership = (await FrontDeskTests.Body(await site.Owner.PostAsJsonAsync(T + "/memberships", new { memberId = member, planId = plan, amountPaid = 0 }))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        // Each side uses its own idempotency key, so the two payments stay separate operations.
        object Pay(decimal amount, string key) => new { memberId = member, membershipId = membership, amount, method = "Card", idempotencyKey = key };
        var cloudReceipt = (await FrontDeskTests.Body(await site.Owner.PostAsJsonAsync(T + "/payments", Pay(10000, "cloud-side")))).GetProperty("receiptNumber").GetInt64();
        var deskReceipt = (await FrontDeskTests.Body(await desk.PostAsJsonAsync(T + "/payments", Pay(15000, "desk-side")))).GetProperty("receiptNumber").GetInt64();
        Assert.NotEqual(cloudReceipt, deskReceipt); // the desk numbers from the range its lease reserves
        // Both sides changed the membership's paid amount, so the sync answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Sync(desk)).StatusCode);

        // The preview traces the merge: 10000 from the cloud plus 15000 from the desk gives
        // AmountPaid 25000, and the desk payment keeps its own receipt number.
        var plan2 = await Json(await Retry(() => desk.PostAsync("/cloud-api/desktop/conflicts/reconciliation/preview", null)));
        var changes = plan2.GetProperty("preview").GetProperty("changes").EnumerateArray().Select(c => c.GetProperty("after")).ToArray();
        Assert.Equal(25000m, changes.Single(c => c.GetProperty("table").GetString() == "TenantMemberships").GetProperty("data").GetProperty("AmountPaid").GetDecimal());
        Assert.Equal(deskReceipt, changes.Single(c => c.GetProperty("table").GetString() == "TenantPayments").GetProperty("data").GetProperty("ReceiptNumber").GetInt64());
        // Approval quotes the preview id and revision; a reason of "too short" gives 400, and the
        // full reason is accepted.
        var approval = new { id = plan2.GetProperty("id").GetGuid(), revision = plan2.GetProperty("preview").GetProperty("revision").GetString(), independentOperations = true, reason = "Both desks took a payment while offline." };
        Assert.Equal(HttpStatusCode.BadRequest, (await desk.PostAsJsonAsync("/cloud-api/desktop/conflicts/reconciliation/approve", approval with { reason = "too short" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Retry(() => desk.PostAsJsonAsync("/cloud-api/desktop/conflicts/reconciliation/approve", approval))).StatusCode);

        // Both sides then report 25000 paid, and nothing is pending, in conflict or awaiting
        // reconciliation.
        foreach (var side in new[] { site.Owner, desk })
            Assert.Equal(25000m, (await FrontDeskTests.Body(await side.GetAsync($"{T}/memberships/{membership}"))).GetProperty("amountPaid").GetDecimal());
        var sync = (await Json(await desk.GetAsync("/cloud-api/desktop/status"))).GetProperty("sync");
        Assert.Equal((0, 0, 0), (sync.GetProperty("pending").GetInt64(), sync.GetProperty("conflicts").GetInt64(), sync.GetProperty("pendingReconciliations").GetInt64()));
    }

    [Fact]
    public async Task LargeTransactionsMoveInCheckedChunks()
    {
        var desk = await site.Linked();
        // The template gives BulkRows a real member row of this gym to copy.
        await Member(site.Owner, "Mass Template");
        var rows = await BulkRows(1200);
        // The journal cursor is read before the push, so the pull below lists only entries after
        // it, including the pushed transaction.
        long cursor;
        await using (var c = new NpgsqlConnection(site.CloudProgram.Database.ConnectionString))
        {
            await c.OpenAsync();
            await using var q = new NpgsqlCommand("SELECT COALESCE(max(\"Sequence\"),0) FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym", c);
            q.Parameters.AddWithValue("gym", site.GymId);
            cursor = (long)(await q.ExecuteScalarAsync())!;
        }

        // Push: the manifest first, then the chunks (checked against it), then one whole transaction.
        var packed = rows.Chunk(500).Select((page, i) => ReplicaTransfers.Pack(i, page)).ToList();
        var infos = packed.Select(p => p.Info).ToList();
        var batchId = Guid.NewGuid();
        var manifest = new ReplicaTransferManifest(Guid.NewGuid(), "push", batchId, ReplicaTransfers.BatchHash(new ReplicaBatch(batchId, rows)), 0, rows.Count, infos, ReplicaTransfers.RootHash(infos));
        const string R = "/cloud-api/offline/transfers";
        // Prepare refuses kind snapshot and a wrong root hash; the accepted manifest reports no
        // chunks received yet.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Post, R + "/prepare", manifest with { Kind = "snapshot" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Post, R + "/prepare", manifest with { RootHash = new string('0', 64) })).StatusCode);
        Assert.Empty((await Json(await site.Device(site.A, HttpMethod.Post, R + "/prepare", manifest))).GetProperty("received").EnumerateArray());
        var transfer = $"{R}/{manifest.Id}";
        // With only chunk 0 sent, finalize gives 409; chunk 1 carrying chunk 2's payload no longer
        // matches its declared info and gives 400.
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Put, transfer + "/chunks", packed[0].Chunk)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await site.Device(site.A, HttpMethod.Post, transfer + "/finalize")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Put, transfer + "/chunks", packed[1].Chunk with { Payload = packed[2].Chunk.Payload })).StatusCode);
        // Once chunks 1 and 2 arrive the status lists 0, 1 and 2, and finalize returns the batch
        // id. A second finalize returns the same id, and the count of 1200 shows the rows were
        // applied only once.
        foreach (var (chunk, _) in packed.Skip(1)) Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Put, transfer + "/chunks", chunk)).StatusCode);
        Assert.Equal(new[] { 0, 1, 2 }, (await Json(await site.Device(site.A, HttpMethod.Get, transfer))).GetProperty("received").EnumerateArray().Select(i => i.GetInt32()));
        Assert.Equal(batchId, (await Json(await site.Device(site.A, HttpMethod.Post, transfer + "/finalize"))).GetProperty("id").GetGuid());
        Assert.Equal(batchId, (await Json(await site.Device(site.A, HttpMethod.Post, transfer + "/finalize"))).GetProperty("id").GetGuid());
        Assert.Equal(1200, (await FrontDeskTests.Body(await site.Owner.GetAsync($"{T}/members?search=Bulk%20"))).GetProperty("total").GetInt32());

        // Pull: the journal window names the large transaction as a chunked transfer the device reads, then releases.
        var window = (await Json(await site.Device(site.A, HttpMethod.Get, $"{R}/changes?since={cursor}"))).EnumerateArray().ToArray();
        var large = window.Single(e => e.GetProperty("manifest").GetProperty("rows").GetInt32() == 1200);
        Assert.Equal((JsonValueKind.Null, 2), (large.GetProperty("inline").ValueKind, large.GetProperty("manifest").GetProperty("chunks").GetArrayLength()));
        var pulled = $"{R}/{large.GetProperty("manifest").GetProperty("id").GetGuid()}";
        var second = await Json(await site.Device(site.A, HttpMethod.Get, pulled + "/chunks/1"));
        var bytes = Convert.FromBase64String(second.GetProperty("payload").GetString()!);
        // The payload is base64 of gzip-compressed JSON rows, and its hash must equal the
        // manifest's hash for chunk 1.
        Assert.Equal(large.GetProperty("manifest").GetProperty("chunks")[1].GetProperty("hash").GetString(), ReplicaTransfers.Hash(bytes));
        using (var zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            Assert.Equal(200, JsonSerializer.Deserialize<List<ReplicaRow>>(zip, DesktopSyncService.Json)!.Count);
        // After release the transfer's chunks are gone, so reading chunk 1 again gives 404.
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Post, pulled + "/release")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await site.Device(site.A, HttpMethod.Get, pulled + "/chunks/1")).StatusCode);

        // The whole replica as a snapshot transfer.
        var snapshot = await Json(await site.Device(site.A, HttpMethod.Post, $"{R}/snapshot/{Guid.NewGuid()}"));
        Assert.True(snapshot.GetProperty("rows").GetInt32() > 1200);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Put, $"{R}/{snapshot.GetProperty("id").GetGuid()}/chunks", packed[0].Chunk)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Post, $"{R}/{snapshot.GetProperty("id").GetGuid()}/release")).StatusCode);

        // The desktop's own sync brings the pushed rows down as the cloud's.
        Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
        Assert.Equal(1200, (await FrontDeskTests.Body(await desk.GetAsync($"{T}/members?search=Bulk%20"))).GetProperty("total").GetInt32());
    }

    /// <summary>New member rows of the gym, each as the database writes and hashes it, made from the template member.</summary>
    private async Task<List<ReplicaRow>> BulkRows(int count)
    {
        // The SQL copies the template row as JSON and gives each copy a new UUID, the name Bulk i
        // and a phone with i zero-padded to seven digits. For example, i = 7 gives Bulk 7 and a
        // phone ending 0000007. Each row's hash is SHA-256 hex over the JSON text, the rows are
        // ordered by i, and beforeHash is null.
        await using var c = new NpgsqlConnection(site.CloudProgram.Database.ConnectionString);
        await c.OpenAsync();
        await using var q = new NpgsqlCommand("""
            WITH t AS (SELECT to_jsonb(m) j FROM cloud."TenantGymMembers" m WHERE "GymId"=@gym AND "FullName"='Mass Template'),
            r AS (SELECT i, t.j || jsonb_build_object('Id', gen_random_uuid(), 'FullName', 'Bulk ' || i, 'PhoneNumber', '+9647705' || lpad(i::text, 7, '0')) d FROM t, generate_series(1, @count) i)
            SELECT json_agg(json_build_object('table','TenantGymMembers','key',jsonb_build_object('Id',d->'Id'),'data',d,'beforeHash',null,'hash',encode(sha256(convert_to(d::text,'UTF8')),'hex')) ORDER BY i)::text FROM r
            """, c);
        q.Parameters.AddWithValue("gym", site.GymId);
        q.Parameters.AddWithValue("count", count);
        return JsonSerializer.Deserialize<List<ReplicaRow>>((string)(await q.ExecuteScalarAsync())!, DesktopSyncService.Json)!;
    }

    [Fact]
    public async Task OfflineFilesAreKeptOnceForTheGymsRecordsAndReadBack()
    {
        await site.Linked();
        // Three object ids: logo, named by the gym settings; proof, named by a payment request;
        // and stray, only registered through object-owners.
        var (logo, proof, stray) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        (await site.Owner.PutAsJsonAsync(T + "/settings", new { logoUrl = $"/api/branding/logos/{logo}", nameOverride = "Desktop Gym" })).EnsureSuccessStatusCode();
        await (await site.Owner.PostAsJsonAsync("/cloud-api/owner/payment-requests", new { amount = 100, currency = "USD", method = "bank", proofUrl = $"/objects/uploads/{proof}" })).ReadData();
        // Registering an object owner is accepted for kind uploads and refused for kind videos.
        Assert.Equal(HttpStatusCode.OK, (await site.Owner.PostAsJsonAsync(T + "/object-owners", new { kind = "uploads", id = stray })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Owner.PostAsJsonAsync(T + "/object-owners", new { kind = "videos", id = stray })).StatusCode);

        var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 proof");
        HttpContent Bytes(byte[] data) => new ByteArrayContent(data);
        const string F = "/cloud-api/offline/files";
        // Logo uploads check the bytes: the pdf bytes are refused and the png bytes accepted. The
        // same bytes again are accepted, but different bytes for the same id give 409, so an
        // object is kept once.
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Device(site.A, HttpMethod.Put, $"{F}/logos/{logo}", content: Bytes(pdf))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Put, $"{F}/logos/{logo}", content: Bytes(png))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Put, $"{F}/logos/{logo}", content: Bytes(png))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await site.Device(site.A, HttpMethod.Put, $"{F}/logos/{logo}", content: Bytes([.. png, 4]))).StatusCode);
        // The proof upload is accepted because a payment request names it; the stray id gives 403
        // even though it was registered.
        Assert.Equal(HttpStatusCode.OK, (await site.Device(site.A, HttpMethod.Put, $"{F}/uploads/{proof}", content: Bytes(pdf))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Device(site.A, HttpMethod.Put, $"{F}/uploads/{stray}", content: Bytes(pdf))).StatusCode);
        Assert.Equal(png, await (await site.Device(site.A, HttpMethod.Get, $"{F}/logos/{logo}")).Content.ReadAsByteArrayAsync());

        // The owner reads the files back through the tenant API with a content type for each; an
        // unknown upload id gives 403.
        var read = await site.Owner.GetAsync($"{T}/objects/uploads/{proof}");
        Assert.Equal("application/pdf", read.Content.Headers.ContentType?.MediaType);
        Assert.Equal(pdf, await read.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", (await site.Owner.GetAsync($"{T}/objects/logos/{logo}")).Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Owner.GetAsync($"{T}/objects/uploads/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task ARenewalAfterTheSubscriptionLapsedOpensTheDesktopAgain()
    {
        var d = await site.StartDesktop("lapse");
        try
        {
            // A gym whose subscription ends in a few seconds, linked to its own desktop.
            const string email = "lapse@desktop.test";
            // The subscription ends 20 seconds from now, and the desktop is activated, set up and
            // writes a member before that.
            var endsAt = DateTime.UtcNow.AddSeconds(20);
            var (gymId, _, subscription) = await site.Admin.ProvisionGym("Lapse Gym", email, DesktopSite.Password, endsAt: endsAt);
            var code = await site.NewCode(gymId);
            (await d.Client.PostAsJsonAsync("/cloud-api/desktop/activate", new { activationCode = code })).EnsureSuccessStatusCode();
            (await d.Client.PostAsJsonAsync("/cloud-api/desktop/setup", new { gymName = "Lapse Gym", fullName = "Lapse Owner", email, password = DesktopSite.Password })).EnsureSuccessStatusCode();
            var desk = DesktopSite.SignedIn(d, await d.Client.SignIn(email, DesktopSite.Password));
            await Member(desk, "Before The Lapse");

            // The lease ends with the subscription; the cloud renews it and a sync brings the new lease: writes open again.
            await Task.Delay(endsAt - DateTime.UtcNow + TimeSpan.FromSeconds(1));
            Assert.Equal(HttpStatusCode.Locked, (await desk.PostAsJsonAsync(T + "/members", new { fullName = "During The Lapse" })).StatusCode);
            await (await site.Admin.PostAsJsonAsync($"/cloud-api/super-admin/subscriptions/{subscription}/renew", new { newEndsAt = DateTime.UtcNow.AddYears(1), amount = 100 })).ReadData();
            // A lease this close to its end is renewed on every sync, through the cloud's sign-in rate limit (10 a minute
            // from one address, which the desktop's own worker has been spending): a refused round waits for the next window.
            HttpResponseMessage synced;
            // Syncs again every five seconds while the answer is 429 and 70 seconds have not
            // passed; the condition assigns synced before testing it, so synced holds the last
            // answer.
            for (var deadline = DateTime.UtcNow.AddSeconds(70); (synced = await Sync(desk)).StatusCode == HttpStatusCode.TooManyRequests && DateTime.UtcNow < deadline;)
                await Task.Delay(5000);
            Assert.Equal(HttpStatusCode.OK, synced.StatusCode);
            Assert.Equal("licensed", (await Json(await desk.GetAsync("/cloud-api/desktop/status"))).GetProperty("licence").GetProperty("mode").GetString());
            await Member(desk, "After The Renewal");
        }
        finally { await d.DisposeAsync(); }
    }

    [Fact]
    public async Task ARestoredCopyOnAnotherDeviceTakesOverTheInstallation()
    {
        var d = await site.StartDesktop("moved-from");
        DesktopFixture? restored = null;
        Database? copy = null;
        try
        {
            // A desktop of its own is linked and syncs a member, and the transfer call finds
            // nothing to move; it is then stopped so its database can serve as a template.
            var owner = await site.Link(d);
            await Member(owner, "Before The Move");
            Assert.Equal(HttpStatusCode.OK, (await Sync(owner)).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsync("/cloud-api/desktop/transfer", null)).StatusCode); // nothing to move
            var oldLease = DesktopSite.Lease(d);
            await d.StopAsync();

            // The restore: the database and the licence state, on a device with another fingerprint, marked for transfer.
            for (var attempt = 0; copy is null; attempt++)
                try { copy = Database.CopyOf(d.Database); }
                catch (PostgresException) when (attempt < 20) { await Task.Delay(500); }
            // The new state is the old one with a random fingerprint of 64 hex characters, a
            // transfer request id and the old fingerprint as the transfer source. It is written as
            // JSON, then a line with the hex HMAC-SHA256 of that JSON keyed by the desktop secret.
            var state = JsonSerializer.Deserialize<DesktopStateData>(File.ReadAllLines(Path.Combine(d.StateDirectory, "licence.state"))[0])!;
            var fingerprint = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var json = JsonSerializer.Serialize(state with { Fingerprint = fingerprint, LastSeenAt = DateTime.UtcNow, TransferRequestId = Guid.NewGuid(), TransferFromFingerprint = state.Fingerprint });
            Directory.CreateDirectory(Path.Combine(site.Root.FullName, "moved-to"));
            File.WriteAllText(Path.Combine(site.Root.FullName, "moved-to", "licence.state"),
                json + "\n" + Convert.ToHexString(HMACSHA256.HashData(Convert.FromHexString(d.Secret), Encoding.UTF8.GetBytes(json))));
            // The restored desktop runs with the old secret, the new fingerprint and the copied
            // database.
            restored = await site.StartDesktop("moved-to", d.Secret, fingerprint, copy);

            var desk = DesktopSite.SignedIn(restored, await restored.Client.SignIn(DesktopSite.OwnerEmail, DesktopSite.Password));
            // The copy starts in device-transfer-required mode and refuses writes with 423 until
            // the transfer call succeeds; after that it is licensed and can write.
            Assert.Equal("device-transfer-required", (await Json(await desk.GetAsync("/cloud-api/desktop/status"))).GetProperty("licence").GetProperty("mode").GetString());
            Assert.Equal(HttpStatusCode.Locked, (await desk.PostAsJsonAsync(T + "/members", new { fullName = "Too Early" })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Retry(() => desk.PostAsync("/cloud-api/desktop/transfer", null))).StatusCode);
            var licence = (await Json(await desk.GetAsync("/cloud-api/desktop/status"))).GetProperty("licence");
            Assert.Equal(("licensed", true), (licence.GetProperty("mode").GetString(), licence.GetProperty("canWrite").GetBoolean()));
            await Member(desk, "After The Move");
            // Both members, from before and after the move, reach the cloud, which now holds
            // exactly one installation with the new fingerprint.
            Assert.Equal(HttpStatusCode.OK, (await Sync(desk)).StatusCode);
            Assert.Equal(2, (await Names(site.Owner, "The Move")).Length);
            using (var db = site.CloudProgram.Database.Context())
                Assert.Single(db.Installations.Where(i => i.MachineFingerprintHash == fingerprint));
            // The old device's lease is revoked.
            Assert.Equal(HttpStatusCode.Forbidden, (await site.Device(restored, HttpMethod.Get, "/cloud-api/offline/changes?since=0", token: oldLease)).StatusCode);
        }
        finally
        {
            // restored is disposed only if it was started, and d is disposed in every case.
            if (restored is not null) await restored.DisposeAsync();
            await d.DisposeAsync();
        }
    }
}
