/*
 * Builds and imports one gym's replica of the cloud schema in PostgreSQL. Snapshot calls Lock for
 * the gym, then reads each table in Tables as JSON rows with a key and hash, plus the highest
 * DesktopJournal id as a cursor, all inside one transaction. ApplySnapshot takes the same lock and
 * hands the rows to ApplyWhole with origin "cloud". It then stores the cursor in
 * DesktopReplicaConfig and either merges back the gym's earlier TenantSettings values or
 * re-journals the settings row.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using CloudServer.Data;
using CloudServer.Models.Entities;

namespace CloudServer.Desktop;

/// <summary>Réplica PostgreSQL: snapshot consistente y aplicación de snapshot.</summary>
public sealed partial class OfflineReplication
{
    /// <summary>
    /// With a caller's transaction, this reuses that connection and leaves the commit to the
    /// caller; otherwise it opens, owns and commits its own.
    /// </summary>
    public async Task<ReplicaSnapshot> Snapshot(Guid gym, CancellationToken ct, NpgsqlTransaction? existingTransaction = null)
    {
        var c = existingTransaction?.Connection ?? await Connection(ct);
        // This is null when the caller's connection is used, so await using disposes only a
        // connection opened here.
        await using var ownedConnection = existingTransaction is null ? c : null;
        await using var tx = existingTransaction is null
            ? await c.BeginTransactionAsync(ct)
            : null;
        // Lock runs before any read, so the rows and the cursor read afterwards come from the same
        // transaction.
        await Lock(c, gym, ct);
        var rows = new List<ReplicaRow>();
        foreach (var tb in Tables)
        {
            // The table name comes from Tables and is placed in the SQL text, while the gym id is
            // a bound parameter.
            await using var cmd = new NpgsqlCommand($"SELECT to_jsonb(x) FROM cloud.\"{tb.Name}\" x WHERE x.\"GymId\"=@gym", c);
            cmd.Parameters.AddWithValue("gym", gym);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var data = JsonDocument.Parse(r.GetString(0));
                var key = GetKey(tb, data.RootElement);
                rows.Add(new(tb.Name, key, data, null, Hash(data.RootElement)));
            }
        }
        await using var lcmd = new NpgsqlCommand("SELECT COALESCE(max(id),0) FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym", c);
        lcmd.Parameters.AddWithValue("gym", gym);
        // COALESCE gives 0 when the gym has no journal entries, so an empty journal yields cursor
        // 0.
        var cursor = (long)(await lcmd.ExecuteScalarAsync(ct) ?? 0L);
        if (tx is not null)
        {
            await tx.CommitAsync(ct);
        }
        return new(gym, cursor, rows);
    }

    public async Task ApplySnapshot(Guid gym, Guid installation, ReplicaSnapshot snapshot, CancellationToken ct)
    {
        // The gym's current settings are read before the import, so their values can be reapplied
        // after the snapshot replaces the row.
        var settings = await Db.TenantSettings.AsNoTracking().SingleOrDefaultAsync(s => s.GymId == gym, ct);
        var existingTransaction = await Connection(ct);
        await using var transaction = await existingTransaction.BeginTransactionAsync(ct);
        await Lock(existingTransaction, gym, ct);
        if (snapshot.Rows.Any(r => r.Table == "TenantSettings"))
        {
            // Passing true to set_config scopes the origin to this transaction. Old settings and
            // their journal entries are deleted so the snapshot row replaces them.
            await using var local = new NpgsqlCommand(@"SELECT set_config('cgym.sync_origin','cloud',true);DELETE FROM cloud.""TenantSettings"" WHERE ""GymId""=@gym;DELETE FROM cloud.""DesktopJournal"" WHERE ""GymId""=@gym AND ""Table""='TenantSettings'", existingTransaction);
            local.Parameters.AddWithValue("gym", gym);
            await local.ExecuteNonQueryAsync(ct);
        }
        if (snapshot.Rows.Count > 0)
        {
            await ApplyWhole(gym, installation, new(Guid.NewGuid(), snapshot.Rows), "cloud", ct, transaction);
        }
        // Both cursors start at the snapshot cursor, so the next fetch begins after the journal id
        // that the snapshot covers.
        await using var state = new NpgsqlCommand(@"UPDATE cloud.""DesktopReplicaConfig"" SET ""SnapshotImported""=true,""CloudCursor""=@cursor,""CloudFetchedCursor""=@cursor WHERE ""GymId""=@gym", existingTransaction);
        state.Parameters.AddWithValue("gym", gym);
        state.Parameters.AddWithValue("cursor", snapshot.Cursor);
        await state.ExecuteNonQueryAsync(ct);
        if (settings is not null && snapshot.Rows.Any(r => r.Table == "TenantSettings"))
        {
            // Each COALESCE keeps the snapshot value when the earlier value was blank. For
            // example, a PhoneNumber of "  " becomes DBNull, so the imported phone stays.
            // CashControlEnabled stays true if either side had it enabled.
            await using var local = new NpgsqlCommand(@"SELECT set_config('cgym.sync_origin','local',true);UPDATE cloud.""TenantSettings"" SET ""LogoUrl""=COALESCE(@logo,""LogoUrl""),""PhoneNumber""=COALESCE(@phone,""PhoneNumber""),""WhatsApp""=COALESCE(@whatsapp,""WhatsApp""),""AddressLine""=COALESCE(@address,""AddressLine""),""PrimaryColor""=COALESCE(@primary,""PrimaryColor""),""AccentColor""=COALESCE(@accent,""AccentColor""),""OpenHours""=COALESCE(@hours,""OpenHours""),""CashControlEnabled""=""CashControlEnabled"" OR @cash,""UpdatedAt""=now() WHERE ""GymId""=@gym", existingTransaction);
            foreach (var (name, value) in new[] { ("logo", settings.LogoUrl), ("phone", settings.PhoneNumber), ("whatsapp", settings.WhatsApp), ("address", settings.AddressLine), ("primary", settings.PrimaryColor), ("accent", settings.AccentColor), ("hours", settings.OpenHours) })
            {
                local.Parameters.Add(new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Text) { Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value });
            }
            local.Parameters.AddWithValue("cash", settings.CashControlEnabled);
            local.Parameters.AddWithValue("gym", gym);
            await local.ExecuteNonQueryAsync(ct);
        }
        else if (settings is not null)
        {
            // With no settings in the snapshot, the settings journal is rebuilt with one 'local'
            // entry per TenantSettings row, hashed as hex SHA-256 of its JSON.
            await using var journal = new NpgsqlCommand(@"DELETE FROM cloud.""DesktopJournal"" WHERE ""GymId""=@gym AND ""Table""='TenantSettings';
INSERT INTO cloud.""DesktopJournal""(""GymId"",""Transaction"",""Origin"",""Table"",""Key"",""Data"",""BeforeHash"",""Hash"")
SELECT @gym,txid_current(),'local','TenantSettings',jsonb_build_object('Id',t.""Id""),to_jsonb(t),NULL,
       encode(sha256(convert_to(to_jsonb(t)::text,'UTF8')),'hex')
FROM cloud.""TenantSettings"" t WHERE t.""GymId""=@gym;", existingTransaction);
            journal.Parameters.AddWithValue("gym", gym);
            await journal.ExecuteNonQueryAsync(ct);
        }
        // Nothing is committed until here, so a failure at any earlier step leaves the replica as
        // it was.
        await transaction.CommitAsync(ct);
    }

}
