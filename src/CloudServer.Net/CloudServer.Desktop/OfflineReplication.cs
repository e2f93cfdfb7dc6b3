/*
 * Builds one gym's replica snapshot: after taking a lock, it reads each table in Specs filtered to
 * the gym, keeping every row's key columns, full JSON and a SHA-256 hex hash, then pairs the rows
 * with the gym's highest journal sequence.
 */
using Npgsql;
namespace CloudServer.Desktop;
public sealed partial class OfflineReplication
{
    public async Task<ReplicaSnapshot> Export(Guid gym, NpgsqlTransaction? existingTransaction = null, CancellationToken ct = default)
    {
        var conn = await Connection(ct);
        var ownsTx = existingTransaction is null;
        // A transaction is begun and committed here only when the caller passes none, so tx stays
        // null and the caller commits otherwise.
        await using var tx = ownsTx ? await conn.BeginTransactionAsync(ct) : null;
        await Lock(conn, gym, ct);
        var rows = new List<ReplicaRow>();
        foreach (var t in Specs)
        {
            // Ordering by the key columns makes the export order repeatable, and the hash covers
            // the row's jsonb text encoded as UTF-8.
            await using var q = new NpgsqlCommand($"SELECT jsonb_build_object({string.Join(',', t.Keys.Select(k => $"'{k}',t.{Q(k)}"))})::text,to_jsonb(t)::text,encode(sha256(convert_to(to_jsonb(t)::text,'UTF8')),'hex') FROM cloud.{Q(t.Name)} t WHERE {Scope(t, "t")} ORDER BY {string.Join(',', t.Keys.Select(k => "t." + Q(k)))}", conn);
            q.Parameters.AddWithValue("gym", gym);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add(new ReplicaRow(t.Name, Json(r.GetString(0)), Json(r.GetString(1)), null, r.GetString(2)));
        }
        await using var seqa = new NpgsqlCommand("SELECT COALESCE(max(\"Sequence\"),0) FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym", conn);
        seqa.Parameters.AddWithValue("gym", gym);
        // COALESCE yields 0 when the gym has no journal entries.
        var seq = (long)(await seqa.ExecuteScalarAsync(ct))!;
        if (tx is not null) await tx.CommitAsync(ct);
        return new(seq, rows);
    }
}
