/*
 * Decides whether an unresolved desktop sync conflict can be settled by restoring the record's
 * prior journaled version, and then carries that out. Read loads the conflict's detail JSON and
 * rebuilds its batch. It then runs a chain of checks against the local row and DesktopJournal, and
 * the first failing check returns a preview with a reason and no sequence. Preview returns only
 * that result. AcceptPlatform reruns Read in a transaction under a per-gym lock, restores the
 * baseline row, discards the pending journal entry, and marks the conflict resolved.
 */
using System.Text.Json;
using CloudServer.Data;
using Npgsql;

namespace CloudServer.Desktop;

public sealed class DesktopConflictReview(CloudDb db, OfflineReplication replica)
{
    /// <summary>
    /// Per table, the only columns a revertible edit may change. UpdatedAt is included so a
    /// timestamp change alone does not block a revert. Tables not listed here are never revertible
    /// through this class.
    /// </summary>
    private static readonly Dictionary<string, string[]> EditableFields = new()
    {
        ["TenantGymMembers"] = ["FullName", "PhoneNumber", "Email", "Notes", "Gender", "BirthDate", "PhotoUrl", "UpdatedAt"],
        ["TenantTrainers"] = ["FullName", "Phone", "Specialty", "Notes", "UpdatedAt"],
        ["TenantLeads"] = ["FullName", "PhoneNumber", "Email", "Notes", "UpdatedAt"]
    };

    /// <summary>
    /// Sequence is set only on the accepting path: it is the journal sequence of the single local
    /// edit that AcceptPlatform discards.
    /// </summary>
    private sealed record Review(DesktopConflictPreview Preview, ReplicaBatch Batch, long? Sequence);

    public async Task<DesktopConflictPreview> Preview(Guid gym, long id, CancellationToken ct) => (await Read(gym, id, ct)).Preview;

