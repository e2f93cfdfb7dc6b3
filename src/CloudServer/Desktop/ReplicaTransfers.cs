/*
 * Defines the records for chunked replica transfers and ReplicaDependencies, which sums up the
 * rows of a batch as sets of string keys that are written and read. Add turns each row into a row
 * key, an entity key for a single Guid "Id" key, cash and inventory policy keys chosen by table,
 * and entity keys found by walking the before and after JSON. Intersects treats two summaries as
 * conflicting when either is unknown or when one's writes meet the other's writes or reads.
 * UnionWith folds another summary into this one.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CloudServer.Models.Entities;
using Npgsql;

namespace CloudServer.Desktop;

public sealed record ReplicaChunkInfo(
    int Index, int Rows, int Bytes, string Hash);

public sealed record ReplicaTransferManifest(
    Guid Id,
    string Kind,
    Guid BatchId,
    string BatchHash,
    long Cursor,
    long Rows,
    List<ReplicaChunkInfo> Chunks,
    string RootHash);

public sealed record ReplicaTransferChunk(int Index, string Payload, string Hash);

public sealed class ReplicaDependencies
{
    /// <summary>
    /// Reference properties whose target entity counts as written, not just read, by the row.
    /// </summary>
    private static readonly HashSet<string> aggregateReferences =
    [
        "ProductId", "MembershipId", "TrainingPackageId", "PackageId",
        "ShiftId", "SessionId", "SaleId", "PurchaseId", "SupplierId",
        "SettlementId", "EntryId", "PaymentId", "RuleId"
    ];
    private static readonly HashSet<string> inventory =
    [
        "TenantProducts", "TenantBranchStocks", "TenantStockMovements",
        "TenantStockOperations", "TenantSales", "TenantSaleRefunds",
        "TenantPurchases"
    ];
    /// <summary>
    /// TenantSales, TenantSaleRefunds and TenantPurchases are in both this set and the inventory
    /// set, so they read both policy keys.
    /// </summary>
    private static readonly HashSet<string> financial =
    [
        "TenantMemberships", "TenantTrainingPackages", "TenantTrainingSessions",
        "TenantPayments", "TenantSales", "TenantSaleRefunds", "TenantPurchases",
        "TenantSupplierPayments", "TenantExpenses", "TenantCashShifts",
        "TenantCashMovements", "TenantCommissionPolicies", "TenantCommissionEntries",
        "TenantCommissionSettlements", "TenantCommissionClaims", "TenantRecurringExpenses",
        "TenantRecurringExpenseOccurrences"
    ];
    private readonly HashSet<string> writes = [];
    private readonly HashSet<string> reads = [];
    /// <summary>
    /// Set by a missing baseline, excessive nesting or unparsable nested JSON, and never cleared.
    /// It makes Intersects true against any other summary.
    /// </summary>
    private bool unknown;

    /// <summary>
    /// Read-read overlap is not a conflict. If A writes entity:x and B only reads it, this is true;
    /// if both only read it, it is false.
    /// </summary>
    public bool Intersects(ReplicaDependencies other) =>
        unknown || other.unknown ||
        writes.Overlaps(other.writes) || writes.Overlaps(other.reads) || reads.Overlaps(other.writes);

    public void UnionWith(ReplicaDependencies other)
    {
        writes.UnionWith(other.writes);
        reads.UnionWith(other.reads);
        unknown |= other.unknown;
    }

    public void Add(ReplicaRow row, JsonElement? before, bool missingBaseline)
    {
        unknown |= missingBaseline;
        // Sorting by ordinal name makes the key independent of property order. The key
        // {"B":1,"A":"X"} in table T gives row:T:A="x";B=1, because GetRawText keeps a string's
        // quotes and the text is lowercased.
        var properties = row.Key.EnumerateObject()
            .OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();
        writes.Add("row:" + row.Table + ":" +
            string.Join(";",
                properties.Select(p =>
                    p.Name + "=" + p.Value.GetRawText().ToLowerInvariant())));
        // A single Guid Id key also yields entity:<guid>, which meets the entity keys that other
        // rows add for properties referencing that id.
        if (properties.Length == 1 && properties[0].Name == "Id" &&
            properties[0].Value.ValueKind == JsonValueKind.String &&
            properties[0].Value.TryGetGuid(out var entity))
        {
            writes.Add("entity:" + entity);
        }
        // Writing TenantSettings writes the cash policy, which every financial table reads, so
        // they conflict across batches.
        if (row.Table == "TenantSettings") writes.Add("policy:cash");
        else if (financial.Contains(row.Table)) reads.Add("policy:cash");
        if (row.Table == "TenantInventoryConfigs") writes.Add("policy:inventory");
        else if (inventory.Contains(row.Table)) reads.Add("policy:inventory");
        if (before.HasValue) References(before.Value, row.Table);
        if (row.Data.HasValue) References(row.Data.Value, row.Table);
    }

    private void References(
        JsonElement value,
        string table,
        string property = "",
        int depth = 0)
    {
        // Nesting deeper than 32 levels stops the walk and marks the summary unknown instead of
        // recursing further.
        if (depth > 32) { unknown = true; return; }
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in value.EnumerateObject())
                References(child.Value, table, child.Name, depth + 1);
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            // Array elements inherit the enclosing property name, so each Guid in an array under
            // "MemberIds" is checked.
            foreach (var child in value.EnumerateArray())
                References(child, table, property, depth + 1);
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            // && binds tighter than ||, so the reference is also written when the property is in
            // aggregateReferences, or when the table is financial and the property is MemberId or
            // TrainerId.
            if (property is not "GymId" && (property.EndsWith("Id", StringComparison.Ordinal) ||
                property.EndsWith("Ids", StringComparison.Ordinal)) &&
                value.TryGetGuid(out var id) && id != Guid.Empty)
            {
                var entity = "entity:" + id;
                reads.Add(entity);
                if (aggregateReferences.Contains(property) ||
                    financial.Contains(table) &&
                    property is "MemberId" or "TrainerId")
                    writes.Add(entity);
            }
            // A string under a property ending in "Json" is parsed and walked as nested JSON. Any
            // parse failure marks the summary unknown.
            if (property.EndsWith("Json", StringComparison.Ordinal))
            {
                try
                {
                    using var nested = JsonDocument.Parse(value.GetString()!);
                    References(nested.RootElement, table, property, depth + 1);
                }
                catch (JsonException) { unknown = true; }
            }
        }
    }
}
