/*
 * Applies a whole replica batch from one installation as a single unit. It also rebuilds a row's
 * earlier state from the journal so a retry can use it. Batches of up to 256 rows go to Apply.
 * Larger batches are checked against an applied marker keyed by batch id and content hash, then
 * written in 256-row pages, validated and marked. A caller-supplied transaction is never committed
 * or disposed here.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CloudServer.Services;
using Npgsql;
using NpgsqlTypes;

namespace CloudServer.Desktop;

public sealed partial class OfflineReplication
{
    public async Task ApplyWhole(Guid gym, Guid installation, ReplicaBatch batch, string origin, CancellationToken ct, NpgsqlTransaction? transaction = null)
    {
        if (batch.Id == Guid.Empty || batch.Rows.Count == 0) throw new OfflineRequestException(400, "Invalid whole transaction", "offline_request_rejected");
        // A batch of 256 rows or fewer is passed to Apply as a complete transfer, without the
        // paging below.
        if (batch.Rows.Count <= 256) { await Apply(gym, installation, batch, origin, ct, transaction, transferComplete: true); return; }
        ReplicaTransfers.CheckBounds(batch.Rows);
        var conn = await Connection(ct);
        var owned = transaction == null ? await conn.BeginTransactionAsync(ct) : null;
        try {
            // SET LOCAL holds only for the current transaction, so lock waits in this transaction
            // give up after 250ms.
            await using (var lockTimeout = new NpgsqlCommand("SET LOCAL lock_timeout='250ms'", conn)) await lockTimeout.ExecuteNonQueryAsync(ct);
            await Lock(conn, gym, ct);
            var hash = ReplicaTransfers.BatchHash(batch);
            // If a batch with the same id and hash was already marked, nothing is written, and an
            // owned transaction still commits.
            if (await AppliedBefore(conn, gym, installation, batch.Id, hash, ct)) { if (owned != null) await owned.CommitAsync(ct); return; }
            var applyTransaction = transaction ?? owned!;
            // A 600-row batch becomes pages of 256, 256 and 88, all written under one transaction.
            foreach (var page in batch.Rows.Chunk(256)) await ApplyTransferRows(gym, installation, page.ToList(), origin, applyTransaction, ct);
            await ValidateAll(gym, ct);
            await MarkApplied(conn, gym, installation, batch.Id, hash, ct);
            if (owned != null) await owned.CommitAsync(ct);
        }
        finally { if (owned != null) await owned.DisposeAsync(); }
    }

    // A retry must never skip user rows merely because its idempotency marker is absent; it restores the original base.
    async Task<ReplicaRow?> RetryBase(Guid gym, ReplicaRow row, CancellationToken ct)
    {
        if (row.BeforeHash == null) return null;
        var conn = await Connection(ct);
        // Both new and previous journal bodies for the key are candidates. Only bodies whose
        // SHA-256 hex equals the before-hash count, and the highest Sequence wins.
        await using var cmd = new NpgsqlCommand("SELECT body::text FROM (SELECT \"Data\" AS body,\"Sequence\" FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Table\"=@table AND \"Key\"=@key::jsonb AND \"Hash\"=@hash AND \"Data\" IS NOT NULL UNION ALL SELECT \"BeforeData\",\"Sequence\" FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Table\"=@table AND \"Key\"=@key::jsonb AND \"BeforeHash\"=@hash AND \"BeforeData\" IS NOT NULL) v WHERE encode(sha256(convert_to(body::text,'UTF8')),'hex')=@hash ORDER BY \"Sequence\" DESC LIMIT 1", conn);
        cmd.Parameters.AddWithValue("gym", gym); cmd.Parameters.AddWithValue("table", row.Table); cmd.Parameters.AddWithValue("key", row.Key.GetRawText()); cmd.Parameters.AddWithValue("hash", row.BeforeHash!);
        // The matched body becomes Data, and its hash moves into Hash.
        return await cmd.ExecuteScalarAsync(ct) is string body ? row with { Data = Json(body), BeforeHash = null, Hash = row.BeforeHash } : null;
    }
}