    private async Task<Review> Read(Guid gym, long id, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        await using var cmd = new NpgsqlCommand("SELECT \"Detail\"::text FROM cloud.\"DesktopConflicts\" WHERE \"GymId\"=@gym AND \"Id\"=@id AND \"ResolvedAt\" IS NULL", c);
        cmd.Parameters.AddWithValue("gym", gym); cmd.Parameters.AddWithValue("id", id);
        // A missing or already resolved conflict gives a 404 rather than an empty preview.
        var detail = await cmd.ExecuteScalarAsync(ct) as string ?? throw new OfflineRequestException(404, "التعارض غير موجود أو عولج مسبقًا", "offline_request_rejected");
        using var d = JsonDocument.Parse(detail);
        var batch = d.RootElement.TryGetProperty("batch", out var bx) ? JsonSerializer.Deserialize<ReplicaBatch>(bx.GetRawText(), DesktopSyncService.Json) : null;
        if (d.RootElement.TryGetProperty("direction", out var direction) && direction.GetString() == "pull")
            return new(new(id, false, "تعارض وارد من المنصة؛ يحتاج مراجعة العمليات المرتبطة قبل استئناف المزامنة.", null, null, null, []), batch!, null);
        // A null batch also takes this branch, because null compared with 1 is unequal, so only a
        // single-row batch continues.
        if (batch?.Rows.Count != 1)
            return new(new(id, false, "هذه الدفعة تحتوي عمليات مترابطة. راجع ملف التعارض؛ لا يمكن استبدال حركة مالية أو مخزون من هنا.", null, null, null, []), batch!, null);

        var row = batch.Rows[0];
        var local = await replica.ReadRow(gym, row.Table, row.Key, ct);
        // Without a before-hash, new data and a local row, there is nothing to diff against or
        // restore.
        if (row.BeforeHash is null || row.Data is null || local is null)
            return new(new(id, false, "إضافة أو حذف سجل يحتاج مراجعة مستقلة؛ لا يمكن التراجع عنه كبيانات تعريفية.", local, null, null, []), batch, null);
        if (!EditableFields.TryGetValue(row.Table, out var allowed))
            return new(new(id, false, "هذا السجل غير متاح للمعالجة المباشرة. راجع العمليات المالية والحجوزات والصلاحيات في النظام.", local, null, null, []), batch, null);
        JsonElement? baseline = null;
        // The baseline is the newest journaled snapshot whose hash equals the row's hash before
        // the edit, meaning the version the edit started from.
        await using (var prior = new NpgsqlCommand("SELECT \"Data\"::text FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Table\"=@table AND \"Key\"=@key::jsonb AND \"Hash\"=@hash AND \"Data\" IS NOT NULL ORDER BY \"Sequence\" DESC LIMIT 1", c))
        {
            prior.Parameters.AddWithValue("gym", gym); prior.Parameters.AddWithValue("table", row.Table); prior.Parameters.AddWithValue("key", row.Key.GetRawText()); prior.Parameters.AddWithValue("hash", row.BeforeHash);
            if (await prior.ExecuteScalarAsync(ct) is string raw) baseline = JsonDocument.Parse(raw).RootElement.Clone();
        }
        if (baseline is null) return new(new(id, false, "لا توجد نسخة سابقة موثقة لهذا التعديل. احتفظ بملف المراجعة لمعالجته دون تخمين.", local, null, null, []), batch, null);
        var restore = new ReplicaRow(row.Table, row.Key, baseline, null, row.BeforeHash);
        // A field counts as changed when it is absent from the baseline or its raw JSON text
        // differs. For example, Data {FullName:A, Notes:x} against baseline {FullName:A, Notes:y}
        // gives [Notes].
        var changed = row.Data.Value.EnumerateObject().Where(p => !baseline.Value.TryGetProperty(p.Name, out var before) || p.Value.GetRawText() != before.GetRawText()).Select(p => p.Name).ToArray();
        // An empty diff, any field outside the table's allowed list, or a baseline already marked
        // deleted blocks the revert.
        if (changed.Length == 0 || changed.Any(f => !allowed.Contains(f)) || baseline.Value.GetProperty("IsDeleted").GetBoolean())
            return new(new(id, false, "يشمل التعديل حالة المشترك أو الفرع أو صلاحيات أو حقولًا مرتبطة بالعمليات؛ لا يمكن التراجع عنه من هنا.", local, restore, null, changed), batch, null);
        // The local row must still carry the hash the conflicting edit produced, otherwise later
        // local edits would be overwritten.
        if (local.Hash != row.Hash) return new(new(id, false, "تغير السجل محليًا بعد تسجيل التعارض. أعد مراجعة آخر التعديلات قبل اتخاذ القرار.", local, restore, null, changed), batch, null);
        if (!d.RootElement.TryGetProperty("localSequences", out var seqs) || seqs.GetArrayLength() != 1)
            return new(new(id, false, "لا يمكن مطابقة دفعة التعارض مع سجل العملية المحلي.", local, restore, null, changed), batch, null);
        var seq = seqs[0].GetInt64();
        // There must be exactly one unpushed, undiscarded local journal entry for this key, and it
        // must be the one recorded in the conflict. A chain of edits has to be reviewed together.
        await using (var j = new NpgsqlCommand("SELECT count(*),min(\"Sequence\") FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Table\"=@table AND \"Key\"=@key::jsonb AND \"Origin\"='local' AND \"PushedAt\" IS NULL AND \"DiscardedAt\" IS NULL", c))
        {
            j.Parameters.AddWithValue("gym", gym); j.Parameters.AddWithValue("table", row.Table); j.Parameters.AddWithValue("key", row.Key.GetRawText());
            await using var reader = await j.ExecuteReaderAsync(ct); await reader.ReadAsync(ct);
            if (reader.GetInt64(0) != 1 || reader.GetInt64(1) != seq) return new(new(id, false, "توجد سلسلة تعديلات محلية على السجل؛ يجب مراجعتها معًا.", local, restore, null, changed), batch, null);
        }
        // That entry must also match both batch hashes and be the only entry in its transaction,
        // so discarding it cannot split a multi-row operation. If no entry exists, no value comes
        // back, and that also fails the is-true test.
        await using (var j = new NpgsqlCommand("SELECT j.\"Hash\"=@hash AND j.\"BeforeHash\"=@before AND (SELECT count(*) FROM cloud.\"DesktopJournal\" t WHERE t.\"GymId\"=@gym AND t.\"Transaction\"=j.\"Transaction\")=1 FROM cloud.\"DesktopJournal\" j WHERE j.\"GymId\"=@gym AND j.\"Sequence\"=@sequence", c))
        {
            j.Parameters.AddWithValue("gym", gym); j.Parameters.AddWithValue("sequence", seq); j.Parameters.AddWithValue("hash", row.Hash); j.Parameters.AddWithValue("before", row.BeforeHash);
            if (await j.ExecuteScalarAsync(ct) is not true) return new(new(id, false, "دفعة المراجعة لا تطابق عملية منفردة موثقة.", local, restore, null, changed), batch, null);
        }
        return new(new(id, true, "يمكن التراجع عن هذا التعديل التعريفي المنفرد ثم استقبال نسخة المنصة. يبقى التعديل الأصلي محفوظًا في سجل المراجعة.", local, restore, null, changed), batch, seq);
    }

