/*
 * Keeps a PostgreSQL change journal that desktop offline replicas sync from, and serves row reads
 * and journal pages scoped to one gym. Specs orders the replicated tables, and InitialiseSchema
 * runs the idempotent DDL, then attaches the capture trigger to each table in that order. The
 * trigger and the readers here use the same per-gym advisory lock key and the same sha256 over
 * jsonb text, so a hash from ReadRow can be compared with a journal entry's Hash or BeforeHash.
 * Every public reader goes through Connection, which forces the session to UTC so timestamps, and
 * therefore those hashes, render the same way.
 */
namespace CloudServer.Desktop;
using System.Data;
using System.Text.Json;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;

public sealed partial class OfflineReplication
{
    /// <summary>
    /// The EF context whose underlying connection every command in this class runs on.
    /// </summary>
    private CloudDb db;
    /// <summary>
    /// Filled on first read of Specs and then reused, so the ordering is computed once per
    /// instance.
    /// </summary>
    private IReadOnlyList<TableSpec> specs;
    public OfflineReplication(CloudDb db) { this.db = db; }
    /// <summary>
    /// Quotes an SQL identifier and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    public IReadOnlyList<TableSpec> Specs => specs ??= OrderedSpecs();
    /// <summary>
    /// Orders the tables so that each one comes after every other listed table in its Outgoing set.
    /// For example, if A has Outgoing {B} and B has none, the first pass skips A because B remains,
    /// picks B, then picks A, giving [B, A].
    /// </summary>
    private IReadOnlyList<TableSpec> OrderedSpecs()
    {
        var remaining = Tables.ToList();
        var ordered = new List<string>();
        while (remaining.Count > 0)
        {
            var table = remaining.FirstOrDefault(name =>
            {
                var parent = new TableSpec(name);
                // The candidate != name filter lets a table name itself in Outgoing without
                // blocking itself; if no remaining table qualifies, the sets form a cycle and the
                // loop throws rather than spinning.
                return parent.Outgoing.Intersect(remaining.Where(candidate => candidate != name)).Count() == 0;
            }) ?? throw new InvalidOperationException("Offline replication dependency cycle");
            ordered.Add(table);
            remaining.Remove(table);
        }
        return ordered.Select(t => new TableSpec(t)).ToArray();
    }
    /// <summary>
    /// Every statement is guarded with IF NOT EXISTS or an equivalent check, so the whole script
    /// can run again on each start. The reservation insert copies only receipt ranges that have no
    /// reservation with the same installation and start yet. The trigger function skips gyms that
    /// have neither a receipt range nor a replica config. It takes the per-gym advisory lock and
    /// builds the journal key from the column names passed as trigger arguments. It records origin
    /// from the cgym.sync_origin setting, or 'local' when that is unset or empty.
    /// </summary>
    private const string SchemaSql = """
        CREATE INDEX IF NOT EXISTS "IX_DesktopReceiptRanges_GymId" ON cloud."DesktopReceiptRanges"("GymId");
        CREATE TABLE IF NOT EXISTS cloud."DesktopReceiptReservations"("Id" uuid PRIMARY KEY,"InstallationId" uuid NOT NULL REFERENCES cloud."Installations"("Id") ON DELETE CASCADE,"GymId" uuid NOT NULL,"Start" bigint NOT NULL,"End" bigint NOT NULL);
        CREATE INDEX IF NOT EXISTS "IX_DesktopReceiptReservations_Installation" ON cloud."DesktopReceiptReservations"("InstallationId");
        INSERT INTO cloud."DesktopReceiptReservations"("Id","InstallationId","GymId","Start","End") SELECT gen_random_uuid(),r."InstallationId",r."GymId",r."Start",r."End" FROM cloud."DesktopReceiptRanges" r WHERE NOT EXISTS(SELECT 1 FROM cloud."DesktopReceiptReservations" h WHERE h."InstallationId"=r."InstallationId" AND h."Start"=r."Start");
        CREATE TABLE IF NOT EXISTS cloud."DesktopInstallationKeys"("InstallationId" uuid PRIMARY KEY REFERENCES cloud."Installations"("Id") ON DELETE CASCADE,"Envelope" text NOT NULL);
        CREATE TABLE IF NOT EXISTS cloud."DesktopDeviceTransfers"("InstallationId" uuid NOT NULL REFERENCES cloud."Installations"("Id") ON DELETE CASCADE,"RequestId" uuid NOT NULL,"PreviousTokenHash" text NOT NULL,"Fingerprint" text NOT NULL,"CompletedAt" timestamptz NOT NULL,"Current" boolean NOT NULL DEFAULT true,PRIMARY KEY("InstallationId","RequestId"));
        ALTER TABLE cloud."DesktopDeviceTransfers" ADD COLUMN IF NOT EXISTS "Current" boolean NOT NULL DEFAULT true;
        CREATE TABLE IF NOT EXISTS cloud."DesktopRequestNonces"("InstallationId" uuid NOT NULL,"Nonce" uuid NOT NULL,"SeenAt" timestamptz NOT NULL DEFAULT now(),PRIMARY KEY("InstallationId","Nonce"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopObjectOwners" ("Kind" text NOT NULL,"Id" uuid NOT NULL,"GymId" uuid NOT NULL,PRIMARY KEY("Kind","Id"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopJournal" (
          "Sequence" bigserial PRIMARY KEY, "GymId" uuid NOT NULL, "Transaction" bigint NOT NULL,
          "Origin" text NOT NULL, "Table" text NOT NULL, "Key" jsonb NOT NULL, "Data" jsonb, "BeforeHash" text, "Hash" text,
          "CreatedAt" timestamptz NOT NULL DEFAULT now(), "PushedAt" timestamptz);
        CREATE INDEX IF NOT EXISTS "IX_DesktopJournal_GymSequence" ON cloud."DesktopJournal"("GymId","Sequence");
        CREATE TABLE IF NOT EXISTS cloud."DesktopReplicaConfig" ("GymId" uuid PRIMARY KEY, "CloudCursor" bigint NOT NULL DEFAULT 0, "SnapshotImported" boolean NOT NULL DEFAULT false);
        ALTER TABLE cloud."DesktopJournal" ADD COLUMN IF NOT EXISTS "DiscardedAt" timestamptz;
        ALTER TABLE cloud."DesktopJournal" ADD COLUMN IF NOT EXISTS "BeforeData" jsonb;
        CREATE INDEX IF NOT EXISTS "IX_DesktopJournal_Baseline" ON cloud."DesktopJournal"("GymId","Table","Hash","Sequence" DESC) WHERE "Hash" IS NOT NULL;
        CREATE INDEX IF NOT EXISTS "IX_DesktopJournal_BeforeImage" ON cloud."DesktopJournal"("GymId","Table","BeforeHash","Sequence" DESC) WHERE "BeforeData" IS NOT NULL;
        CREATE INDEX IF NOT EXISTS "IX_DesktopJournal_Pending" ON cloud."DesktopJournal"("GymId","Sequence") WHERE "Origin"='local' AND "PushedAt" IS NULL AND "DiscardedAt" IS NULL;
        ALTER TABLE cloud."DesktopReplicaConfig" ADD COLUMN IF NOT EXISTS "SnapshotImported" boolean NOT NULL DEFAULT false;
        ALTER TABLE cloud."DesktopReplicaConfig" ADD COLUMN IF NOT EXISTS "CloudFetchedCursor" bigint;
        CREATE TABLE IF NOT EXISTS cloud."DesktopIncomingBatches" (
          "GymId" uuid NOT NULL,"Id" uuid NOT NULL,"Origin" text NOT NULL,"FirstCursor" bigint NOT NULL,"LastCursor" bigint NOT NULL,
          "Batch" jsonb NOT NULL,"ReceivedAt" timestamptz NOT NULL DEFAULT now(),"AppliedAt" timestamptz,PRIMARY KEY("GymId","Id"));
        CREATE INDEX IF NOT EXISTS "IX_DesktopIncomingBatches_Pending" ON cloud."DesktopIncomingBatches"("GymId","FirstCursor") WHERE "AppliedAt" IS NULL;
        CREATE TABLE IF NOT EXISTS cloud."DesktopAppliedBatches" ("GymId" uuid NOT NULL,"InstallationId" uuid NOT NULL,"Id" uuid NOT NULL,"Hash" text NOT NULL,"AppliedAt" timestamptz NOT NULL DEFAULT now(),PRIMARY KEY("GymId","InstallationId","Id"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopTransfers" ("GymId" uuid NOT NULL,"InstallationId" uuid NOT NULL,"Id" uuid NOT NULL,"Kind" text NOT NULL,"Manifest" jsonb NOT NULL,"CreatedAt" timestamptz NOT NULL DEFAULT now(),"CompletedAt" timestamptz,PRIMARY KEY("GymId","InstallationId","Id"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopTransferChunks" ("GymId" uuid NOT NULL,"InstallationId" uuid NOT NULL,"TransferId" uuid NOT NULL,"Index" integer NOT NULL,"Payload" text NOT NULL,"Hash" text NOT NULL,PRIMARY KEY("GymId","InstallationId","TransferId","Index"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopAcknowledgedBatches" ("GymId" uuid NOT NULL,"Id" uuid NOT NULL,PRIMARY KEY("GymId","Id"));
        CREATE TABLE IF NOT EXISTS cloud."DesktopConflicts" ("Id" bigserial PRIMARY KEY,"GymId" uuid NOT NULL,"BatchId" uuid NOT NULL UNIQUE,"Detail" jsonb NOT NULL,"CreatedAt" timestamptz NOT NULL DEFAULT now(),"ResolvedAt" timestamptz);
        CREATE TABLE IF NOT EXISTS cloud."DesktopConflictReviews" (
          "Id" uuid PRIMARY KEY,"GymId" uuid NOT NULL,"ConflictId" bigint NOT NULL REFERENCES cloud."DesktopConflicts"("Id"),
          "ActorId" uuid NOT NULL,"Revision" text NOT NULL,"Note" text NOT NULL,"Snapshot" jsonb NOT NULL,"CreatedAt" timestamptz NOT NULL DEFAULT now());
        CREATE INDEX IF NOT EXISTS "IX_DesktopConflictReviews_Conflict" ON cloud."DesktopConflictReviews"("GymId","ConflictId","CreatedAt");
        CREATE TABLE IF NOT EXISTS cloud."DesktopReconciliationDecisions" (
          "GymId" uuid NOT NULL,"InstallationId" uuid NOT NULL,"Id" uuid NOT NULL,"Hash" text NOT NULL,"Decision" jsonb NOT NULL,"Cursor" bigint NOT NULL,
          "CreatedAt" timestamptz NOT NULL DEFAULT now(),PRIMARY KEY("GymId","InstallationId","Id"));
        CREATE INDEX IF NOT EXISTS "IX_DesktopReconciliationDecisions_Cursor" ON cloud."DesktopReconciliationDecisions"("GymId","InstallationId","Cursor");
        CREATE TABLE IF NOT EXISTS cloud."DesktopReconciliationIntents" (
          "GymId" uuid NOT NULL,"Id" uuid NOT NULL,"Approval" jsonb NOT NULL,"LocalHash" text NOT NULL,"CreatedAt" timestamptz NOT NULL DEFAULT now(),"CompletedAt" timestamptz,
          PRIMARY KEY("GymId","Id"));
        ALTER TABLE cloud."DesktopReconciliationIntents" ADD COLUMN IF NOT EXISTS "WasWritable" boolean NOT NULL DEFAULT false;
        ALTER TABLE cloud."DesktopReconciliationIntents" ADD COLUMN IF NOT EXISTS "Outcome" text NOT NULL DEFAULT 'Prepared';
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_DesktopReconciliationIntents_Active" ON cloud."DesktopReconciliationIntents"("GymId") WHERE "CompletedAt" IS NULL;
        CREATE TABLE IF NOT EXISTS cloud."DesktopReconciliationDrafts" (
          "GymId" uuid NOT NULL,"Id" uuid NOT NULL,"Source" jsonb NOT NULL,"LocalHash" text NOT NULL,"Revision" text NOT NULL,"CreatedAt" timestamptz NOT NULL DEFAULT now(),
          PRIMARY KEY("GymId","Id"));
        CREATE OR REPLACE FUNCTION cloud.cgym_desktop_capture() RETURNS trigger LANGUAGE plpgsql AS $f$
        DECLARE prior jsonb; body jsonb; scope uuid; rowkey jsonb := jsonb_build_object(); col text; origin text;
        BEGIN
          PERFORM set_config('TimeZone','UTC',true);
          IF TG_OP <> 'INSERT' THEN prior=to_jsonb(OLD); END IF;
          IF TG_OP <> 'DELETE' THEN body=to_jsonb(NEW); END IF;
          IF TG_TABLE_NAME='TenantCommissionClaims' THEN
            SELECT "GymId" INTO scope FROM cloud."TenantCommissionSettlements" WHERE "Id"=(COALESCE(body,prior)->>'SettlementId')::uuid;
          ELSE scope=(COALESCE(body,prior)->>'GymId')::uuid; END IF;
          IF scope IS NULL THEN RAISE EXCEPTION 'Replica row has no gym scope'; END IF;
          IF NOT EXISTS (SELECT 1 FROM cloud."DesktopReceiptRanges" WHERE "GymId"=scope) AND NOT EXISTS(SELECT 1 FROM cloud."DesktopReplicaConfig" WHERE "GymId"=scope) THEN RETURN COALESCE(NEW,OLD); END IF;
          PERFORM pg_advisory_xact_lock(hashtextextended('desktop-journal:'||scope::text,0));
          FOREACH col IN ARRAY TG_ARGV LOOP rowkey=rowkey||jsonb_build_object(col,COALESCE(body,prior)->col); END LOOP;
          origin=COALESCE(NULLIF(current_setting('cgym.sync_origin',true),''),'local');
          INSERT INTO cloud."DesktopJournal" ("GymId","Transaction","Origin","Table","Key","Data","BeforeData","BeforeHash","Hash") VALUES
            (scope,txid_current(),origin,TG_TABLE_NAME,rowkey,body,prior,
             CASE WHEN prior IS NULL THEN NULL ELSE encode(sha256(convert_to(prior::text,'UTF8')),'hex') END,
             CASE WHEN body IS NULL THEN NULL ELSE encode(sha256(convert_to(body::text,'UTF8')),'hex') END);
          RETURN COALESCE(NEW,OLD);
        END $f$;
        """;
    /// <summary>
    /// The script must run first because the triggers created below call
    /// cloud.cgym_desktop_capture, which it defines.
    /// </summary>
    private async Task InitialiseSchema(CancellationToken ct)
    {
        await db.Database.ExecuteSqlRawAsync(SchemaSql, ct);
        // Adds the trigger only when pg_trigger shows none of that name on the table, and passes
        // the spec's key columns as trigger arguments so the function can build the journal's Key
        // object.
        foreach (var spec in Specs)
            await db.Database.ExecuteSqlRawAsync(
                $"DO $trigger$ BEGIN IF NOT EXISTS(SELECT 1 FROM pg_trigger WHERE tgrelid='cloud.{Q(spec.Name)}'::regclass AND tgname='cgym_desktop_capture') THEN CREATE TRIGGER cgym_desktop_capture AFTER INSERT OR UPDATE OR DELETE ON cloud.{Q(spec.Name)} FOR EACH ROW EXECUTE FUNCTION cloud.cgym_desktop_capture({string.Join(',', spec.Keys.Select(k => "'" + k + "'"))}); END IF; END $trigger$;", ct);
    }
    /// <summary>
    /// Returns the context's own connection, opening it if needed, so commands from several calls
    /// share one session and any open transaction.
    /// </summary>
    public async Task<NpgsqlConnection> Connection(CancellationToken ct = default)
    {
        var conn = (NpgsqlConnection)db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);
        // Runs on every call because the jsonb text of timestamptz columns depends on the session
        // time zone, and ReadRow hashes that text to match hashes the trigger computed under UTC.
        await using var utc = new NpgsqlCommand("SET TIME ZONE 'UTC'", conn);
        await utc.ExecuteNonQueryAsync(ct);
        return conn;
    }
    /// <summary>
    /// Clone detaches the element from its JsonDocument so it can be kept after parsing.
    /// </summary>
    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement.Clone();

    /// <summary>
    /// Reads the referenced rows in input order, all inside one RepeatableRead transaction so every
    /// row comes from the same snapshot.
    /// </summary>
    public async Task<List<ReplicaRow>> ReadRows(Guid gym, List<ReplicaRowReference> references, CancellationToken ct)
    {
        // Accepts between 1 and 50,000 references; an empty or larger batch is rejected with a 400
        // before any database work.
        if (references.Count < 1 || references.Count > 50_000)
            throw new OfflineRequestException(400, "Invalid review batch size", "offline_request_rejected");
        var conn = await Connection(ct);
        var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        try
        {
            var rows = new List<ReplicaRow>();
            foreach (var reference in references)
                rows.Add(await ReadRow(gym, reference.Table, reference.Key, ct));
            await tx.CommitAsync(ct);
            return rows;
        }
        finally { await tx.DisposeAsync(); }
    }
    private static string Scope(TableSpec s, string alias = "t") => s.HasGym ? $"{alias}.\"GymId\"=@gym" : $"EXISTS(SELECT 1 FROM cloud.\"TenantCommissionSettlements\" parent WHERE parent.\"Id\"={alias}.\"SettlementId\" AND parent.\"GymId\"=@gym)";
    /// <summary>
    /// Takes the same transaction-scoped advisory lock as the capture trigger, so it only has
    /// effect inside an open transaction and is released at commit or rollback.
    /// </summary>
    private async Task Lock(NpgsqlConnection c, Guid gym, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('desktop-journal:'||@gym::text,0))", c);
        cmd.Parameters.AddWithValue("gym", gym); await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns the row's jsonb and the hex sha256 of its text, or null when no row matches the key
    /// inside the gym's scope.
    /// </summary>
    public async Task<ReplicaRow?> ReadRow(Guid gym, string table, JsonElement key, CancellationToken ct)
    {
        var spec = Specs.SingleOrDefault(s => s.Name == table) ?? throw new OfflineRequestException(400, "Unsupported sync table", "offline_request_rejected");
        // The key must be an object whose property names, sorted, equal the spec's key columns
        // exactly. A missing, extra or duplicated property fails this check before GetProperty
        // runs, and each value must be a string holding a non-empty Guid.
        if (key.ValueKind != JsonValueKind.Object || !key.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(spec.Keys.Order())
            || spec.Keys.Any(k => key.GetProperty(k).ValueKind != JsonValueKind.String || !key.GetProperty(k).TryGetGuid(out var value) || value == Guid.Empty))
            throw new OfflineRequestException(400, "Invalid sync key", "offline_request_rejected");
        var conn = await Connection(ct);
        // Each key column is compared with the matching key property cast to uuid, and the
        // conditions are joined with AND, so a composite key needs every column to match.
        var match = string.Join(" AND ", spec.Keys.Select(k => $"t.{Q(k)}=(@key::jsonb->>'{k}')::uuid"));
        // The hash is computed over the same to_jsonb text the trigger hashes, which lets callers
        // compare it with journal hashes.
        await using var cmd = new NpgsqlCommand($"SELECT to_jsonb(t)::text,encode(sha256(convert_to(to_jsonb(t)::text,'UTF8')),'hex') FROM cloud.{Q(spec.Name)} t WHERE {match} AND {Scope(spec)}", conn);
        cmd.Parameters.AddWithValue("gym", gym); cmd.Parameters.AddWithValue("key", key.GetRawText());
        // Only the first result is read; the key plus scope select at most the one row the key
        // names.
        await using var r = await cmd.ExecuteReaderAsync(ct); return await r.ReadAsync(ct) ? new ReplicaRow(table, key, Json(r.GetString(0)), null, r.GetString(1)) : null;
    }
    /// <summary>
    /// Returns one page of journal entries after the since cursor for a gym, optionally only local
    /// entries not yet pushed or discarded.
    /// </summary>
    public async Task<List<ReplicaChange>> Changes(Guid gym, long since, CancellationToken ct, bool pendingOnly = false)
    {
        // Sequences come from a bigserial, so a negative cursor can only be malformed input.
        if (since < 0) throw new OfflineRequestException(400, "Invalid sync cursor", "offline_request_rejected");
        var conn = await Connection(ct); var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // Holding the gym lock makes this read wait for any transaction that has already
            // journalled for the gym, and blocks new captures until commit. Entries with a lower
            // Sequence cannot commit after this page is read.
            await Lock(conn,gym,ct);
            // The window takes the first 500 matching entries and collects their transaction ids.
            // The outer select returns every entry after since from those transactions without
            // repeating the pending filter, so a transaction is never split across pages. For
            // example, with since 100, if the window ends at 600 but its last transaction runs to
            // 620, the page holds 520 entries.
            await using var cmd = new NpgsqlCommand("WITH pending_window AS (SELECT \"Transaction\" FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Sequence\">@since AND (NOT @pending OR (\"Origin\"='local' AND \"PushedAt\" IS NULL AND \"DiscardedAt\" IS NULL)) ORDER BY \"Sequence\" LIMIT 500)\nSELECT \"Sequence\",\"Transaction\"::text,\"Origin\",\"Table\",\"Key\"::text,\"Data\"::text,\"BeforeHash\",\"Hash\"\nFROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Sequence\">@since AND \"Transaction\" IN (SELECT \"Transaction\" FROM pending_window) ORDER BY \"Sequence\"", conn);
            cmd.Parameters.AddWithValue("gym", gym); cmd.Parameters.AddWithValue("since", since);
            cmd.Parameters.AddWithValue("pending", pendingOnly);
            var result = new List<ReplicaChange>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) result.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),new(r.GetString(3),Json(r.GetString(4)),r.IsDBNull(5)?null:Json(r.GetString(5)),r.IsDBNull(6)?null:r.GetString(6),r.IsDBNull(7)?null:r.GetString(7))));
            // The reader is disposed before commit because a connection cannot run the commit
            // while a reader is still open on it.
            await r.DisposeAsync(); await tx.CommitAsync(ct); return result;
        }
        finally { await tx.DisposeAsync(); }
    }
}
