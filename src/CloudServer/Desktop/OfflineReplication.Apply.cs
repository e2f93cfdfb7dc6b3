/*
 * Keeps the list of replicated tables and learns each table's columns, primary key and foreign-key
 * targets from the PostgreSQL catalogue when Initialise runs. Apply runs one batch in one
 * transaction: after Lock, a batch already recorded with the same hash is skipped. Each row is
 * written only when its current hash equals the row's before-hash, then references and invariants
 * are checked and the batch is recorded. ApplySnapshot loads the cloud's full snapshot through
 * ApplyWhole and sets the replica cursors. The learned shapes are static, so all instances share
 * them, and TableSpec throws until Initialise has stored them.
 */
using System.Text.Json;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Desktop;

/// <summary>The replicated tables, start-up of the capture schema, and applying rows from the other side.</summary>
public sealed partial class OfflineReplication
{
    /// <summary>The gym-scoped tables a desktop replica keeps; each one is captured into the journal on every instance.</summary>
    private static readonly string[] Tables =
    [
        "GymBranches", "TenantSettings", "TenantInventoryConfigs", "TenantPlans", "TenantGymMembers", "TenantMemberships",
        "TenantMembershipAccessBranches", "TenantTrainers", "TenantTrainingPackages", "TenantTrainingSessions", "TenantWorkoutPrograms",
        "TenantMemberFollowUps", "TenantAttendanceLogs", "TenantPayments", "TenantClassSessions", "TenantClassBookings",
        "TenantProductCategories", "TenantProducts", "TenantBranchStocks", "TenantStockOperations", "TenantStockMovements",
        "TenantSales", "TenantSaleRefunds", "TenantSuppliers", "TenantPurchases", "TenantExpenseCategories", "TenantExpenses",
        "TenantSupplierPayments", "TenantRecurringExpenses", "TenantRecurringExpenseOccurrences", "TenantCashShifts",
        "TenantCashMovements", "TenantCommissionPolicies", "TenantCommissionEntries", "TenantCommissionSettlements",
        "TenantCommissionClaims", "TenantLeads", "TenantLeadActivities", "TenantEquipment", "TenantMaintenanceEvents"
    ];

    /// <summary>
    /// Columns come in table order, keys in primary-key index order, and references are the names
    /// of the tables this table's foreign keys point at.
    /// </summary>
    private sealed record Shape(string[] Columns, string[] Keys, string[] References);
    // Read from the database itself at every start: the columns to_jsonb gives, the primary key, the foreign keys.
    private static IReadOnlyDictionary<string, Shape>? shapes;
    /// <summary>
    /// Exposes the injected context for ApplySnapshot.
    /// </summary>
    private CloudDb Db => db;

    public sealed record TableSpec(string Name)
    {
        /// <summary>
        /// Throws if Initialise has not run, or if the name is not one of the learned tables.
        /// </summary>
        private Shape Of => (shapes ?? throw new InvalidOperationException("Offline replication is not initialised"))
            .TryGetValue(Name, out var shape) ? shape : throw new InvalidOperationException("Offline replication table is missing: " + Name);
        public string Table => Name;
        public IReadOnlyList<string> Columns => Of.Columns;
        public IReadOnlyList<string> Keys => Of.Keys;
        /// <summary>
        /// Tables without a GymId column cannot be checked for ownership from the row body.
        /// </summary>
        public bool HasGym => Of.Columns.Contains("GymId");
        /// <summary>
        /// Self references and tables outside the replicated list are excluded.
        /// </summary>
        public IEnumerable<string> Outgoing => Of.References.Where(t => t != Name && Tables.Contains(t));
    }

    /// <summary>
    /// Reads only ordinary and partitioned tables in the cloud schema. Columns are in attnum order
    /// with dropped ones skipped, primary-key columns in index order, and referenced tables are
    /// distinct.
    /// </summary>
    private const string ShapeSql = """
        SELECT c.relname::text,
          ARRAY(SELECT a.attname::text FROM pg_attribute a WHERE a.attrelid=c.oid AND a.attnum>0 AND NOT a.attisdropped ORDER BY a.attnum),
          ARRAY(SELECT a.attname::text FROM pg_index i CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY k(attnum,n)
                JOIN pg_attribute a ON a.attrelid=c.oid AND a.attnum=k.attnum WHERE i.indrelid=c.oid AND i.indisprimary ORDER BY k.n),
          ARRAY(SELECT DISTINCT p.relname::text FROM pg_constraint f JOIN pg_class p ON p.oid=f.confrelid WHERE f.conrelid=c.oid AND f.contype='f')
        FROM pg_class c JOIN pg_namespace n ON n.oid=c.relnamespace WHERE n.nspname='cloud' AND c.relkind IN ('r','p') AND c.relname=ANY(@tables)
        """;