    public async Task AcceptPlatform(Guid gym, Guid installation, Guid actor, long id, DesktopConflictDecision decision, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // Transaction-scoped advisory lock keyed on a hash of the gym id. It is released on commit
        // or rollback and serializes this work with any code taking the same key.
        await using (var guard = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('desktop-journal:'||@gym::text,0))", c)) { guard.Parameters.AddWithValue("gym", gym); await guard.ExecuteNonQueryAsync(ct); }
        // The checks run again under the lock, so the decision reflects the journal as it is now.
        var review = await Read(gym, id, ct); var p = review.Preview;
        if (!p.CanAcceptPlatform) throw new OfflineRequestException(409, p.Reason, "offline_request_rejected");
        // Rejects a decision made against a local row that has changed since the comparison was
        // shown.
        if (decision.LocalHash != p.Local!.Hash) throw new OfflineRequestException(409, "تغير السجل منذ فتح المقارنة. أعد تحميل المراجعة.", "offline_request_rejected");
        var original = review.Batch.Rows[0];
        // BeforeHash is set to the current local hash so the restore applies over the row in its
        // present state.
        var restore = p.Baseline! with { BeforeHash = p.Local.Hash };
        await replica.Apply(gym, installation, new ReplicaBatch(Guid.NewGuid(), [restore]), "conflict-resolution", ct, tx, append: false, skipUnchanged: true);
        // Marks the reverted local entry as discarded and merges a resolution object into the
        // conflict detail. The object records the actor and the replaced, discarded and restored
        // hashes.
        await using (var resolve = new NpgsqlCommand("UPDATE cloud.\"DesktopJournal\" SET \"DiscardedAt\"=now() WHERE \"GymId\"=@gym AND \"Sequence\"=@sequence;UPDATE cloud.\"DesktopConflicts\" SET \"ResolvedAt\"=now(),\"Detail\"=\"Detail\"||jsonb_build_object('resolution',@resolution::jsonb) WHERE \"GymId\"=@gym AND \"Id\"=@id", c))
        {
            resolve.Parameters.AddWithValue("gym", gym); resolve.Parameters.AddWithValue("sequence", review.Sequence!.Value); resolve.Parameters.AddWithValue("id", id);
            resolve.Parameters.AddWithValue("resolution", JsonSerializer.Serialize(new { mode = "accept-platform", actor, replacedHash = decision.PlatformHash, discardedHash = original.Hash, restoredHash = restore.Hash, at = DateTime.UtcNow }, DesktopSyncService.Json));
            await resolve.ExecuteNonQueryAsync(ct);
        }
        // Clears entities tracked by db after the commit, so later reads go to the database
        // instead of stale tracked copies.
        await tx.CommitAsync(ct); db.ChangeTracker.Clear();
    }
}
