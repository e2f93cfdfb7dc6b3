/*
 * Stores and reads one gym's desktop sync queue in PostgreSQL, using connections from the injected
 * OfflineReplication. Incoming replica changes are grouped by transaction into batches with
 * deterministic ids and inserted idempotently. The fetched cursor advances in the same
 * transaction, so it moves only when every batch in the call was stored. Unapplied batches are
 * read back in cursor order with a flag for open conflicts. Local journal rows awaiting push are
 * listed, and batch rows are matched with the data they expect to replace. Both store methods take
 * a per-gym advisory lock inside their transaction, which serialises concurrent writers for that
 * gym.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace CloudServer.Desktop;

public sealed class DesktopSyncQueue(OfflineReplication replica)
{
    /// <summary>
    /// One stored batch not yet applied; Conflicted is true when a DesktopConflicts row for this
    /// batch has a null ResolvedAt.
    /// </summary>
    public sealed record Incoming(Guid Id, string Origin, long FirstCursor, long LastCursor, ReplicaBatch Batch, bool Conflicted);

    /// <summary>
    /// The same transaction and installation always hash to the same Guid, so a resent transaction
    /// reaches the ON CONFLICT path instead of adding a row; the same transaction from another
    /// installation gets a different id.
    /// </summary>
    public static Guid IncomingId(string transaction, Guid installation)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes("cloud:" + transaction + ":" + installation))[..16]);

    private static async Task JournalLock(NpgsqlConnection c, Guid gym, CancellationToken ct)
    {
        // The lock is transaction-scoped and is released at commit or rollback, so callers must
        // begin a transaction first, as both store methods do.
        await using var command = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('desktop-journal:'||@gym::text,0))", c);
        command.Parameters.AddWithValue("gym", gym);
        await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<long> FetchCursor(Guid gym, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        // A null fetched cursor falls back to CloudCursor. For example, CloudCursor 10 and
        // CloudFetchedCursor 15 give 15, and 10 with null gives 10.
        await using var command = new NpgsqlCommand("SELECT GREATEST(\"CloudCursor\",COALESCE(\"CloudFetchedCursor\",\"CloudCursor\")) FROM cloud.\"DesktopReplicaConfig\" WHERE \"GymId\"=@gym", c);
        command.Parameters.AddWithValue("gym", gym);
        // If the gym has no config row, the scalar is null and unboxing it to long throws.
        return (long)(await command.ExecuteScalarAsync(ct))!;
    }

    public async Task StoreIncoming(Guid gym, Guid installation, List<ReplicaChange> changes, CancellationToken ct)
    {
        // Empty input returns before any transaction is opened, and the cursor is left unchanged.
        if (changes.Count == 0) return;
        var c = await replica.Connection(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        await JournalLock(c, gym, ct);
        foreach (var g in changes.GroupBy(x => x.Transaction))
        {
            // Throwing here leaves the transaction uncommitted, and disposal rolls it back,
            // including groups already inserted in this call.
            if (g.Select(x => x.Origin).Distinct().Count() != 1)
                throw new OfflineRequestException(409, "معاملة المزامنة الواردة لها أكثر من مصدر؛ حُفظ المؤشر السابق.", "offline_request_rejected");
            var batch = new ReplicaBatch(IncomingId(g.Key, installation), g.Select(x => x.Row).ToList());
            // DO UPDATE rewrites the existing value so that RETURNING yields the Id for an
            // identical resend; DO NOTHING would return no row. The WHERE clause blocks the update
            // when the content, origin or cursors differ.
            await using (var insert = new NpgsqlCommand("""
INSERT INTO cloud."DesktopIncomingBatches" AS existing("GymId","Id","Origin","FirstCursor","LastCursor","Batch")
VALUES (@gym,@id,@origin,@first,@last,@batch::jsonb)
ON CONFLICT("GymId","Id") DO UPDATE SET "Batch"=existing."Batch"
WHERE existing."Batch"=@batch::jsonb AND existing."Origin"=@origin
  AND existing."FirstCursor"=@first AND existing."LastCursor"=@last
RETURNING "Id"
""", c))
            {
                insert.Parameters.AddWithValue("gym", gym);
                insert.Parameters.AddWithValue("id", batch.Id);
                insert.Parameters.AddWithValue("origin", g.First().Origin);
                // A group with cursors 7, 9 and 8 is stored with FirstCursor 7 and LastCursor 9.
                insert.Parameters.AddWithValue("first", g.Min(x => x.Cursor));
                insert.Parameters.AddWithValue("last", g.Max(x => x.Cursor));
                insert.Parameters.AddWithValue("batch", JsonSerializer.Serialize(batch, DesktopSyncService.Json));
                // A null result means a row with this id already exists with different content,
                // and the transaction is abandoned.
                if (await insert.ExecuteScalarAsync(ct) == null)
                    throw new OfflineRequestException(409, "تغير محتوى معاملة واردة محفوظة. لم يُستبدل الطابور أو يتقدم المؤشر.", "offline_request_rejected");
            }
        }
        // GREATEST keeps the cursor from moving backwards. A stored cursor of 20 with an incoming
        // max of 15 stays 20, while null with CloudCursor 10 and an incoming max of 15 becomes 15.
        await using (var cursor = new NpgsqlCommand("UPDATE cloud.\"DesktopReplicaConfig\" SET \"CloudFetchedCursor\"=GREATEST(COALESCE(\"CloudFetchedCursor\",\"CloudCursor\"),@cursor) WHERE \"GymId\"=@gym", c))
        {
            cursor.Parameters.AddWithValue("gym", gym);
            // The maximum is taken over all changes in the call, not per group.
            cursor.Parameters.AddWithValue("cursor", changes.Max(x => x.Cursor));
            await cursor.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task<List<Incoming>> IncomingBatches(Guid gym, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        // Ordering by FirstCursor returns batches in the order their changes came from the cloud.
        await using var query = new NpgsqlCommand("""
SELECT b."Id",b."Origin",b."FirstCursor",b."LastCursor",b."Batch"::text,EXISTS(SELECT 1 FROM cloud."DesktopConflicts" d WHERE d."GymId"=b."GymId" AND d."BatchId"=b."Id" AND d."ResolvedAt" IS NULL)
FROM cloud."DesktopIncomingBatches" b WHERE b."GymId"=@gym AND b."AppliedAt" IS NULL ORDER BY b."FirstCursor"
""", c);
        query.Parameters.AddWithValue("gym", gym);
        var result = new List<Incoming>();
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(new(reader.GetGuid(0), reader.GetString(1), reader.GetInt64(2), reader.GetInt64(3),
                JsonSerializer.Deserialize<ReplicaBatch>(reader.GetString(4), DesktopSyncService.Json)!, reader.GetBoolean(5)));
        return result;
    }

    /// <summary>
    /// Follows the same insert-then-advance steps as StoreIncoming for one batch, but the id comes
    /// from the batch as given and both cursors come from the entry.
    /// </summary>
    public async Task StoreTransferIncoming(Guid gym, ReplicaTransferIncoming entry, ReplicaBatch batch, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        await JournalLock(c, gym, ct);
        await using (var q = new NpgsqlCommand("""
INSERT INTO cloud."DesktopIncomingBatches" AS prior("GymId","Id","Origin","FirstCursor","LastCursor","Batch") VALUES(@gym,@id,@origin,@first,@last,@batch::jsonb)
ON CONFLICT("GymId","Id") DO UPDATE SET "Batch"=prior."Batch" WHERE prior."Batch"=@batch::jsonb AND prior."Origin"=@origin AND prior."FirstCursor"=@first AND prior."LastCursor"=@last
RETURNING "Id"
""", c))
        {
            q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("id", batch.Id); q.Parameters.AddWithValue("origin", entry.Origin);
            q.Parameters.AddWithValue("first", entry.FirstCursor); q.Parameters.AddWithValue("last", entry.LastCursor);
            q.Parameters.AddWithValue("batch", JsonSerializer.Serialize(batch, DesktopSyncService.Json));
            if (await q.ExecuteScalarAsync(ct) == null)
                throw new OfflineRequestException(409, "معاملة واردة محفوظة بمحتوى مختلف؛ لم تُستبدل", "offline_request_rejected");
        }
        await using (var q = new NpgsqlCommand("UPDATE cloud.\"DesktopReplicaConfig\" SET \"CloudFetchedCursor\"=GREATEST(COALESCE(\"CloudFetchedCursor\",\"CloudCursor\"),@cursor) WHERE \"GymId\"=@gym", c))
        { q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("cursor", entry.LastCursor); await q.ExecuteNonQueryAsync(ct); }
        await tx.CommitAsync(ct);
    }

    public async Task<List<ReplicaChange>> Pending(Guid gym, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        // Only local, unpushed and undiscarded journal rows are returned, in Sequence order, and
        // each is tagged with origin "local".
        await using var query = new NpgsqlCommand("SELECT \"Sequence\",\"Transaction\"::text,\"Table\",\"Key\"::text,\"Data\"::text,\"BeforeHash\",\"Hash\" FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Origin\"='local' AND \"PushedAt\" IS NULL AND \"DiscardedAt\" IS NULL ORDER BY \"Sequence\"", c);
        query.Parameters.AddWithValue("gym", gym);
        var result = new List<ReplicaChange>();
        await using var reader = await query.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(new(reader.GetInt64(0), reader.GetString(1), "local", new ReplicaRow(reader.GetString(2), Json(reader.GetString(3)),
                reader.IsDBNull(4) ? null : Json(reader.GetString(4)), reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6))));
        return result;
    }

    /// <summary>
    /// Clone copies the root element so that it stays usable after the JsonDocument is disposed.
    /// </summary>
    private static JsonElement Json(string text) { using var d = JsonDocument.Parse(text); return d.RootElement.Clone(); }

    public async Task<ReplicaDependencies> Dependencies(Guid gym, ReplicaBatch batch, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        var result = new ReplicaDependencies();
        // Maps each hash produced by a row of this batch to that row's data, taking the first row
        // when hashes repeat; a later row can therefore satisfy an earlier row's BeforeHash.
        var within = batch.Rows.Where(r => r.Hash != null && r.Data.HasValue).GroupBy(r => r.Hash!).ToDictionary(g => g.Key, g => g.First().Data!.Value);
        foreach (var row in batch.Rows)
        {
            JsonElement? before = null;
            // Sources are tried in order: a row in the same batch, then the replica's before-row
            // lookup, then the current row, which counts only if its hash equals BeforeHash.
            if (row.BeforeHash != null)
            {
                if (within.TryGetValue(row.BeforeHash, out var local))
                    before = local;
                else if (await replica.BeforeRow(gym, row, ct) is { } journal)
                    before = journal.Data;
                else if (await replica.ReadRow(gym, row.Table, row.Key, ct) is { } current && current.Hash == row.BeforeHash)
                    before = current.Data;
            }
            // A row is flagged as missing only when it names a BeforeHash and none of the three
            // sources supplied data; rows with no BeforeHash get null and no flag.
            result.Add(row, before, row.BeforeHash != null && before == null);
        }
        return result;
    }

    public async Task<bool> IsAcknowledged(Guid gym, Guid installation, string origin, CancellationToken ct)
    {
        // An origin equal to the installation id itself counts as acknowledged without a query.
        if (origin == installation.ToString()) return true;
        // An origin of the form "installation:batchGuid" is split at the first colon, since a
        // Guid's text has none. The part after the colon must parse as a Guid and then be found in
        // DesktopAcknowledgedBatches.
        if (!origin.StartsWith(installation + ":", StringComparison.Ordinal) ||
            !Guid.TryParse(origin[(origin.IndexOf(':') + 1)..], out var id))
            return false;
        var c = await replica.Connection(ct);
        await using var query = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"DesktopAcknowledgedBatches\" WHERE \"GymId\"=@gym AND \"Id\"=@id)", c);
        query.Parameters.AddWithValue("gym", gym); query.Parameters.AddWithValue("id", id);
        return (bool)(await query.ExecuteScalarAsync(ct))!;
    }

    public async Task SaveConflict(Guid gym, Guid id, object detail, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        // On a BatchId clash, the existing conflict is reopened by clearing ResolvedAt, and its
        // stored Detail and GymId are kept.
        await using var save = new NpgsqlCommand("INSERT INTO cloud.\"DesktopConflicts\"(\"GymId\",\"BatchId\",\"Detail\") VALUES (@gym,@id,@detail::jsonb) ON CONFLICT(\"BatchId\") DO UPDATE SET \"ResolvedAt\"=NULL", c);
        save.Parameters.AddWithValue("gym", gym); save.Parameters.AddWithValue("id", id);
        save.Parameters.AddWithValue("detail", JsonSerializer.Serialize(detail, DesktopSyncService.Json));
        await save.ExecuteNonQueryAsync(ct);
    }
}