    /// <summary>At every start of the program (cloud and desktop), after the migrations: journal tables, capture function, triggers.</summary>
    public async Task Initialise(CancellationToken ct = default)
    {
        // A transaction-scoped advisory lock serialises concurrent starts and is released at
        // commit.
        var conn = await Connection(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('desktop-replica-initialise',0))", conn))
            await gate.ExecuteNonQueryAsync(ct);
        var found = new Dictionary<string, Shape>();
        await using (var q = new NpgsqlCommand(ShapeSql, conn))
        {
            q.Parameters.AddWithValue("tables", Tables);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                found[r.GetString(0)] = new(r.GetFieldValue<string[]>(1), r.GetFieldValue<string[]>(2), r.GetFieldValue<string[]>(3));
        }
        // Every listed table must exist with a primary key, or start-up fails before shapes is
        // replaced.
        if (Tables.FirstOrDefault(t => !found.TryGetValue(t, out var s) || s.Keys.Length == 0) is { } missing)
            throw new InvalidOperationException("Offline replication table is missing or has no primary key: " + missing);
        // Shapes are stored before InitialiseSchema runs, inside the same transaction.
        shapes = found;
        await InitialiseSchema(ct);
        await tx.CommitAsync(ct);
    }

    public Task<ReplicaSnapshot> Snapshot(Guid gym, CancellationToken ct, NpgsqlTransaction? transaction = null) => Export(gym, transaction, ct);

    /// <summary>The row as it was before this change (its before-image, found in the journal), or null.</summary>
    public Task<ReplicaRow?> BeforeRow(Guid gym, ReplicaRow row, CancellationToken ct) => RetryBase(gym, row, ct);

    /// <summary>Applies one whole transaction in the gym's scope; every row must still be at its before-image.</summary>
    /// <param name="append">Journal the rows as this instance's own changes awaiting push (origin local), not under <paramref name="origin"/>.</param>
    /// <param name="skipUnchanged">A row already at its target image is left alone (a retried or echoed transaction).</param>
    /// <param name="transferComplete">The batch is a whole transfer: the invariants are checked over the whole gym.</param>
    public async Task Apply(Guid gym, Guid installation, ReplicaBatch batch, string origin, CancellationToken ct,
        NpgsqlTransaction? transaction = null, bool append = false, bool skipUnchanged = false, bool transferComplete = false)
    {
        // Refuses an empty batch id and row counts outside 1 to 50,000.
        if (batch.Id == Guid.Empty || batch.Rows.Count is < 1 or > 50_000) throw new OfflineRequestException(400, "Invalid sync batch", "offline_request_rejected");
        ReplicaTransfers.CheckBounds(batch.Rows);
        var conn = await Connection(ct);
        // A transaction is opened only when the caller passed none. Commands run on the shared
        // replica connection, so a caller's transaction must be on that connection.
        var owned = transaction == null ? await conn.BeginTransactionAsync(ct) : null;
        try
        {
            // SET LOCAL limits each lock wait to 250 ms for this transaction only, so a busy row
            // fails the batch instead of blocking it.
            await using (var timeout = new NpgsqlCommand("SET LOCAL lock_timeout='250ms'", conn)) await timeout.ExecuteNonQueryAsync(ct);
            await Lock(conn, gym, ct);
            var hash = ReplicaTransfers.BatchHash(batch);
            // A retried batch with an identical hash commits and returns without writing anything.
            if (await AppliedBefore(conn, gym, installation, batch.Id, hash, ct)) { if (owned != null) await owned.CommitAsync(ct); return; }
            // With append, the rows are journaled as local changes awaiting push instead of under
            // the given origin.
            await ApplyTransferRows(gym, installation, batch.Rows, append ? "local" : origin, transaction ?? owned!, ct, skipUnchanged);
            if (transferComplete) await ValidateAll(gym, ct);
            else
            {
                await ValidateReplicaReferencesAsync(conn, batch, gym, ct);
                await ValidateBatchInvariantsAsync(conn, gym, batch, false, ct);
            }
            // The record is written in the same transaction, so a rollback forgets the batch too
            // and it can be retried.
            await MarkApplied(conn, gym, installation, batch.Id, hash, ct);
            if (owned != null) await owned.CommitAsync(ct);
        }
        finally { if (owned != null) await owned.DisposeAsync(); }
    }

