/*
 * Each transfer is kept as one row in cloud."DesktopTransfers" (its kind, its manifest as JSON and
 * whether it was applied) and one row per chunk in cloud."DesktopTransferChunks", and every query
 * here is keyed by gym, installation and transfer id. Downloads run CaptureSnapshot or
 * ChangesWindow, then Chunk for each index, then ReleaseChanges; uploads run Prepare, StoreChunk
 * for each index in any order, then FinalizePush. The kind "push" separates uploads from the
 * "snapshot" and "changes" transfers the cloud writes; Chunk, StoreChunk, FinalizePush and
 * ReleaseChanges refuse the wrong kind. A repeated step is answered from the stored row, because
 * inserts that find an existing row write nothing.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace CloudServer.Desktop;

/// <summary>
/// Large replicas move in chunks (<c>/cloud-api/offline/transfers</c>). The cloud captures the gym's snapshot, or a journal
/// transaction too large to send inline, as a transfer the device reads chunk by chunk and then releases; the device
/// uploads a large push the same way (prepare, chunks, finalize) and it is applied as one transaction. A chunk is the
/// rows as gzip'd JSON in Base64; the manifest names each chunk's SHA-256, and its root hash covers them in order.
/// </summary>
public sealed partial class ReplicaTransfers(OfflineReplication replica)
{
    /// <summary>
    /// A cloud-captured chunk holds at most 1000 rows, so 2,500 rows become chunks of 1000, 1000
    /// and 500 indexed 0 to 2; an uploaded manifest may list at most 10,000 chunks of at most 16
    /// MiB compressed each, and any chunk may inflate to at most 64 MiB of JSON.
    /// </summary>
    const int ChunkRows = 1000, MaxChunks = 10_000, MaxChunkBytes = 16 << 20, MaxUnpackedBytes = 64 << 20;

    /// <summary>
    /// Kind is "snapshot", "changes" or "push"; within this class only FinalizePush marks a
    /// transfer Completed.
    /// </summary>
    sealed record Stored(string Kind, ReplicaTransferManifest Manifest, bool Completed);

    /// <summary>
    /// Every refusal carries the same error code, so only the status and the message tell refusals
    /// apart.
    /// </summary>
    static OfflineRequestException Refuse(int status, string message) => new(status, message, "offline_request_rejected");
    /// <summary>
    /// Upper-case hexadecimal SHA-256 is always 64 characters, which is the length Prepare demands
    /// of every hash in a manifest.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Chunk hashes are joined with newlines in the given order and the UTF-8 text is hashed, so
    /// reordering, dropping or replacing a chunk changes the root; a transfer with no chunks gets
    /// the hash of the empty text.
    /// </summary>
    public static string RootHash(IEnumerable<ReplicaChunkInfo> chunks) => Hash(Encoding.UTF8.GetBytes(string.Join("\n", chunks.Select(c => c.Hash))));

    /// <summary>One chunk of rows: its payload and its line in the manifest.</summary>
    public static (ReplicaTransferChunk Chunk, ReplicaChunkInfo Info) Pack(int index, IReadOnlyCollection<ReplicaRow> rows)
    {
        // The GZipStream leaves the buffer open, and the inner using must close first so the gzip
        // trailer is written before ToArray reads the bytes.
        using var buffer = new MemoryStream();
        using (var zip = new GZipStream(buffer, CompressionLevel.Optimal, true)) JsonSerializer.Serialize(zip, rows, DesktopSyncService.Json);
        var bytes = buffer.ToArray();
        // Payload and manifest line both carry the hash of the compressed bytes, not of the Base64
        // text, which is what StoreChunk recomputes after decoding.
        return (new(index, Convert.ToBase64String(bytes), Hash(bytes)), new(index, rows.Count, bytes.Length, Hash(bytes)));
    }

    /// <summary>
    /// Inflates in 80 KiB reads and refuses with 413 as soon as the JSON would pass 64 MiB, before
    /// that read is kept, so a small compressed chunk cannot grow past the limit in memory; a JSON
    /// null body is treated as malformed.
    /// </summary>
    static List<ReplicaRow> Unpack(byte[] bytes)
    {
        using var zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var json = new MemoryStream();
        var buffer = new byte[81920]; int read;
        while ((read = zip.Read(buffer)) > 0)
        {
            if (json.Length + read > MaxUnpackedBytes) throw Refuse(413, "جزء النقل يتجاوز الحجم المسموح");
            json.Write(buffer, 0, read);
        }
        return JsonSerializer.Deserialize<List<ReplicaRow>>(json.ToArray(), DesktopSyncService.Json) ?? throw new JsonException();
    }

    /// <summary>The gym's whole replica captured once under the device's transfer id; a repeated call returns the same manifest.</summary>
    public async Task<ReplicaTransferManifest> CaptureSnapshot(Guid gym, Guid installation, Guid id, CancellationToken ct)
    {
        if (id == Guid.Empty) throw Refuse(400, "معرّف النقل غير صالح");
        // When the id already names a snapshot transfer, its stored manifest is returned and no
        // new snapshot is taken, so a retry reads the replica as it stood at the first call; an id
        // used for another kind gets 409.
        if (await Load(gym, installation, id, ct) is { } stored)
            return stored.Kind == "snapshot" ? stored.Manifest : throw Refuse(409, "معرّف النقل مستخدم لغرض آخر");
        var snapshot = await replica.Snapshot(gym, ct);
        return await Capture(gym, installation, id, "snapshot", snapshot.Cursor, snapshot.Rows, ct);
    }

    /// <summary>The journal after <paramref name="since"/>, one entry a transaction: small ones inline, large ones as a "changes" transfer.</summary>
    public async Task<List<ReplicaTransferIncoming>> ChangesWindow(Guid gym, Guid installation, long since, CancellationToken ct)
    {
        var result = new List<ReplicaTransferIncoming>();
        // Journal entries are grouped by transaction in order of first appearance, so each
        // transaction becomes one incoming entry however many rows it touched.
        foreach (var change in (await replica.Changes(gym, since, ct)).GroupBy(c => c.Transaction))
        {
            var id = DesktopSyncQueue.IncomingId(change.Key, installation);
            var batch = new ReplicaBatch(id, change.Select(c => c.Row).ToList());
            // The lowest and highest cursor of the transaction; the highest also becomes the
            // manifest's cursor.
            var (first, last) = (change.Min(c => c.Cursor), change.Max(c => c.Cursor));
            // Up to 1000 rows go inline as a manifest with no chunks; a larger transaction, say
            // 2,400 rows, reuses an existing "changes" transfer under that id or is captured into
            // three chunks.
            var manifest = batch.Rows.Count <= ChunkRows
                ? new ReplicaTransferManifest(id, "changes", id, BatchHash(batch), last, batch.Rows.Count, [], RootHash([]))
                : await Load(gym, installation, id, ct) is { Kind: "changes" } stored ? stored.Manifest
                : await Capture(gym, installation, id, "changes", last, batch.Rows, ct);
            // The batch is attached exactly when the manifest lists no chunks, so a chunked
            // transaction must be fetched through Chunk.
            result.Add(new(change.Key, change.First().Origin, first, last, manifest, manifest.Chunks.Count == 0 ? batch : null));
        }
        return result;
    }

    /// <summary>
    /// Packs every chunk before touching the database, then writes the manifest row and chunk rows
    /// on the connection holding tx so they commit together; if Insert finds the id taken, nothing
    /// is written and the stored manifest is returned instead.
    /// </summary>
    async Task<ReplicaTransferManifest> Capture(Guid gym, Guid installation, Guid id, string kind, long cursor, List<ReplicaRow> rows, CancellationToken ct)
    {
        // An empty row list yields no chunks and an empty manifest list.
        var chunks = rows.Chunk(ChunkRows).Select((page, index) => Pack(index, page)).ToList();
        var infos = chunks.Select(c => c.Info).ToList();
        // The batch hash is taken over the whole row list, not per chunk.
        var manifest = new ReplicaTransferManifest(id, kind, id, BatchHash(new ReplicaBatch(id, rows)), cursor, rows.Count, infos, RootHash(infos));
        var c = await replica.Connection(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        if (!await Insert(c, gym, installation, manifest, ct))
        {
            await tx.RollbackAsync(ct);
            return (await Load(gym, installation, id, ct))!.Manifest;
        }
        foreach (var (chunk, _) in chunks) await Save(c, gym, installation, id, chunk, ct);
        await tx.CommitAsync(ct);
        return manifest;
    }

    /// <summary>Opens an upload: the manifest is checked and kept; preparing it again answers where the upload stands.</summary>
    public async Task<ReplicaTransferState> Prepare(Guid gym, Guid installation, ReplicaTransferManifest manifest, CancellationToken ct)
    {
        // A manifest of Rows 2500 with chunks indexed 0, 1, 2 holding 1000, 1000 and 500 rows,
        // each 1 byte to 16 MiB with a 64-character hash, plus a 64-character batch hash and the
        // recomputed root, passes; a gap in indices, a row sum other than 2500 or another root
        // gets 400.
        if (manifest.Id == Guid.Empty || manifest.BatchId == Guid.Empty || manifest.Chunks is not { Count: > 0 and <= MaxChunks } || manifest.Rows is < 1 or > MaxRows
            || manifest.Chunks.Select((c, i) => c.Index != i || c.Rows < 1 || c.Bytes is < 1 or > MaxChunkBytes || c.Hash?.Length != 64).Any(bad => bad)
            || manifest.Chunks.Sum(c => (long)c.Rows) != manifest.Rows || manifest.BatchHash?.Length != 64 || manifest.RootHash != RootHash(manifest.Chunks))
            throw Refuse(400, "بيان النقل غير صالح أو يتجاوز الحد المسموح");
        // When the id exists, the call succeeds only if the stored manifest serializes to exactly
        // the same JSON, so a retried Prepare gets the current state and a different manifest
        // under a taken id gets 409.
        if (!await Insert(await replica.Connection(ct), gym, installation, manifest, ct)
            && (await Load(gym, installation, manifest.Id, ct) is not { } stored || JsonSerializer.Serialize(stored.Manifest, DesktopSyncService.Json) != JsonSerializer.Serialize(manifest, DesktopSyncService.Json)))
            throw Refuse(409, "معرّف النقل مستخدم لبيان آخر");
        // The state lists the chunk indices already held, which is what a resuming upload needs to
        // know which chunks remain.
        return (await State(gym, installation, manifest.Id, ct))!;
    }

    /// <summary>The transfer's manifest, the chunks held so far, and whether it was applied; null when the installation has no such transfer.</summary>
    public async Task<ReplicaTransferState?> State(Guid gym, Guid installation, Guid id, CancellationToken ct)
    {
        if (await Load(gym, installation, id, ct) is not { } stored) return null;
        // A completed push has its chunk rows deleted, so it reports every manifest index as
        // received instead of reading the table.
        if (stored.Completed) return new(stored.Manifest, stored.Manifest.Chunks.Select(c => c.Index).ToList(), true);
        await using var q = Command(await replica.Connection(ct), "SELECT \"Index\" FROM cloud.\"DesktopTransferChunks\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"TransferId\"=@id ORDER BY \"Index\"", gym, installation, id);
        var received = new List<int>();
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) received.Add(r.GetInt32(0));
        return new(stored.Manifest, received, false);
    }

    /// <summary>One chunk of a snapshot or changes transfer the cloud captured for this installation.</summary>
    public async Task<ReplicaTransferChunk> Chunk(Guid gym, Guid installation, Guid id, int index, CancellationToken ct)
    {
        // The join excludes push transfers, so uploaded chunks cannot be read back here; an
        // unknown transfer and a missing index both give 404.
        await using var q = Command(await replica.Connection(ct), "SELECT c.\"Payload\",c.\"Hash\" FROM cloud.\"DesktopTransferChunks\" c JOIN cloud.\"DesktopTransfers\" t ON t.\"GymId\"=c.\"GymId\" AND t.\"InstallationId\"=c.\"InstallationId\" AND t.\"Id\"=c.\"TransferId\" WHERE c.\"GymId\"=@gym AND c.\"InstallationId\"=@installation AND c.\"TransferId\"=@id AND c.\"Index\"=@index AND t.\"Kind\"<>'push'", gym, installation, id);
        q.Parameters.AddWithValue("index", index);
        await using var r = await q.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? new(index, r.GetString(0), r.GetString(1)) : throw Refuse(404, "جزء النقل غير موجود");
    }

    /// <summary>Keeps one uploaded chunk once its size, hash and row count match the manifest; a repeat is accepted.</summary>
    public async Task StoreChunk(Guid gym, Guid installation, Guid id, ReplicaTransferChunk chunk, CancellationToken ct)
    {
        var stored = await Load(gym, installation, id, ct) ?? throw Refuse(404, "نقل غير موجود");
        if (stored.Kind != "push") throw Refuse(400, "لا تُرفع أجزاء إلى نقل من المنصة");
        // A chunk arriving after the push was applied is accepted and ignored.
        if (stored.Completed) return;
        if (chunk.Index < 0 || chunk.Index >= stored.Manifest.Chunks.Count) throw Refuse(400, "رقم جزء النقل غير صالح");
        var info = stored.Manifest.Chunks[chunk.Index];
        byte[] bytes;
        // A null payload decodes to no bytes, which then fails the size check, since every
        // manifest chunk has at least one byte.
        try { bytes = Convert.FromBase64String(chunk.Payload ?? ""); } catch (FormatException) { throw Refuse(400, "محتوى جزء النقل غير صحيح"); }
        // Size, recomputed hash and the chunk's own stated hash must all equal the manifest line.
        if (bytes.Length != info.Bytes || Hash(bytes) != info.Hash || chunk.Hash != info.Hash) throw Refuse(400, "بصمة جزء النقل لا تطابق البيان");
        // Unpacking also enforces the 64 MiB limit and that the payload is gzip'd JSON rows before
        // the count is compared.
        if (Unpack(bytes).Count != info.Rows) throw Refuse(400, "عدد سجلات الجزء لا يطابق البيان");
        // The Base64 text is stored as received; a repeat of an index already held is skipped by
        // the insert, keeping the first copy.
        await Save(await replica.Connection(ct), gym, installation, id, chunk, ct);
    }

    /// <summary>Joins the chunks into the pushed transaction and applies it (whole: checked over the entire gym); returns its batch id.</summary>
    public async Task<Guid> FinalizePush(Guid gym, Guid installation, Guid id, CancellationToken ct, bool whole = false)
    {
        var stored = await Load(gym, installation, id, ct) ?? throw Refuse(404, "نقل غير موجود");
        if (stored.Kind != "push") throw Refuse(400, "لا يُنهى إلا نقل رفع");
        // A finalize repeated after the apply returns the batch id without applying again.
        if (stored.Completed) return stored.Manifest.BatchId;
        var c = await replica.Connection(ct);
        var rows = new List<ReplicaRow>(); var chunks = 0;
        // Payloads are read in index order so the rows rejoin in the order they were split.
        await using (var q = Command(c, "SELECT \"Payload\" FROM cloud.\"DesktopTransferChunks\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"TransferId\"=@id ORDER BY \"Index\"", gym, installation, id))
        await using (var r = await q.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) { rows.AddRange(Unpack(Convert.FromBase64String(r.GetString(0)))); chunks++; }
        // Compares the number of stored chunk rows with the manifest; a shortfall is 409 so the
        // device can check State and send the rest.
        if (chunks != stored.Manifest.Chunks.Count) throw Refuse(409, "لم تصل كل أجزاء النقل بعد؛ أكمل رفع الأجزاء الناقصة");
        var batch = new ReplicaBatch(stored.Manifest.BatchId, rows);
        // Row count and batch hash are recomputed over the rejoined rows, so chunks that each
        // matched their line but assemble differently are refused.
        if (rows.Count != stored.Manifest.Rows || BatchHash(batch) != stored.Manifest.BatchHash) throw Refuse(409, "المعاملة المجمعة لا تطابق بيان النقل");
        // The receipts of new payments must lie in this installation's reserved ranges, as for a push.
        foreach (var row in batch.Rows.Where(r => r.Table == "TenantPayments" && r.Data is not null && r.BeforeHash is null))
        {
            // A new payment row (data present, no before-hash) with receipt 1500 passes when one
            // of this installation's reservations runs from 1000 to 2000, both ends inclusive.
            await using var q = Command(c, "SELECT EXISTS(SELECT 1 FROM cloud.\"DesktopReceiptReservations\" WHERE \"InstallationId\"=@installation AND \"Start\"<=@receipt AND \"End\">=@receipt)", gym, installation, id);
            q.Parameters.AddWithValue("receipt", row.Data!.Value.GetProperty("ReceiptNumber").GetInt64());
            if (await q.ExecuteScalarAsync(ct) is not true) throw Refuse(403, "Receipt number is outside the installation reservation");
        }
        // Apply, marking completed and deleting the chunks share tx; if the apply throws, tx is
        // disposed uncommitted, the chunks stay and the transfer stays open, so finalize can be
        // retried.
        await using var tx = await c.BeginTransactionAsync(ct);
        // Both paths get the key text "installation:batch id".
        if (whole) await replica.ApplyWhole(gym, installation, batch, $"{installation}:{batch.Id}", ct, tx);
        else await replica.Apply(gym, installation, batch, $"{installation}:{batch.Id}", ct, tx, false, true);
        await using (var done = Command(c, "UPDATE cloud.\"DesktopTransfers\" SET \"CompletedAt\"=now() WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id;DELETE FROM cloud.\"DesktopTransferChunks\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"TransferId\"=@id", gym, installation, id))
            await done.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        return batch.Id;
    }

    /// <summary>The device holds a snapshot or changes transfer: the cloud lets it go.</summary>
    public async Task ReleaseChanges(Guid gym, Guid installation, Guid id, CancellationToken ct)
    {
        // Release deletes the chunks and then the transfer row, after which State returns null and
        // the same id can be captured anew.
        var stored = await Load(gym, installation, id, ct) ?? throw Refuse(404, "نقل غير موجود");
        if (stored.Kind == "push") throw Refuse(400, "نقل الرفع يُستكمل بالإنهاء");
        await using var q = Command(await replica.Connection(ct), "DELETE FROM cloud.\"DesktopTransferChunks\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"TransferId\"=@id;DELETE FROM cloud.\"DesktopTransfers\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", gym, installation, id);
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Binds gym, installation and id to every command, whether or not its SQL uses all three.
    /// </summary>
    static NpgsqlCommand Command(NpgsqlConnection c, string sql, Guid gym, Guid installation, Guid id)
    {
        var q = new NpgsqlCommand(sql, c);
        q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("installation", installation); q.Parameters.AddWithValue("id", id);
        return q;
    }

    async Task<Stored?> Load(Guid gym, Guid installation, Guid id, CancellationToken ct)
    {
        // The jsonb manifest is read back as text, and Completed is true once CompletedAt is set.
        await using var q = Command(await replica.Connection(ct), "SELECT \"Kind\",\"Manifest\"::text,\"CompletedAt\" IS NOT NULL FROM cloud.\"DesktopTransfers\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", gym, installation, id);
        await using var r = await q.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? new(r.GetString(0), JsonSerializer.Deserialize<ReplicaTransferManifest>(r.GetString(1), DesktopSyncService.Json)!, r.GetBoolean(2)) : null;
    }

    static async Task<bool> Insert(NpgsqlConnection c, Guid gym, Guid installation, ReplicaTransferManifest manifest, CancellationToken ct)
    {
        // RETURNING 1 yields a row only for a new insert; on conflict the scalar is null, which is
        // how Capture and Prepare tell a new transfer from a repeat.
        await using var q = Command(c, "INSERT INTO cloud.\"DesktopTransfers\"(\"GymId\",\"InstallationId\",\"Id\",\"Kind\",\"Manifest\") VALUES(@gym,@installation,@id,@kind,@manifest::jsonb) ON CONFLICT DO NOTHING RETURNING 1", gym, installation, manifest.Id);
        q.Parameters.AddWithValue("kind", manifest.Kind); q.Parameters.AddWithValue("manifest", JsonSerializer.Serialize(manifest, DesktopSyncService.Json));
        return await q.ExecuteScalarAsync(ct) is not null;
    }

    static async Task Save(NpgsqlConnection c, Guid gym, Guid installation, Guid id, ReplicaTransferChunk chunk, CancellationToken ct)
    {
        // On conflict the chunk already stored is kept and this one dropped.
        await using var q = Command(c, "INSERT INTO cloud.\"DesktopTransferChunks\"(\"GymId\",\"InstallationId\",\"TransferId\",\"Index\",\"Payload\",\"Hash\") VALUES(@gym,@installation,@id,@index,@payload,@hash) ON CONFLICT DO NOTHING", gym, installation, id);
        q.Parameters.AddWithValue("index", chunk.Index); q.Parameters.AddWithValue("payload", chunk.Payload); q.Parameters.AddWithValue("hash", chunk.Hash);
        await q.ExecuteNonQueryAsync(ct);
    }
}
