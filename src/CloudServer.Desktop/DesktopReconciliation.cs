/*
 * Reconciles a desktop installation's pending offline transactions with the platform as one
 * whole-device decision. Preview takes a run-wide database advisory lock, gathers pending rows
 * into batches with deterministic ids, hashes the local snapshot, asks the sync service for a
 * preview and stores a draft. Approve reloads that draft, checks that nothing has changed, writes
 * a durable intent row, puts the device into recovery and sends the approval. The returned
 * decision is then imported into the replica in one transaction. Resume re-drives an unfinished
 * intent and then imports any later decisions after the stored cloud cursor.
 */
using Npgsql;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer.Desktop;

/// <summary>
/// Pairs the stored draft id with the platform preview, so the caller can approve that exact draft
/// later.
/// </summary>
public sealed record DesktopReconciliationPlan(Guid Id, ReconciliationPreview Preview);
/// <summary>
/// Carries the draft id, the preview revision the approver saw, the confirmation that the
/// operations are independent, and the free-text reason.
/// </summary>
public sealed record DesktopReconciliationRequest(Guid Id, string Revision, bool IndependentOperations, string Reason);

public sealed class DesktopReconciliation
{
    readonly CloudServer.Data.CloudDb db;
    readonly DesktopState state;
    readonly OfflineReplication replica;
    readonly DesktopSyncService sync;

    public DesktopReconciliation(CloudServer.Data.CloudDb db, DesktopState state, OfflineReplication replica, DesktopSyncService sync)
    {
        (this.db, this.state, this.replica, this.sync) = (db, state, replica, sync);
    }