    /// <summary>Whether this installation's batch was applied already, with the same payload (the caller is then done); a reused id with another payload is refused.</summary>
    static async Task<bool> AppliedBefore(NpgsqlConnection conn, Guid gym, Guid installation, Guid id, string hash, CancellationToken ct)
    {
        // Lookups are per gym and installation, so two installations may use the same batch id.
        await using var probe = new NpgsqlCommand("SELECT \"Hash\" FROM cloud.\"DesktopAppliedBatches\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", conn);
        probe.Parameters.AddWithValue("gym", gym); probe.Parameters.AddWithValue("installation", installation); probe.Parameters.AddWithValue("id", id);
        if (await probe.ExecuteScalarAsync(ct) is not string existing) return false;
        // The same id with a different hash is refused with 409, never applied twice.
        if (existing != hash) throw new OfflineRequestException(409, "Sync request identifier was reused with another payload", "offline_request_rejected");
        return true;
    }

    static async Task MarkApplied(NpgsqlConnection conn, Guid gym, Guid installation, Guid id, string hash, CancellationToken ct)
    {
        await using var mark = new NpgsqlCommand("INSERT INTO cloud.\"DesktopAppliedBatches\"(\"GymId\",\"InstallationId\",\"Id\",\"Hash\") VALUES(@gym,@installation,@id,@hash)", conn);
        mark.Parameters.AddWithValue("gym", gym); mark.Parameters.AddWithValue("installation", installation); mark.Parameters.AddWithValue("id", id); mark.Parameters.AddWithValue("hash", hash);
        await mark.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Writes the rows in order under the journal origin; the caller validates and records the whole transaction.</summary>
    async Task ApplyTransferRows(Guid gym, Guid installation, List<ReplicaRow> rows, string origin, NpgsqlTransaction tx, CancellationToken ct, bool skipUnchanged = false)
    {
        var conn = tx.Connection!;
        // Both settings are local to the transaction. The origin tags the journal entries of these
        // writes, and UTC keeps the jsonb text of timestamps, and so their hashes, the same on
        // both instances.
        await using (var setup = new NpgsqlCommand("SELECT set_config('cgym.sync_origin',@origin,true),set_config('TimeZone','UTC',true)", conn))
        {
            setup.Parameters.AddWithValue("origin", origin);
            await setup.ExecuteNonQueryAsync(ct);
        }
        // Hex SHA-256 of the row's jsonb text; the sending side must compute row.Hash and
        // BeforeHash the same way.
        const string RowHash = "encode(sha256(convert_to(to_jsonb(t)::text,'UTF8')),'hex')";
        foreach (var row in rows)
        {
            var spec = Checked(gym, row);
            var table = "cloud." + Q(spec.Name);
            // For keys ["Id"] this gives t."Id"=(@key::jsonb->>'Id')::uuid.
            var match = string.Join(" AND ", spec.Keys.Select(k => $"t.{Q(k)}=(@key::jsonb->>'{k}')::uuid"));
            string? current = null;
            // FOR UPDATE locks the existing row until commit. The second column tells whether the
            // row lies in this gym.
            await using (var read = new NpgsqlCommand($"SELECT {RowHash},{Scope(spec)} FROM {table} t WHERE {match} FOR UPDATE", conn))
            {
                read.Parameters.AddWithValue("gym", gym); read.Parameters.AddWithValue("key", row.Key.GetRawText());
                await using var r = await read.ExecuteReaderAsync(ct);
                if (await r.ReadAsync(ct))
                {
                    // An existing row of another gym is refused with 403, which also covers
                    // deletes, since Checked cannot inspect their missing body.
                    if (!r.GetBoolean(1)) throw new OfflineRequestException(403, "Sync row belongs to another gym", "offline_request_rejected");
                    current = r.GetString(0);
                }
            }
            // With skipUnchanged, a row already at its target image is skipped. This includes a
            // delete of a row that is already gone, where null equals null.
            if (skipUnchanged && current == row.Hash) continue;
            // An insert needs both hashes null. Otherwise the stored hash must equal BeforeHash,
            // and the conflict reports the expected hash and the one found.
            if (current != row.BeforeHash) throw new ReplicaConflictException(new ReplicaConflict(row.Table, row.Key, row.BeforeHash ?? "", current ?? ""));
            var values = string.Join(',', spec.Columns.Except(spec.Keys).Select(Q));
            var source = $"jsonb_populate_record(NULL::{table},@data::jsonb)";
            // A null body deletes the row, no current row inserts it, and otherwise every non-key
            // column is updated from jsonb_populate_record.
            await using var write = new NpgsqlCommand(row.Data is null ? $"DELETE FROM {table} t WHERE {match} RETURNING NULL::text"
                : current is null ? $"INSERT INTO {table} AS t SELECT * FROM {source} RETURNING {RowHash}"
                : $"UPDATE {table} t SET ({values})=(SELECT {values} FROM {source}) WHERE {match} RETURNING {RowHash}", conn);
            write.Parameters.AddWithValue("key", row.Key.GetRawText());
            write.Parameters.AddWithValue("data", row.Data?.GetRawText() ?? "null");
            // The written row's hash must equal row.Hash (a delete returns null, matching its null
            // Hash). Otherwise the stored form differs from the sent one and the whole batch is
            // refused.
            if (await write.ExecuteScalarAsync(ct) as string != row.Hash)
                throw new OfflineRequestException(409, "يتغير تمثيل السجل عند حفظه؛ لم تُطبق الدفعة.", "offline_request_rejected");
        }
    }

    /// <summary>The row's table, key and body must fit the replica and its gym.</summary>
    TableSpec Checked(Guid gym, ReplicaRow row)
    {
        // Only learned replicated tables are accepted.
        var spec = Specs.SingleOrDefault(s => s.Name == row.Table) ?? throw new OfflineRequestException(400, "Unsupported sync table", "offline_request_rejected");
        // Ids must be non-empty GUID strings.
        static bool Id(JsonElement e, out Guid id) { id = Guid.Empty; return e.ValueKind == JsonValueKind.String && e.TryGetGuid(out id) && id != Guid.Empty; }
        static IEnumerable<string> Names(JsonElement e) => e.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal);
        // The key must hold exactly the primary-key columns. A delete needs BeforeHash and no
        // Hash; a write needs Hash, a body with exactly the table's columns, and key values in the
        // body equal to the key.
        var valid = row.Key.ValueKind == JsonValueKind.Object && Names(row.Key).SequenceEqual(spec.Keys.Order(StringComparer.Ordinal))
            && spec.Keys.All(k => Id(row.Key.GetProperty(k), out _))
            && (row.Data is not { } data ? row.BeforeHash != null && row.Hash == null
                : row.Hash != null && data.ValueKind == JsonValueKind.Object && Names(data).SequenceEqual(spec.Columns.Order(StringComparer.Ordinal))
                  && spec.Keys.All(k => Id(data.GetProperty(k), out var a) && Id(row.Key.GetProperty(k), out var b) && a == b));
        if (!valid) throw new OfflineRequestException(400, "Invalid sync row", "offline_request_rejected");
        // A body with a GymId must name this gym, or the row is refused with 403.
        if (spec.HasGym && row.Data is { } body && !(Id(body.GetProperty("GymId"), out var owner) && owner == gym))
            throw new OfflineRequestException(403, "Sync row belongs to another gym", "offline_request_rejected");
        return spec;
    }

