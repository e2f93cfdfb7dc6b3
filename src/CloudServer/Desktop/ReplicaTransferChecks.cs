namespace CloudServer.Desktop;

/// <summary>The bounds every replica payload keeps, and the identity hash of a whole transaction.</summary>
public sealed partial class ReplicaTransfers
{
    const int MaxRows = 1_000_000;
    const int MaxRowBytes = 1 << 20;

    public static void CheckBounds(IReadOnlyCollection<ReplicaRow> rows)
    {
        if (rows.Count > MaxRows)
            throw new OfflineRequestException(413, "حجم النسخة يتجاوز الحد المسموح للنقل", "offline_request_rejected");
        foreach (var row in rows)
            if (string.IsNullOrEmpty(row.Table) || row.Table.Length > 128 || row.Key.ValueKind != System.Text.Json.JsonValueKind.Object
                || row.Data is { } data && (data.ValueKind != System.Text.Json.JsonValueKind.Object || data.GetRawText().Length > MaxRowBytes))
                throw new OfflineRequestException(400, "سجل مزامنة غير صالح أو يتجاوز الحجم المسموح", "offline_request_rejected");
    }

    /// <summary>The same hash <see cref="FinancialReconciliation.BatchHash"/> stores for an applied batch.</summary>
    public static string BatchHash(ReplicaBatch batch) => FinancialReconciliation.BatchHash(batch);
}