    /// <summary>
    /// Deterministic: the same installation and transaction id always give the same 16-byte id (the
    /// first half of a SHA-256 over "installation:transaction"). This lets Source and
    /// ImportDecision regroup pending rows independently and still match batches by id.
    /// </summary>
    internal static Guid BatchId(Guid installation, string transaction)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(installation + ":" + transaction)).AsSpan(0, 16));

    /// <summary>
    /// Fails with 409 when nothing is pending or when more than 50,000 pending rows exist. The
    /// limit counts rows, not transactions.
    /// </summary>
    async Task<ReconciliationSource> Source(Guid gym, Guid installation, Guid id, CancellationToken ct)
    {
        var queue = new DesktopSyncQueue(replica);
        var pending = await queue.Pending(gym, ct);
        if (pending.Count == 0) throw new OfflineRequestException(409, "لا توجد معاملات محلية معلقة للتسوية. راجع الدفعة الواردة واستكمل المزامنة.");
        if (pending.Count > 50_000) throw new OfflineRequestException(409, "يلزم مسار النقل الكبير قبل تسوية هذا الحجم؛ لم تُجزّأ المعاملات.");
        // One batch per local transaction id, keeping the pending rows of that transaction
        // together.
        var batches = pending.GroupBy(p => p.Transaction)
            .Select(g => new ReplicaBatch(BatchId(installation, g.Key), g.Select(p => p.Row).ToList())).ToList();
        // Keyed by row key plus prior hash, so two pending rows that share the same earlier
        // version contribute it only once.
        var before = new Dictionary<string, ReplicaRow>();
        foreach (var row in pending.Select(p => p.Row))
        {
            var previous = await replica.BeforeRow(gym, row, ct);
            if (previous is not null) before[FinancialReconciliation.Key(previous) + ":" + previous.Hash] = previous;
        }
        return new(id, batches, before.Values.ToList());
    }
    /// <summary>
    /// Digest over every row in the replica snapshot. Approve and ExecuteIntent compare it with the
    /// saved value to detect any local change.
    /// </summary>
    async Task<string> LocalHash(Guid gym, CancellationToken ct)
    {
        var snapshot = await replica.Snapshot(gym, ct);
        return FinancialReconciliation.Digest(snapshot.Rows);
    }

    /// <summary>
    /// The non-blocking lock is keyed by a fixed string, so every preview and approval contends for
    /// the same lock. A second concurrent run fails at once with 409 instead of waiting.
    /// </summary>
    async Task<NpgsqlConnection> TakeRun(CancellationToken ct)
    {
        // The returned connection holds the session-level advisory lock, so Release must be called
        // on this same connection.
        var connection = await replica.Connection(ct);
        await using var command = new NpgsqlCommand("SELECT pg_try_advisory_lock(hashtextextended('desktop-sync-run',0))", connection);
        if (await command.ExecuteScalarAsync(ct) is not true) throw new OfflineRequestException(409, "المزامنة أو تسوية أخرى تعمل الآن. أعد المحاولة بعد اكتمالها.");
        return connection;
    }

    static async Task Release(NpgsqlConnection connection)
    {
        await using var command = new NpgsqlCommand("SELECT pg_advisory_unlock(hashtextextended('desktop-sync-run',0))", connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Requires a lease (403) and a writable status (423) before taking the run lock.
    /// </summary>
    public async Task<DesktopReconciliationPlan> Preview(CancellationToken ct)
    {
        var lease = state.Lease(DateTime.UtcNow) ?? throw new OfflineRequestException(403, "يلزم ترخيص مرتبط بالمنصة للتسوية");
        if (!state.Status(DateTime.UtcNow).CanWrite) throw new OfflineRequestException(423, "استكمل الاسترداد أو التسوية السابقة بالمزامنة قبل إنشاء خطة جديدة.");
        var connection = await TakeRun(ct);
        try
        {
            ReconciliationSource source;
            string localHash;
            // The tenant lock is held only while the source and local hash are read, so both
            // describe the same replica state. The remote preview call runs after the lock is
            // released.
            await using (var guard = await TenantReplicaLock.Acquire(db, lease.GymId, ct))
            {
                source = await Source(lease.GymId, lease.InstallationId, Guid.NewGuid(), ct);
                localHash = await LocalHash(lease.GymId, ct);
            }
            var preview = await sync.ReconciliationPreview(source, ct);
            // The draft keeps the exact source, the local hash and the preview revision so that
            // Approve can prove nothing has moved since.
            await using var cmd = new NpgsqlCommand("INSERT INTO cloud.\"DesktopReconciliationDrafts\"(\"GymId\",\"Id\",\"Source\",\"LocalHash\",\"Revision\") VALUES(@gym,@id,@source::jsonb,@hash,@revision)", connection);
            cmd.Parameters.AddWithValue("gym", lease.GymId); cmd.Parameters.AddWithValue("id", source.Id);
            cmd.Parameters.AddWithValue("source", JsonSerializer.Serialize(source, DesktopSyncService.Json));
            cmd.Parameters.AddWithValue("hash", localHash); cmd.Parameters.AddWithValue("revision", preview.Revision);
            await cmd.ExecuteNonQueryAsync(ct);
            return new(source.Id, preview);
        }
        finally { await Release(connection); }
    }

    /// <summary>
    /// Only the lease owner may approve. The reason is trimmed first, so a reason of 12 characters
    /// padded with spaces still passes, while 9 non-space characters fail.
    /// </summary>
    public async Task Approve(Guid actor, DesktopReconciliationRequest request, CancellationToken ct)
    {
        var lease = state.Lease(DateTime.UtcNow) ?? throw new OfflineRequestException(403, "يلزم ترخيص مرتبط بالمنصة للتسوية");
        if (actor != lease.OwnerId) throw new OfflineRequestException(403, "اعتماد التسوية لمالك الصالة المرتبط بترخيص الجهاز");
        if (!request.IndependentOperations || string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length is < 10 or > 1000)
            throw new OfflineRequestException(400, "أكد استقلال العمليات واكتب سبب التسوية من 10 إلى 1000 حرف");
        var connection = await TakeRun(ct);
        try
        {
            // Unlike Preview, the tenant lock is held across the whole approval, including the
            // remote call inside ExecuteIntent.
            await using var guard = await TenantReplicaLock.Acquire(db, lease.GymId, ct, true);
            Draft draft;
            await using (var load = new NpgsqlCommand("SELECT \"Source\"::text,\"LocalHash\",\"Revision\" FROM cloud.\"DesktopReconciliationDrafts\" WHERE \"GymId\"=@gym AND \"Id\"=@id", connection))
            {
                load.Parameters.AddWithValue("gym", lease.GymId); load.Parameters.AddWithValue("id", request.Id);
                await using var read = await load.ExecuteReaderAsync(ct);
                if (!await read.ReadAsync(ct)) throw new OfflineRequestException(404, "خطة التسوية غير موجودة. افتح خطة جديدة.");
                draft = new Draft(JsonSerializer.Deserialize<ReconciliationSource>(read.GetString(0), DesktopSyncService.Json)!, read.GetString(1), read.GetString(2));
            }
            // Built from the stored draft source rather than freshly gathered rows, so the
            // platform sees exactly what was previewed.
            var approval = new ReconciliationApproval(draft.Source, request.Revision, request.Reason.Trim(), true);
            var prior = await Intent(lease.GymId, ct);
            // An unfinished intent with an identical approval digest skips every freshness check
            // and is executed again. A different approval is refused until sync completes the
            // first one.
            if (prior is not null)
            {
                if (FinancialReconciliation.Digest(prior.Value.Approval) != FinancialReconciliation.Digest(approval)) throw new OfflineRequestException(409, "توجد تسوية معتمدة تنتظر الاستكمال. شغّل المزامنة.");
            }
            else
            {
                await using var decided = new NpgsqlCommand("SELECT \"Hash\" FROM cloud.\"DesktopReconciliationDecisions\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", connection);
                decided.Parameters.AddWithValue("gym", lease.GymId); decided.Parameters.AddWithValue("installation", lease.InstallationId); decided.Parameters.AddWithValue("id", request.Id);
                // This id was already decided on this installation. The same approval returns
                // quietly without importing or syncing, while any other approval is refused.
                if (await decided.ExecuteScalarAsync(ct) is string digest)
                {
                    if (digest != FinancialReconciliation.Digest(approval)) throw new OfflineRequestException(409, "مرجع التسوية مستخدم لقرار آخر");
                    return;
                }
                if (!state.Status(DateTime.UtcNow).CanWrite) throw new OfflineRequestException(423, "النسخة للقراءة حتى استكمال الاسترداد أو التحقق من الترخيص");
                // Three checks must all hold: the revision the approver saw, an unchanged local
                // snapshot hash, and pending batches that regroup to the same digest. Source
                // itself also throws 409 if the pending queue has since emptied.
                if (draft.Revision != request.Revision || draft.LocalHash != await LocalHash(lease.GymId, ct)
                    || FinancialReconciliation.Digest((await Source(lease.GymId, lease.InstallationId, draft.Source.Id, ct)).Batches) != FinancialReconciliation.Digest(draft.Source.Batches))
                    throw new OfflineRequestException(409, "تغيرت بيانات الجهاز أو معاملاته منذ فتح الخطة. حدّث خطة التسوية.");
                // Recorded with WasWritable true, so a later rejection can return the device to
                // normal writing.
                await PrepareIntent(lease.GymId, approval, draft.LocalHash, true, ct);
            }
            // Recovery is required before the remote call, so an interruption leaves writes locked
            // and the intent row drives Resume.
            state.RequireRecovery();
            await ExecuteIntent(lease.GymId, lease.InstallationId, approval, draft.LocalHash, ct);
        }
        finally { await Release(connection); }
        // Runs only after the run lock is released, and is reached only when a decision was
        // executed in this call.
        await sync.Sync(ct);
    }

    /// <summary>
    /// WasWritable records whether the device could write before reconciliation began.
    /// ExecuteIntent reads it only on rejection.
    /// </summary>
    async Task PrepareIntent(Guid gym, ReconciliationApproval approval, string localHash, bool wasWritable, CancellationToken ct)
    {
        var connection = await replica.Connection(ct);
        await using var command = new NpgsqlCommand("INSERT INTO cloud.\"DesktopReconciliationIntents\"(\"GymId\",\"Id\",\"Approval\",\"LocalHash\",\"WasWritable\") VALUES(@gym,@id,@approval::jsonb,@hash,@writable)", connection);
        command.Parameters.AddWithValue("gym", gym); command.Parameters.AddWithValue("id", approval.Source.Id);
        command.Parameters.AddWithValue("approval", JsonSerializer.Serialize(approval, DesktopSyncService.Json));
        command.Parameters.AddWithValue("hash", localHash); command.Parameters.AddWithValue("writable", wasWritable);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the first unfinished intent for the gym, or null when every intent has a
    /// CompletedAt.
    /// </summary>
    async Task<(ReconciliationApproval Approval, string LocalHash, bool WasWritable)?> Intent(Guid gym, CancellationToken ct)
    {
        var connection = await replica.Connection(ct);
        await using var command = new NpgsqlCommand("SELECT \"Approval\"::text,\"LocalHash\",\"WasWritable\" FROM cloud.\"DesktopReconciliationIntents\" WHERE \"GymId\"=@gym AND \"CompletedAt\" IS NULL", connection);
        command.Parameters.AddWithValue("gym", gym);
        await using var read = await command.ExecuteReaderAsync(ct);
        if (!await read.ReadAsync(ct)) return null;
        return (JsonSerializer.Deserialize<ReconciliationApproval>(read.GetString(0), DesktopSyncService.Json)!, read.GetString(1), read.GetBoolean(2));
    }

    async Task ExecuteIntent(Guid gym, Guid installation, ReconciliationApproval approval, string localHash, CancellationToken ct)
    {
        // A snapshot change since the intent was saved aborts before contacting the platform.
        // Recovery stays required, so writing remains locked.
        if (localHash != await LocalHash(gym, ct)) throw new OfflineRequestException(409, "تغيرت بيانات الجهاز أثناء تسوية محفوظة؛ تبقى الكتابة مقفلة لحماية العمليات. احتفظ بملف المراجعة.");
        ReconciliationDecision decision;
        try { decision = await sync.ReconciliationApprove(approval, ct); }
        catch (OfflineRequestException rejected) when (rejected.Code == "reconciliation_rejected")
        {
            // The intent is read before it is marked complete, because Intent skips completed rows
            // and WasWritable would otherwise be lost.
            var prior = await Intent(gym, ct);
            var connection2 = await replica.Connection(ct);
            await using var mark = new NpgsqlCommand("UPDATE cloud.\"DesktopReconciliationIntents\" SET \"CompletedAt\"=now(),\"Outcome\"='Rejected' WHERE \"GymId\"=@gym AND \"Id\"=@id", connection2);
            mark.Parameters.AddWithValue("gym", gym); mark.Parameters.AddWithValue("id", approval.Source.Id); await mark.ExecuteNonQueryAsync(ct);
            // Recovery is lifted only for intents that started from a writable device. Intents
            // created by Resume carry false and stay locked. The rejection is then rethrown.
            if (prior?.WasWritable == true) state.CompleteRecovery();
            throw;
        }
        // A decision whose approval digest differs from the saved one is refused before any
        // replica row is touched.
        if (FinancialReconciliation.Digest(decision.Approval) != FinancialReconciliation.Digest(approval)) throw new OfflineRequestException(409, "استجابة التسوية لا تطابق القرار المحفوظ؛ لم تُستبدل بيانات الجهاز.");
        await ImportDecision(gym, installation, decision, ct);
    }

    public async Task Resume(Guid gym, Guid installation, CancellationToken ct)
    {
        var intent = await Intent(gym, ct);
        if (intent is not null)
        {
            await using var guard = await TenantReplicaLock.Acquire(db, gym, ct, true);
            state.RequireRecovery();
            await ExecuteIntent(gym, installation, intent.Value.Approval, intent.Value.LocalHash, ct);
        }
        // ImportDecision advances CloudCursor, so each pass fetches only decisions after the
        // previous batch. After 16 passes that all returned decisions, the loop gives up with 409
        // and sync must run again.
        for (var pass = 0; pass < 16; pass++)
        {
            var connection = await replica.Connection(ct);
            await using var read = new NpgsqlCommand("SELECT \"CloudCursor\" FROM cloud.\"DesktopReplicaConfig\" WHERE \"GymId\"=@gym", connection);
            read.Parameters.AddWithValue("gym", gym);
            // The cast assumes a config row exists and CloudCursor is not null.
            var cursor = (long)(await read.ExecuteScalarAsync(ct))!;
            var decisions = await sync.ReconciliationDecisions(cursor, ct);
            if (decisions.Count == 0) return;
            await using var guard2 = await TenantReplicaLock.Acquire(db, gym, ct, true);
            foreach (var decision in decisions)
            {
                state.RequireRecovery();
                // Decisions fetched from the platform get an intent row (WasWritable false) only
                // when none is open, so an interrupted import is retried by the next Resume.
                if (await Intent(gym, ct) is null)
                {
                    await PrepareIntent(gym, decision.Approval, await LocalHash(gym, ct), false, ct);
                }
                await ImportDecision(gym, installation, decision, ct);
            }
        }
        throw new OfflineRequestException(409, "استُكملت دفعات تسوية محفوظة. أعد المزامنة لاستكمال بقية تاريخ الاسترداد.");
    }

    /// <summary>
    /// Every pending transaction must appear among the reviewed batches with an identical batch
    /// hash. Reviewed batches that are no longer pending are allowed, but new or altered local work
    /// blocks the import.
    /// </summary>
    async Task ImportDecision(Guid gym, Guid installation, ReconciliationDecision decision, CancellationToken ct)
    {
        var lease = state.Lease(DateTime.UtcNow)!;
        if (decision.OwnerId != lease.OwnerId) throw new OfflineRequestException(409, "قرار التسوية لا يطابق المالك");
        ReplicaTransfers.CheckBounds(decision.Snapshot.Rows);
        var source = decision.Approval.Source;
        var pending = await new DesktopSyncQueue(replica).Pending(gym, ct);
        // ToDictionary throws on duplicate batch ids.
        var reviewed = source.Batches.ToDictionary(b => b.Id);
        foreach (var group in pending.GroupBy(p => p.Transaction))
        {
            var batch = new ReplicaBatch(BatchId(installation, group.Key), group.Select(p => p.Row).ToList());
            if (!reviewed.TryGetValue(batch.Id, out var approved) || FinancialReconciliation.BatchHash(batch) != FinancialReconciliation.BatchHash(approved))
                throw new OfflineRequestException(409, "توجد عمليات محلية خارج القرار المسترد. حُفظت جميع العمليات وتبقى الكتابة مقفلة للمراجعة.");
        }
        var connection = await replica.Connection(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);
        // The current snapshot is read inside the transaction, so the diff and the writes below
        // refer to the same state.
        var current = await replica.Snapshot(gym, ct, transaction);
        var localByKey = current.Rows.ToDictionary(FinancialReconciliation.Key);
        var desired = decision.Snapshot.Rows.ToDictionary(FinancialReconciliation.Key);
        var changes = new List<ReplicaRow>();
        // Local rows absent from the decision may be deleted only from
        // TenantMembershipAccessBranches. A row from any other table aborts the import before
        // anything is written.
        foreach (var row in current.Rows.Where(r => !desired.ContainsKey(FinancialReconciliation.Key(r))))
        {
            if (row.Table != "TenantMembershipAccessBranches") throw new OfflineRequestException(409, "توجد سجلات محلية غير ممثلة في قرار المنصة؛ لم تُحذف أي بيانات.");
            changes.Add(row with { Data = null, BeforeHash = row.Hash, Hash = null });
        }
        // For example, key A with local hash h1 and decision hash h2 becomes an update with
        // BeforeHash h1. Key B missing locally gets BeforeHash null. Rows with equal hashes are
        // skipped.
        foreach (var row in decision.Snapshot.Rows)
        {
            var existing = localByKey.GetValueOrDefault(FinancialReconciliation.Key(row));
            if (existing?.Hash != row.Hash) changes.Add(row with { BeforeHash = existing?.Hash });
        }
        if (changes.Count > 0) await replica.ApplyWhole(gym, installation, new(source.Id, changes), "cloud-reconciliation", ct, transaction);
        foreach (var batch in source.Batches)
        {
            // ON CONFLICT DO NOTHING makes a repeated import, such as one started by Resume,
            // harmless here.
            await using var ack = new NpgsqlCommand("INSERT INTO cloud.\"DesktopAcknowledgedBatches\"(\"GymId\",\"Id\") VALUES(@gym,@id) ON CONFLICT DO NOTHING", connection);
            ack.Parameters.AddWithValue("gym", gym); ack.Parameters.AddWithValue("id", batch.Id);
            await ack.ExecuteNonQueryAsync(ct);
        }
        // In one round trip this marks every unpushed, undiscarded local journal entry as pushed,
        // marks incoming batches up to the decision cursor as applied, and resolves all open
        // conflicts with the reconciliation id. It also moves both cloud cursors to the decision
        // cursor, completes the intent as Applied, and records the decision, keeping any existing
        // record.
        await using var finish = new NpgsqlCommand("UPDATE cloud.\"DesktopJournal\" SET \"PushedAt\"=now() WHERE \"GymId\"=@gym AND \"Origin\"='local' AND \"PushedAt\" IS NULL AND \"DiscardedAt\" IS NULL;" +
            "UPDATE cloud.\"DesktopIncomingBatches\" SET \"AppliedAt\"=now() WHERE \"GymId\"=@gym AND \"LastCursor\"<=@cursor;" +
            "UPDATE cloud.\"DesktopConflicts\" SET \"ResolvedAt\"=now(),\"Detail\"=\"Detail\"||jsonb_build_object('reconciliationId',@id::text,'resolution','approved-whole-device-reconciliation') WHERE \"GymId\"=@gym AND \"ResolvedAt\" IS NULL;" +
            "UPDATE cloud.\"DesktopReplicaConfig\" SET \"CloudCursor\"=@cursor,\"CloudFetchedCursor\"=@cursor,\"SnapshotImported\"=true WHERE \"GymId\"=@gym;" +
            "UPDATE cloud.\"DesktopReconciliationIntents\" SET \"CompletedAt\"=now(),\"Outcome\"='Applied' WHERE \"GymId\"=@gym AND \"Id\"=@id;" +
            "INSERT INTO cloud.\"DesktopReconciliationDecisions\"(\"GymId\",\"InstallationId\",\"Id\",\"Hash\",\"Decision\",\"Cursor\") VALUES(@gym,@installation,@id,@hash,@decision::jsonb,@cursor) ON CONFLICT DO NOTHING", connection);
        finish.Parameters.AddWithValue("gym", gym); finish.Parameters.AddWithValue("installation", installation); finish.Parameters.AddWithValue("id", source.Id); finish.Parameters.AddWithValue("cursor", decision.Snapshot.Cursor);
        finish.Parameters.AddWithValue("hash", FinancialReconciliation.Digest(decision.Approval));
        finish.Parameters.AddWithValue("decision", JsonSerializer.Serialize(decision, DesktopSyncService.Json));
        await finish.ExecuteNonQueryAsync(ct);
        // Nothing before this commit is final, so a failure leaves the intent open for Resume.
        // Clearing the EF change tracker afterwards stops later queries from reusing entities
        // loaded before the replacement.
        await transaction.CommitAsync(ct);
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Holds one deserialized draft row, compared field by field in Approve.
    /// </summary>
    sealed record Draft(ReconciliationSource Source, string LocalHash, string Revision);
}