    /// <summary>References and balances over every replicated table of the gym.</summary>
    async Task ValidateAll(Guid gym, CancellationToken ct)
    {
        var conn = await Connection(ct);
        // One empty row per table makes the batch validators cover every replicated table in
        // whole-gym mode.
        var every = new ReplicaBatch(Guid.Empty, Specs.Select(s => new ReplicaRow(s.Name, default, null, null, null)).ToList());
        await ValidateReplicaReferencesAsync(conn, every, gym, ct);
        await ValidateBatchInvariantsAsync(conn, gym, every, true, ct);
    }

    /// <summary>The desktop imports the cloud's snapshot once; the owner's local branding stays and is journaled for push.</summary>
    public async Task ApplySnapshot(Guid gym, Guid installation, ReplicaSnapshot snapshot, CancellationToken ct)
    {
        // The local settings are read before any change, so the owner's branding can be laid back
        // over the cloud's.
        var settings = await Db.TenantSettings.AsNoTracking().SingleOrDefaultAsync(s => s.GymId == gym, ct);
        var conn = await Connection(ct);
        await using var transaction = await conn.BeginTransactionAsync(ct);
        await Lock(conn, gym, ct);
        var cloudSettings = snapshot.Rows.Any(r => r.Table == "TenantSettings");
        // The local settings row and its journal entries are removed under the cloud origin, so
        // the cloud's row can be inserted, which needs no current row.
        if (cloudSettings) await Run(@"SELECT set_config('cgym.sync_origin','cloud',true);DELETE FROM cloud.""TenantSettings"" WHERE ""GymId""=@gym;DELETE FROM cloud.""DesktopJournal"" WHERE ""GymId""=@gym AND ""Table""='TenantSettings'");
        // The snapshot is applied as one batch with a fresh id.
        if (snapshot.Rows.Count > 0) await ApplyWhole(gym, installation, new(Guid.NewGuid(), snapshot.Rows), "cloud", ct, transaction);
        // Both cursors start at the snapshot's cursor, so pulling continues from there.
        await Run(@"UPDATE cloud.""DesktopReplicaConfig"" SET ""SnapshotImported""=true,""CloudCursor""=@cursor,""CloudFetchedCursor""=@cursor WHERE ""GymId""=@gym");
        // Local values that are not blank replace the cloud's, journaled as local so they get
        // pushed. Cash control stays on if either side had it on.
        if (settings is not null && cloudSettings)
            await Run(@"SELECT set_config('cgym.sync_origin','local',true);UPDATE cloud.""TenantSettings"" SET ""LogoUrl""=COALESCE(@logo,""LogoUrl""),""PhoneNumber""=COALESCE(@phone,""PhoneNumber""),""WhatsApp""=COALESCE(@whatsapp,""WhatsApp""),""AddressLine""=COALESCE(@address,""AddressLine""),""PrimaryColor""=COALESCE(@primary,""PrimaryColor""),""AccentColor""=COALESCE(@accent,""AccentColor""),""OpenHours""=COALESCE(@hours,""OpenHours""),""CashControlEnabled""=""CashControlEnabled"" OR @cash,""UpdatedAt""=now() WHERE ""GymId""=@gym",
                new[] { ("logo", settings.LogoUrl), ("phone", settings.PhoneNumber), ("whatsapp", settings.WhatsApp), ("address", settings.AddressLine), ("primary", settings.PrimaryColor), ("accent", settings.AccentColor), ("hours", settings.OpenHours) });
        else if (settings is not null)
            await Run(@"DELETE FROM cloud.""DesktopJournal"" WHERE ""GymId""=@gym AND ""Table""='TenantSettings';
INSERT INTO cloud.""DesktopJournal""(""GymId"",""Transaction"",""Origin"",""Table"",""Key"",""Data"",""BeforeHash"",""Hash"")
SELECT @gym,txid_current(),'local','TenantSettings',jsonb_build_object('Id',t.""Id""),to_jsonb(t),NULL,encode(sha256(convert_to(to_jsonb(t)::text,'UTF8')),'hex')
FROM cloud.""TenantSettings"" t WHERE t.""GymId""=@gym");
        await transaction.CommitAsync(ct);

        // Every statement gets gym, cursor and cash. Blank texts become NULL, so COALESCE keeps
        // the cloud's value.
        async Task Run(string sql, (string Name, string? Value)[]? texts = null)
        {
            await using var command = new NpgsqlCommand(sql, conn);
            command.Parameters.AddWithValue("gym", gym);
            command.Parameters.AddWithValue("cursor", snapshot.Cursor);
            command.Parameters.AddWithValue("cash", settings?.CashControlEnabled ?? false);
            foreach (var (name, value) in texts ?? [])
                command.Parameters.Add(new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Text) { Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value });
            await command.ExecuteNonQueryAsync(ct);
        }
    }
}
