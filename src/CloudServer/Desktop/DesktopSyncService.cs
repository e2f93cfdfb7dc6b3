/*
 * Links a desktop installation to its gym on the cloud and keeps the two in step. Activate and
 * TransferDevice obtain a signed lease and pass it to Activated, which stores it in DesktopState
 * and extends the local subscription to the lease's expiry. Sync is one round under a
 * session-level advisory lock: it renews the lease, ensures the replica config row, pushes staff,
 * resumes reconciliation and imports the snapshot once, then pulls and applies the cloud's journal
 * before pushing pending local transactions. Every cloud call goes through Send, which turns
 * refusals into exceptions, and DesktopSyncWorker calls Sync on a timer.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Desktop;

/// <summary>
/// Continuing means a round stopped at its page or batch cap with more work left. InProgress means
/// another run already holds the lock. NotLinked means there is no valid lease, or the lease's gym
/// is not in the local database.
/// </summary>
public enum DesktopSyncOutcome { Success, Continuing, InProgress, NotLinked }

/// <summary>
/// The desktop side of the replica: links this installation to its gym on the cloud instance (<c>Desktop:CloudUrl</c>)
/// and exchanges journals with it over <c>/cloud-api/offline/*</c>, each request carrying the licence and the device proof.
/// </summary>
public sealed class DesktopSyncService(CloudDb db, OfflineReplication replica, DesktopState state, IHttpClientFactory http, IConfiguration cfg)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for every body this
    /// class sends and reads.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps per Sync round: at most 20 pages are fetched and 100 transactions pushed. Reaching
    /// either makes the round Continuing, so the worker returns after 2 seconds instead of 1
    /// minute.
    /// </summary>
    const int PullPages = 20, PushBatches = 100;
    /// <summary>
    /// Both values are read from configuration on every access; a missing value becomes an empty
    /// string rather than null.
    /// </summary>
    string Secret => cfg["Desktop:Secret"] ?? "";
    string Fingerprint => cfg["Desktop:Fingerprint"] ?? "";

    /// <summary>
    /// Reads the cloud's public key from Desktop:PublicKeyPath and uses it twice: once to encrypt
    /// this device's key for the activation request, once to verify the lease that comes back.
    /// </summary>
    public async Task Activate(string code, CancellationToken ct)
    {
        // Blank codes and codes longer than 200 characters are refused with 400 before any network
        // call.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 200) throw new OfflineRequestException(400, "أدخل مفتاح تفعيل صالحًا");
        var publicKey = await File.ReadAllTextAsync(cfg["Desktop:PublicKeyPath"]!, ct);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        // RSA-OAEP with SHA-256 under the cloud's public key, so only the holder of the private
        // key can read the device key in the envelope.
        var envelope = Convert.ToBase64String(rsa.Encrypt(DesktopDeviceProof.Key(Secret), RSAEncryptionPadding.OaepSHA256));
        var result = await Send<OfflineActivationResult>(HttpMethod.Post, "activate", new OfflineActivationRequest(code.Trim(), Fingerprint, DesktopRuntime.Version, envelope), ct);
        // A lease that fails verification against the key, this fingerprint or the current time is
        // treated as a bad platform answer (502) and is never stored.
        var lease = OfflineLeasePolicy.Verify(result.LicenseToken, publicKey, Fingerprint, DateTime.UtcNow)
            ?? throw new OfflineRequestException(502, "ردّ المنصة بترخيص لا يطابق هذا الجهاز");
        // Query filters are ignored so that every gym row in the local database counts.
        var gyms = await db.Gyms.IgnoreQueryFilters().Select(g => g.Id).ToListAsync(ct);
        // An empty database accepts any gym. A database holding gym A refuses a lease for gym B
        // with 409, before anything is stored.
        if (gyms.Count > 0 && !gyms.Contains(lease.GymId))
            throw new OfflineRequestException(409, "بيانات هذه النسخة تخص صالة أخرى؛ لا يُربط بها ترخيص صالة مختلفة.");
        await Activated(result, ct);
        // The replica config row is only created when local gym data exists; otherwise Sync
        // returns NotLinked until the gym row is present.
        if (gyms.Count > 0) await EnsureReplica(lease.GymId, ct);
    }

    /// <summary>A restored copy on a new installation moves the licence to this device, then recovers through a sync.</summary>
    public async Task TransferDevice(CancellationToken ct)
    {
        // A pending transfer request id and a lease that is still valid from the restored state
        // are both required before anything is sent.
        var request = state.TransferRequestId ?? throw new OfflineRequestException(409, "لا يوجد نقل جهاز معلق لهذه النسخة");
        var lease = state.Lease(DateTime.UtcNow) ?? throw new OfflineRequestException(403, "ترخيص النسخة المستعادة غير صالح للنقل");
        // Sends the current token, this fingerprint, the pending request id and the highest
        // receipt number already used inside the lease's receipt range.
        await Activated(await Send<OfflineActivationResult>(HttpMethod.Post, "transfer", new OfflineTransferRequest(state.Token!, Fingerprint, request, await LastReceipt(lease, ct)), ct), ct);
        state.RequireRecovery();
        await Sync(ct);
    }

    /// <summary>
    /// Steps run in a fixed order: the lease is renewed before any signed data call, and the
    /// snapshot is imported before the journal is pulled. Pull then runs before Push, and conflicts
    /// are raised only after both have run.
    /// </summary>
    public async Task<DesktopSyncOutcome> Sync(CancellationToken ct)
    {
        var lease = state.Lease(DateTime.UtcNow);
        // NotLinked when the stored lease is missing or expired, or when its gym row is absent
        // locally.
        if (lease is null || !await db.Gyms.IgnoreQueryFilters().AnyAsync(g => g.Id == lease.GymId, ct)) return DesktopSyncOutcome.NotLinked;
        // A pending device transfer blocks syncing with 409 and the state's own reason, when it
        // has one.
        if (state.NeedsDeviceTransfer) throw new OfflineRequestException(409, state.Status(DateTime.UtcNow).Reason ?? "انقل الترخيص إلى هذا الجهاز أولًا");
        // One run at a time, on its own session so the shared connection's transactions never drop the lock.
        await using var run = new NpgsqlConnection(db.Database.GetConnectionString());
        // This dedicated connection lives for the whole round, so the session lock is held until
        // the finally block releases it.
        await run.OpenAsync(ct);
        // pg_try_advisory_lock does not wait. A concurrent run, from this or another process on
        // the same database, gets InProgress at once.
        if (!await RunLock(run, "pg_try_advisory_lock", ct)) return DesktopSyncOutcome.InProgress;
        try
        {
            // Renew may replace the lease, so gym and installation are taken from the renewed one.
            lease = await Renew(lease, ct);
            var (gym, installation) = (lease.GymId, lease.InstallationId);
            await EnsureReplica(gym, ct);
            await PushStaff(gym, ct);
            await new DesktopReconciliation(db, state, replica, this).Resume(gym, installation, ct);
            if (!(bool)(await Scalar("SELECT \"SnapshotImported\" FROM cloud.\"DesktopReplicaConfig\" WHERE \"GymId\"=@gym", gym, ct))!)
                await replica.ApplySnapshot(gym, installation, await Send<ReplicaSnapshot>(HttpMethod.Get, "snapshot", null, ct, "desktop-transfer"), ct);
            // A pull that stopped at a conflict still lets local transactions be pushed; its
            // conflict is thrown only afterwards.
            var (pulled, incoming) = await Pull(gym, installation, ct);
            var pushed = await Push(gym, installation, ct);
            if (incoming is not null) throw new ReplicaConflictException(incoming);
            // Any unresolved conflict for the gym, including one left by an earlier round, ends
            // the round with a 409 carrying the sync_conflict code.
            if ((long)(await Scalar("SELECT count(*) FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"=@gym AND \"ResolvedAt\" IS NULL", gym, ct))! > 0)
                throw new OfflineRequestException(409, "توجد تعارضات مزامنة تنتظر مراجعة المالك. العمليات محفوظة محليًا.", "sync_conflict");
            if (!pulled || !pushed) return DesktopSyncOutcome.Continuing;
            // Recovery mode is cleared only after a round where everything was pulled, every
            // pending transaction pushed and no conflict was open.
            if (state.Status(DateTime.UtcNow).Mode == "recovery-required") state.CompleteRecovery();
            return DesktopSyncOutcome.Success;
        }
        finally { await RunLock(run, "pg_advisory_unlock", CancellationToken.None); }
    }

    /// <summary>Fetches the cloud's journal into the incoming queue, then applies the queue in order up to the first batch that cannot apply.</summary>
    async Task<(bool Complete, ReplicaConflict? Conflict)> Pull(Guid gym, Guid installation, CancellationToken ct)
    {
        // Fetching and applying are separate phases. All fetched changes are stored in the
        // incoming queue first, so a batch that fails to apply is kept and retried on later
        // rounds.
        var queue = new DesktopSyncQueue(replica);
        var complete = false;
        // Each page starts at the queue's fetch cursor. The loop ends at the first empty page (the
        // cloud has nothing newer) or after 20 pages, leaving complete false.
        for (var page = 0; page < PullPages && !complete; page++)
        {
            var changes = await Send<List<ReplicaChange>>(HttpMethod.Get, $"changes?since={await queue.FetchCursor(gym, ct)}", null, ct, "desktop-transfer");
            await queue.StoreIncoming(gym, installation, changes, ct);
            complete = changes.Count == 0;
        }
        // Each stored batch is applied in its own transaction, in queue order. The first failure
        // returns at once, so later batches never apply ahead of an earlier one.
        foreach (var incoming in await queue.IncomingBatches(gym, ct))
        {
            var conn = await replica.Connection(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                // Our own pushed transactions come back acknowledged; everything else is applied as the cloud's.
                if (!await queue.IsAcknowledged(gym, installation, incoming.Origin, ct))
                    await replica.Apply(gym, installation, incoming.Batch, "cloud", ct, tx, skipUnchanged: true);
                // A batch held for review applies once the review restored its base; its conflict is then closed.
                await using var done = new NpgsqlCommand("UPDATE cloud.\"DesktopIncomingBatches\" SET \"AppliedAt\"=now() WHERE \"GymId\"=@gym AND \"Id\"=@id;UPDATE cloud.\"DesktopReplicaConfig\" SET \"CloudCursor\"=GREATEST(\"CloudCursor\",@cursor) WHERE \"GymId\"=@gym;" +
                    "UPDATE cloud.\"DesktopConflicts\" SET \"ResolvedAt\"=now(),\"Detail\"=\"Detail\"||jsonb_build_object('resolution','applied-after-review') WHERE \"GymId\"=@gym AND \"BatchId\"=@id AND \"ResolvedAt\" IS NULL", conn);
                // The cursor only moves forward through GREATEST. Marking the batch, advancing the
                // cursor and closing its review conflict commit together with the applied rows, or
                // not at all.
                done.Parameters.AddWithValue("gym", gym); done.Parameters.AddWithValue("id", incoming.Id); done.Parameters.AddWithValue("cursor", incoming.LastCursor);
                await done.ExecuteNonQueryAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch (Exception e) when (e is ReplicaConflictException || e is OfflineRequestException { Status: 403 or 409 } || e is PostgresException { SqlState: "23503" or "23505" or "23514" })
            {
                // The batch waits for the owner's review (or a reconciliation) instead of failing every round unseen.
                await tx.RollbackAsync(ct);
                // Expected refusals are saved as a conflict on the batch: replica conflicts,
                // 403/409 answers, and foreign-key, unique or check violations (23503, 23505,
                // 23514). Any other exception propagates.
                var conflict = (e as ReplicaConflictException)?.Conflict;
                await queue.SaveConflict(gym, incoming.Id, new { direction = "pull", batch = incoming.Batch, conflict, error = e.Message }, ct);
                // Without a replica conflict, one is built from the batch's first row with an
                // empty expected hash, so Sync always has something to raise.
                return (false, conflict ?? new ReplicaConflict(incoming.Batch.Rows[0].Table, incoming.Batch.Rows[0].Key, "", e.Message));
            }
        }
        // Complete only when an empty page was reached and every queued batch applied.
        return (complete, null);
    }

    /// <summary>Pushes pending local transactions in journal order; a transaction under review stops the push.</summary>
    async Task<bool> Push(Guid gym, Guid installation, CancellationToken ct)
    {
        // Pending rows are grouped by their local database transaction, so each group is pushed
        // and acknowledged as one batch.
        var queue = new DesktopSyncQueue(replica);
        var pushed = 0;
        foreach (var group in (await queue.Pending(gym, ct)).GroupBy(p => p.Transaction))
        {
            // The batch id is derived from the installation and the transaction number.
            var batch = new ReplicaBatch(DesktopReconciliation.BatchId(installation, group.Key), group.Select(p => p.Row).ToList());
            // Stopping here leaves this batch and every later one unsent, keeping journal order.
            // Push stops after 100 batches, or when this batch already has an open conflict
            // awaiting review.
            if (pushed == PushBatches || (long)(await Scalar("SELECT count(*) FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"=@gym AND \"ResolvedAt\" IS NULL AND \"BatchId\"=@id", gym, ct, batch.Id))! > 0)
                return false;
            var sequences = group.Select(p => p.Cursor).ToArray();
            // The body is discarded; only success or a refusal matters.
            try { await Send<JsonElement>(HttpMethod.Post, "push", batch, ct, "desktop-transfer"); }
            catch (Exception e) when (e is ReplicaConflictException || e is OfflineRequestException { Status: 409 })
            {
                // The conflict is saved with the journal sequences it covers and then rethrown, so
                // the round fails and the rows stay pending.
                await queue.SaveConflict(gym, batch.Id, new { direction = "push", batch, localSequences = sequences, conflict = (e as ReplicaConflictException)?.Conflict, error = e.Message }, ct);
                throw;
            }
            var conn = await replica.Connection(ct);
            // The acknowledgement lets Pull skip this batch when the cloud's journal echoes it
            // back. ON CONFLICT DO NOTHING covers a batch acknowledged before, and the journal
            // rows are marked pushed in the same step.
            await using var done = new NpgsqlCommand("INSERT INTO cloud.\"DesktopAcknowledgedBatches\"(\"GymId\",\"Id\") VALUES(@gym,@id) ON CONFLICT DO NOTHING;UPDATE cloud.\"DesktopJournal\" SET \"PushedAt\"=now() WHERE \"GymId\"=@gym AND \"Sequence\"=ANY(@sequences)", conn);
            done.Parameters.AddWithValue("gym", gym); done.Parameters.AddWithValue("id", batch.Id); done.Parameters.AddWithValue("sequences", sequences);
            await done.ExecuteNonQueryAsync(ct);
            pushed++;
        }
        return true;
    }

    /// <summary>Renews the lease twice a day and before its verification date; a revoked licence blocks the desktop.</summary>
    async Task<OfflineLease> Renew(OfflineLease lease, CancellationToken ct)
    {
        // For example, a lease issued at 08:00 and checked at 15:00 with VerifyBy three days away
        // is kept as is. Renewal happens once 12 hours have passed, within a day of VerifyBy, or
        // whenever the state is blocked or expired.
        var now = DateTime.UtcNow;
        if (now < lease.IssuedAt.AddHours(12) && now < lease.VerifyBy.AddDays(-1) && state.Status(now).Mode is not ("blocked" or "expired")) return lease;
        OfflineActivationResult result;
        // The renewal call carries the current token, this fingerprint and the last receipt used
        // in the lease's range.
        try { result = await Send<OfflineActivationResult>(HttpMethod.Post, "renew", new OfflineRenewRequest(state.Token!, Fingerprint, await LastReceipt(lease, ct)), ct); }
        catch (OfflineRequestException e) when (e.Code is "installation_inactive" or "subscription_inactive") { state.Block(e.Message); throw; }
        await Activated(result, ct);
        // The lease is re-read from state rather than trusted from the answer; a missing one
        // becomes 502.
        return state.Lease(DateTime.UtcNow) ?? throw new OfflineRequestException(502, "ردّ المنصة بترخيص غير صالح");
    }

    /// <summary>Keeps the new lease, and the gym's local subscription (which the subscription guard reads) runs to its end.</summary>
    async Task Activated(OfflineActivationResult result, CancellationToken ct)
    {
        // State refusals of the token become 400 answers for the desktop controllers.
        try { state.Activate(result.LicenseToken, DateTime.UtcNow); }
        catch (InvalidOperationException e) { throw new OfflineRequestException(400, e.Message); }
        // Every non-deleted subscription of the lease's gym is set Active and made to end when the
        // lease expires, in one bulk update.
        if (state.Lease(DateTime.UtcNow) is { } lease)
            await db.Subscriptions.IgnoreQueryFilters().Where(s => s.GymId == lease.GymId && !s.IsDeleted)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.EndsAt, lease.ExpiresAt).SetProperty(x => x.Status, SubscriptionStatus.Active), ct);
    }

    /// <summary>
    /// The nullable cast makes MaxAsync return null, not throw, when no receipt in the range exists
    /// yet.
    /// </summary>
    Task<long?> LastReceipt(OfflineLease lease, CancellationToken ct) => db.TenantPayments.IgnoreQueryFilters()
        .Where(p => p.GymId == lease.GymId && p.ReceiptNumber >= lease.ReceiptStart && p.ReceiptNumber <= lease.ReceiptEnd)
        .MaxAsync(p => (long?)p.ReceiptNumber, ct);

    /// <summary>The gym's staff accounts, so the cloud can hold the rows that name them.</summary>
    async Task PushStaff(Guid gym, CancellationToken ct)
    {
        // Only gym_owner-scoped users holding a gym-scoped role are sent. The join yields one row
        // per matching role, so a user can appear more than once.
        var staff = await (from u in db.Users
                           where u.GymId == gym && u.Scope == "gym_owner"
                           join ur in db.UserRoles on u.Id equals ur.UserId
                           join r in db.Roles on ur.RoleId equals r.Id
                           where CloudRoles.GymScoped.Contains(r.Name!)
                           select new { u.Id, u.FullName, Role = r.Name!, u.BranchId }).ToListAsync(ct);
        // Names that are empty or over 200 characters are dropped, and each user keeps only its
        // first role row. The rest is sent in pages of 100.
        foreach (var page in staff.Where(s => s.FullName.Length is > 0 and <= 200).DistinctBy(s => s.Id).Chunk(100))
            await Send<JsonElement>(HttpMethod.Post, "staff", page.Select(s => new OfflineStaffMember(s.Id, s.FullName, s.Role, s.BranchId)).ToList(), ct);
    }

    /// <summary>
    /// Idempotent: inserting an existing config row does nothing.
    /// </summary>
    async Task EnsureReplica(Guid gym, CancellationToken ct) =>
        await Scalar("INSERT INTO cloud.\"DesktopReplicaConfig\"(\"GymId\") VALUES(@gym) ON CONFLICT DO NOTHING", gym, ct);

    async Task<object?> Scalar(string sql, Guid gym, CancellationToken ct, Guid? id = null)
    {
        await using var command = new NpgsqlCommand(sql, await replica.Connection(ct));
        command.Parameters.AddWithValue("gym", gym);
        if (id is { } value) command.Parameters.AddWithValue("id", value);
        return await command.ExecuteScalarAsync(ct);
    }

    /// <summary>
    /// Both functions take the same 64-bit key, hashed from a fixed name. A null or false result
    /// reads as false.
    /// </summary>
    static async Task<bool> RunLock(NpgsqlConnection run, string function, CancellationToken ct)
    {
        await using var command = new NpgsqlCommand($"SELECT {function}(hashtextextended('desktop-sync-run',0))", run);
        return await command.ExecuteScalarAsync(ct) is true;
    }

    /// <summary>
    /// These calls from reconciliation use the "desktop-transfer" HTTP client, as do snapshot,
    /// changes and push.
    /// </summary>
    public Task<List<ReplicaRow>> CloudRows(List<ReplicaRowReference> references, CancellationToken ct) =>
        Send<List<ReplicaRow>>(HttpMethod.Post, "rows", references, ct, "desktop-transfer");

    public async Task<ReplicaRow?> CloudRow(ReplicaRowReference reference, CancellationToken ct) =>
        (await Send<CloudRowAnswer>(HttpMethod.Post, "row", reference, ct)).Row;

    sealed record CloudRowAnswer(ReplicaRow? Row);

    public Task<ReconciliationPreview> ReconciliationPreview(ReconciliationSource source, CancellationToken ct) =>
        Send<ReconciliationPreview>(HttpMethod.Post, "reconciliation/preview", source, ct, "desktop-transfer");

    public Task<ReconciliationDecision> ReconciliationApprove(ReconciliationApproval approval, CancellationToken ct) =>
        Send<ReconciliationDecision>(HttpMethod.Post, "reconciliation/approve", approval, ct, "desktop-transfer");

    public Task<List<ReconciliationDecision>> ReconciliationDecisions(long after, CancellationToken ct) =>
        Send<List<ReconciliationDecision>>(HttpMethod.Get, $"reconciliation/decisions?after={after}", null, ct, "desktop-transfer");

    /// <summary>One signed call to the cloud; its refusals come back as the exceptions the desktop controllers answer.</summary>
    async Task<T> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct, string client = "desktop-cloud")
    {
        var root = cfg["Desktop:CloudUrl"] ?? throw new OfflineRequestException(503, "لم يُضبط عنوان المنصة لهذه النسخة (Desktop:CloudUrl)");
        using var request = new HttpRequestMessage(method, root.TrimEnd('/') + "/cloud-api/offline/" + path);
        if (body is not null) request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json)) { Headers = { ContentType = new("application/json") } };
        if (state.Token is { } token) request.Headers.Add("X-License-Token", token);
        // Signing comes last, after the body and the token header are in place.
        await DesktopDeviceProof.Sign(request, Secret, ct);
        using var response = await http.CreateClient(client).SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode) return JsonSerializer.Deserialize<T>(text, Json)!;
        JsonElement answer = default;
        // A body that is not JSON leaves answer undefined, so every Field lookup returns null.
        try { answer = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
        string? Field(string name) => answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Error answers are sorted in order. A conflict object becomes ReplicaConflictException. A
        // 5xx answer without a code becomes HttpRequestException, which the worker logs and
        // retries. Anything else becomes OfflineRequestException with the best text available and
        // offline_request_rejected as the default code.
        if (answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("conflict", out var conflict) && conflict.ValueKind == JsonValueKind.Object)
            throw new ReplicaConflictException(conflict.Deserialize<ReplicaConflict>(Json)!);
        if ((int)response.StatusCode >= 500 && Field("code") is null)
            throw new HttpRequestException($"The platform answered {(int)response.StatusCode}", null, response.StatusCode);
        throw new OfflineRequestException((int)response.StatusCode, Field("error") ?? Field("message") ?? Field("title") ?? response.ReasonPhrase ?? "رفضت المنصة الطلب",
            Field("code") ?? "offline_request_rejected");
    }
}

/// <summary>Runs the desktop sync every minute (sooner while a round is continuing); only registered with Desktop:Enabled.</summary>
public sealed class DesktopSyncWorker(IServiceScopeFactory scopes, ILogger<DesktopSyncWorker> log) : BackgroundService
{
    /// <summary>
    /// The first round runs after 5 seconds, then one every minute, or after 2 seconds when the
    /// last round returned Continuing.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var wait = TimeSpan.FromSeconds(5);
        while (true)
        {
            // Cancellation during the wait ends the loop quietly.
            try { await Task.Delay(wait, stop); }
            catch (OperationCanceledException) { return; }
            wait = TimeSpan.FromMinutes(1);
            try
            {
                using var scope = scopes.CreateScope();
                // A fresh scope each round gives Sync a fresh set of scoped services.
                if (await scope.ServiceProvider.GetRequiredService<DesktopSyncService>().Sync(stop) == DesktopSyncOutcome.Continuing) wait = TimeSpan.FromSeconds(2);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception e) { log.LogWarning(e, "Desktop sync did not complete; it is retried on the next round"); }
        }
    }
}
