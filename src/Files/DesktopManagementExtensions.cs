/*
 * Reconciles desktop batches of replica rows for one gym and installation against a fresh platform
 * snapshot, and produces either a rolled-back preview or a committed decision. Build does the core
 * work: it validates the submitted rows and receipt numbers and skips batches already
 * acknowledged. It then replays each incoming row over a dictionary of current rows, merging
 * conflicting updates three-way against a baseline, and finally recomputes expected cash for
 * touched pending shifts. Preview and Approve both run Build inside a transaction, apply the plan,
 * re-read stored hashes and check documents and plan quotas. Preview then rolls back, while
 * Approve records batch hashes and a decision row before committing; Decisions pages those
 * decisions by cursor.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer.Desktop;

/// <summary>
/// Typed queries go through db and raw SQL goes through the connection from replica.Connection;
/// Preview and Approve clear db's change tracker when they finish.
/// </summary>
public sealed class FinancialReconciliation(CloudDb db, OfflineReplication replica)
{
    /// <summary>
    /// Upper-case hex SHA-256 of the JSON form under the shared serializer options, so any change
    /// in serialized content changes the digest.
    /// </summary>
    public static string Digest<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, DesktopSyncService.Json)));
    /// <summary>
    /// Uses default serializer options rather than DesktopSyncService.Json, so it differs from
    /// Digest for the same batch. The value is stored in DesktopAppliedBatches and later compared
    /// in Acknowledged, so both sides must keep using this method.
    /// </summary>
    public static string BatchHash(ReplicaBatch value)
    {
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    }
    /// <summary>
    /// Columns merged as deltas: result = platform value + desktop value − baseline value. Example:
    /// baseline AmountPaid 100, desktop sends 150, platform now holds 120, so the merged value is
    /// 170.
    /// </summary>
    static readonly Dictionary<string, string[]> Additive = new()
    {
        ["TenantMemberships"] = ["AmountPaid"],
        ["TenantTrainingPackages"] = ["AmountPaid"],
        ["TenantProducts"] = ["StockQuantity"],
        ["TenantBranchStocks"] = ["Quantity", "Version"],
        ["TenantClassSessions"] = ["CurrentBookings"],
        ["TenantSuppliers"] = ["Version"],
        ["TenantCashShifts"] = ["ExpectedAmount"]
    };
    /// <summary>
    /// Append-only tables: a row from these whose BeforeHash differs from the current hash is
    /// refused, so each can only be inserted once with identical content.
    /// </summary>
    static readonly HashSet<string> Immutable =
    [
        "TenantPayments", "TenantCashMovements", "TenantStockMovements", "TenantCommissionEntries",
        "TenantCommissionClaims", "TenantSupplierPayments", "TenantCommissionSettlements", "TenantSaleRefunds"
    ];
    /// <summary>
    /// Key properties are sorted by name, so their order in the JSON does not matter; GetString
    /// throws when a key value is not a JSON string.
    /// </summary>
    public static string Key(ReplicaRow row) => row.Table + ":" + string.Join(";", row.Key.EnumerateObject().OrderBy(p => p.Name).Select(p => p.Name + "=" + p.Value.GetString()));
    /// <summary>
    /// PostgreSQL hashes the jsonb text form, which normalizes key order and whitespace, so the
    /// result matches what the database would hash for the stored row rather than the raw text
    /// sent. Each call costs one round trip and yields lower-case hex.
    /// </summary>
    public async Task<string> RowHash(JsonElement data, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        await using var q = new Npgsql.NpgsqlCommand("SELECT encode(sha256(convert_to(@data::jsonb::text,'UTF8')),'hex')", c);
        q.Parameters.AddWithValue("data", data.GetRawText());
        return (string)(await q.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// A 409 with code reconciliation_rejected marks business conflicts; shape and scope errors use
    /// 400 or 403 instead.
    /// </summary>
    static OfflineRequestException Refuse(string message) => new(409, message, "reconciliation_rejected");
    /// <summary>
    /// Compares raw text, so numerically equal values spelled differently, such as 1.0 and 1, count
    /// as different.
    /// </summary>
    static bool Same(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();
    async Task ValidateSource(Guid gym, ReconciliationSource source, CancellationToken ct)
    {
        // Requires a non-empty source id and 1 to 50000 batches. Batch ids must be distinct,
        // non-empty and different from the source id, and no batch may be empty. There may be at
        // most 50000 rows in total and at most 50000 baselines.
        if (source.Id == Guid.Empty || source.Batches.Count is < 1 or > 50000 || source.Batches.Any(b => b.Id == Guid.Empty || b.Id == source.Id || b.Rows.Count == 0)
            || source.Batches.Select(b => b.Id).Distinct().Count() != source.Batches.Count || source.Batches.Sum(b => (long)b.Rows.Count) > 50000 || source.Baselines.Count > 50000)
            throw new OfflineRequestException(400, "دفعات التسوية غير مكتملة أو تتجاوز الحد المسموح؛ لا تُجزّأ المعاملة.");
        foreach (var row in source.Batches.SelectMany(b => b.Rows).Concat(source.Baselines))
        {
            // The table name must match exactly one spec; SingleOrDefault throws if two specs
            // share a name.
            var spec = replica.Specs.SingleOrDefault(s => s.Name == row.Table) ?? throw new OfflineRequestException(400, "Unsupported reconciliation table");
            // A null body means a hard delete, which this merge never accepts.
            if (row.Data is not { } body) throw Refuse("الحذف الصلب لا يُسوّى بجمع الأرصدة؛ استخدم إجراء الإلغاء الموثق في النظام.");
            // The body must hold exactly the spec's columns and the key exactly the spec's keys.
            // Every key value must be a non-empty GUID string equal to the same column in the
            // body. Gym-scoped tables must carry the caller's gym as GymId.
            if (body.ValueKind != JsonValueKind.Object || !body.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(spec.Columns.Order()) || row.Key.ValueKind != JsonValueKind.Object || !row.Key.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(spec.Keys.Order()) || spec.Keys.Any(k => row.Key.GetProperty(k).ValueKind != JsonValueKind.String || !row.Key.GetProperty(k).TryGetGuid(out Guid id) || id == Guid.Empty || body.GetProperty(k).ValueKind != JsonValueKind.String || !body.GetProperty(k).TryGetGuid(out Guid value) || id != value) || (spec.HasGym && (body.GetProperty("GymId").ValueKind != JsonValueKind.String || !body.GetProperty("GymId").TryGetGuid(out Guid rowGym) || rowGym != gym)))
                throw new OfflineRequestException(403, "نطاق أو شكل سجل التسوية غير صالح");
            // The hash the desktop supplied must equal the database-computed hash of the body.
            if (await RowHash(body, ct) != row.Hash) throw new OfflineRequestException(400, "بصمة سجل التسوية غير صحيحة");
        }
    }
    /// <summary>
    /// Returns true when this batch id was already applied for the gym and installation, letting
    /// Build skip it so a retry is idempotent. The same id with different content is refused.
    /// </summary>
    async Task<bool> Acknowledged(Guid gym, Guid installation, ReplicaBatch batch, CancellationToken ct)
    {
        var c = await replica.Connection(ct);
        await using var q = new Npgsql.NpgsqlCommand("SELECT \"Hash\" FROM cloud.\"DesktopAppliedBatches\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", c);
        q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("installation", installation); q.Parameters.AddWithValue("id", batch.Id);
        var existing = await q.ExecuteScalarAsync(ct) as string;
        if (existing is not null && existing != BatchHash(batch)) throw Refuse("مرجع معاملة سابق له محتوى مختلف؛ لم تُنفذ التسوية.");
        return existing is not null;
    }
    /// <summary>
    /// rows starts as a copy of the snapshot and is overwritten after each accepted incoming row,
    /// so later rows in the same source see earlier ones as the current platform state.
    /// </summary>
    async Task<(ReconciliationPreview Preview, ReplicaBatch Batch)> Build(Guid gym, Guid installation, ReconciliationSource source, ReplicaSnapshot snapshot, CancellationToken ct)
    {
        await ValidateSource(gym, source, ct);
        await ValidateReceipts(installation, source, ct);
        ReplicaTransfers.CheckBounds(snapshot.Rows);
        // ToDictionary throws on duplicate keys. initial stays unchanged and is used for the
        // change list and for the approved-shift check on new movements.
        var initial = snapshot.Rows.ToDictionary(Key);
        var rows = new Dictionary<string, ReplicaRow>(initial);
        // Baselines are indexed by key plus hash; duplicates with the same key and hash keep the
        // first.
        var baselines = source.Baselines.GroupBy(r => Key(r) + ":" + r.Hash).ToDictionary(g => g.Key, g => g.First());
        // submitted counts only batches not yet acknowledged.
        var applied = new List<ReplicaRow>(); var submitted = 0;
        // Holds key:hash pairs produced in this run; those versions skip the journal lookup
        // because they came from earlier rows of the same source.
        var accepted = new HashSet<string>();
        foreach (var batch in source.Batches)
        {
            if (await Acknowledged(gym, installation, batch, ct)) continue;
            submitted++;
            foreach (var incoming in batch.Rows)
            {
                var key = Key(incoming);
                rows.TryGetValue(key, out var current);
                if (current?.Data is { } currentData && incoming.Table == "TenantCashShifts")
                {
                    var status = currentData.GetProperty("Status").GetString();
                    if (status == "Approved") throw Refuse("لا تُعاد كتابة وردية معتمدة. استخدم تصحيحًا موثقًا في وردية جديدة.");
                }
                // A new cash movement is refused when its ShiftId points at a shift that is
                // Approved in the initial snapshot.
                if (incoming.Table == "TenantCashMovements" && incoming.BeforeHash is null && initial.Values.Any(r => r.Table == "TenantCashShifts" && r.Key.GetProperty("Id").GetGuid() == incoming.Data!.Value.GetProperty("ShiftId").GetGuid() &&
                    r.Data!.Value.GetProperty("Status").GetString() == "Approved"))
                    throw Refuse("لا تُضاف حركة إلى وردية معتمدة؛ يلزم تصحيح الصندوق في وردية جديدة.");
                var next = incoming;
                // When BeforeHash equals the current hash (both null for a new row), the incoming
                // row is taken as sent; otherwise it is merged three-way.
                if (current?.Hash != incoming.BeforeHash)
                {
                    // An append-only financial row may have the same ID but a different hash.
                    // Treating it as an ordinary update would let validation hide a duplicate charge/payment.
                    if (incoming.BeforeHash is null || current?.Data is null || Immutable.Contains(incoming.Table))
                        throw Refuse("تعارض هوية مستند أو حركة غير قابلة للجمع. لا تُكرر الوصولات أو تستبدل الحركات المالية.");
                    if (!baselines.TryGetValue(key + ":" + incoming.BeforeHash, out var baseline) || baseline.Data is null) throw Refuse("النسخة السابقة الموثقة غير متاحة لكل العمليات؛ لا يمكن تخمين فروق الأرصدة.");
                    // A baseline not produced in this run must appear in the platform journal as a
                    // Hash or BeforeHash of the same table and key.
                    if (!accepted.Contains(key + ":" + baseline.Hash))
                    {
                        var c = await replica.Connection(ct);
                        await using var q = new Npgsql.NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"DesktopJournal\" WHERE \"GymId\"=@gym AND \"Table\"=@table AND \"Key\"=@key::jsonb AND (\"Hash\"=@hash OR \"BeforeHash\"=@hash))", c);
                        q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("table", incoming.Table); q.Parameters.AddWithValue("key", incoming.Key.GetRawText()); q.Parameters.AddWithValue("hash", baseline.Hash);
                        if (await q.ExecuteScalarAsync(ct) is not true) throw Refuse("النسخة السابقة لا تطابق تاريخ المنصة؛ لم تُعتمد التسوية.");
                    }
                    // Starts from the platform's current row, and only fields the desktop changed
                    // relative to the baseline are written into it.
                    var row = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(current!.Data!.Value)!;
                    var baseData = baseline.Data.Value; var incomingData = incoming.Data!.Value;
                    if ((incoming.Table == "TenantCashShifts" && (current.Data?.GetProperty("Status").GetString() == "Approved" || baseData.GetProperty("Status").GetString() == "Approved")) || Immutable.Contains(incoming.Table)) throw Refuse("لا تُعاد كتابة وردية معتمدة أو حركة مالية سابقة. يلزم تصحيح موثق في وردية جديدة.");
                    foreach (var field in incomingData.EnumerateObject())
                    {
                        // GetProperty would throw on a missing column, but ValidateSource
                        // guarantees that baseline and incoming carry the same spec columns.
                        var currentField = baseData.GetProperty(field.Name);
                        if (!Same(currentField, field.Value))
                        {
                            var target = row![field.Name];
                            // The later timestamp wins; a null platform value is replaced and
                            // non-string values are left alone. An unparsable string throws from
                            // DateTime.Parse.
                            if (field.Name == "UpdatedAt")
                            {
                                if (target.ValueKind == JsonValueKind.Null) row[field.Name] = field.Value;
                                else if (field.Value.ValueKind != JsonValueKind.String || target.ValueKind != JsonValueKind.String) continue;
                                else if (DateTime.Parse(field.Value.GetString()!, CultureInfo.InvariantCulture) > DateTime.Parse(target.GetString()!, CultureInfo.InvariantCulture)) row[field.Name] = field.Value;
                            }
                            else if (Additive.TryGetValue(incoming.Table, out var numeric) && numeric.Contains(field.Name))
                            {
                                if (currentField.ValueKind != JsonValueKind.Number || target.ValueKind != JsonValueKind.Number || field.Value.ValueKind != JsonValueKind.Number) throw Refuse("الرصيد السابق أو الحالي غير قابل للمطابقة الرقمية.");
                                // Example: baseline StockQuantity 20, desktop 15 (−5), platform 18
                                // gives 18 + 15 − 20 = 13.
                                row[field.Name] = JsonSerializer.SerializeToElement(target.GetDecimal() + field.Value.GetDecimal() - currentField.GetDecimal());
                            }
                            else
                            {
                                // Any other field is taken only if the platform has not also
                                // changed it since the baseline. It must also not be a status,
                                // approval, deletion or gym field, and the row must not come from
                                // the settings or policy tables.
                                if (!Same(target, currentField) || field.Name is "IsDeleted" or "GymId" or "Status" or "ApprovedAt" or "ApprovedById" || incoming.Table is "TenantSettings" or "TenantInventoryConfigs" or "TenantCommissionPolicies")
                                    throw Refuse("يوجد تعديل متنافس على مستند أو حالة أو سياسة. عالجه بإجراء النظام قبل التسوية.");
                                row[field.Name] = field.Value;
                            }
                        }
                    }
                    var merged = JsonSerializer.SerializeToElement(row);
                    // BeforeHash now points at the platform's current hash, and Hash is recomputed
                    // for the merged body.
                    next = incoming with { Data = merged, BeforeHash = current.Hash, Hash = await RowHash(merged, ct) };
                }
                // For a new stock movement, BalanceAfter is recomputed from the snapshot's branch
                // quantity plus deltas of new movements already applied in this run. Example:
                // quantity 10, earlier movement −3, this −4 gives 3; a delta of −8 would give −1
                // and is refused.
                if (incoming.Table == "TenantStockMovements" && incoming.BeforeHash is null)
                {
                    var input = next.Data!.Value;
                    var product = input.GetProperty("ProductId").GetGuid(); var branch = input.GetProperty("BranchId").GetGuid();
                    // SingleOrDefault yields 0 when the branch has no stock row and throws when it
                    // has several; checked raises OverflowException on int overflow.
                    var admitted = checked(snapshot.Rows.Where(r => r.Table == "TenantBranchStocks" && r.Data!.Value.GetProperty("ProductId").GetGuid() == product && r.Data.Value.GetProperty("BranchId").GetGuid() == branch).Select(r => r.Data!.Value.GetProperty("Quantity").GetInt32()).SingleOrDefault()
                        + applied.Where(r => r.Table == "TenantStockMovements" && r.BeforeHash is null && r.Data!.Value.GetProperty("ProductId").GetGuid() == product && r.Data.Value.GetProperty("BranchId").GetGuid() == branch).Sum(r => r.Data!.Value.GetProperty("Delta").GetInt32()));
                    var balance = checked(admitted + input.GetProperty("Delta").GetInt32());
                    if (balance < 0) throw Refuse("التسوية تجعل رصيد المخزون سالبًا؛ لم تُعتمد.");
                    var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(input)!;
                    values["BalanceAfter"] = JsonSerializer.SerializeToElement(balance);
                    var adjusted = JsonSerializer.SerializeToElement(values);
                    next = next with { Data = adjusted, Hash = await RowHash(adjusted, ct) };
                }
                applied.Add(next);
                // Stored with a null BeforeHash so later comparisons in this run use only the
                // row's Hash.
                rows[key] = next with { BeforeHash = null };
                // Indexed by the desktop's original hash, so a later desktop row whose BeforeHash
                // is that hash can still merge even if merging changed the stored hash.
                baselines[key + ":" + incoming.Hash] = incoming;
                accepted.Add(key + ":" + incoming.Hash);
            }
        }
        // ToList is needed because rows is modified inside the loop.
        foreach (var shift in rows.Values.Where(r => r.Table == "TenantCashShifts" && r.Data!.Value.GetProperty("Status").GetString() == "PendingApproval").ToList())
        {
            // Only shifts whose row or cash movements were applied in this run are recomputed.
            var shiftId = shift.Key.GetProperty("Id").GetGuid(); if (!applied.Any(r => (r.Table == "TenantCashShifts" && Key(r) == Key(shift)) || (r.Table == "TenantCashMovements" && r.Data!.Value.GetProperty("ShiftId").GetGuid() == shiftId))) continue;
            var movementTotal = rows.Values.Where(r => r.Table == "TenantCashMovements" && r.Data!.Value.GetProperty("ShiftId").GetGuid() == shiftId).Sum(r => r.Data!.Value.GetProperty("Amount").GetDecimal());
            // Expected cash is the opening amount plus the sum of all movement amounts for the
            // shift. Example: opening 200 with movements 50 and −20 gives 230.
            var expected = shift.Data!.Value.GetProperty("OpeningAmount").GetDecimal() + movementTotal;
            if (shift.Data.Value.GetProperty("ExpectedAmount").ValueKind == JsonValueKind.Number && shift.Data.Value.GetProperty("ExpectedAmount").GetDecimal() == expected) continue;
            var converged = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(shift.Data.Value)!; converged["ExpectedAmount"] = JsonSerializer.SerializeToElement(expected);
            var data = JsonSerializer.SerializeToElement(converged);
            // The recomputed shift becomes an extra update chained from the shift's current hash.
            var updated = shift with { Data = data, BeforeHash = shift.Hash, Hash = await RowHash(data, ct) };
            applied.Add(updated); rows[Key(shift)] = updated with { BeforeHash = null };
        }
        // Lists every key that is new or whose hash changed; the old side is null for new rows.
        var changes = rows.Where(p => !initial.TryGetValue(p.Key, out var old) || p.Value.Hash != old.Hash).Select(p => new ReconciliationChange(initial.GetValueOrDefault(p.Key), p.Value)).ToList();
        // Maps each Id to FullName, or else Name, of the first row carrying it across all tables,
        // with null names becoming an empty string.
        var labels = rows.Values.Where(r => r.Key.TryGetProperty("Id", out _) && r.Data is not null && (r.Data.Value.TryGetProperty("FullName", out _) || r.Data.Value.TryGetProperty("Name", out _))).GroupBy(r => r.Key.GetProperty("Id").GetGuid()).ToDictionary(g => g.Key, g => { var d = g.First().Data!.Value; return (d.TryGetProperty("FullName", out var name) ? name : d.GetProperty("Name")).GetString() ?? ""; });
        // The digest covers the source, the snapshot and the plan, so any platform change between
        // two Builds yields a different value; it is passed as the preview's first value.
        var digest = Digest(new { source, @base = snapshot, changed = applied });
        return (new ReconciliationPreview(digest, submitted, changes, snapshot.Cursor) { Labels = labels }, new ReplicaBatch(source.Id, applied));
    }
    /// <summary>
    /// Each new payment's ReceiptNumber must lie inside an inclusive range reserved for this
    /// installation, and rows of already-acknowledged batches are checked too.
    /// </summary>
    async Task ValidateReceipts(Guid installation, ReconciliationSource source, CancellationToken ct)
    {
        var ranges = await db.Database.SqlQueryRaw<OfflineLicensingService.ReceiptRange>("SELECT \"Start\",\"End\" FROM cloud.\"DesktopReceiptReservations\" WHERE \"InstallationId\"={0}", installation).ToListAsync(ct);
        foreach (var row in source.Batches.SelectMany(b => b.Rows).Where(r => r.Table == "TenantPayments" && r.BeforeHash is null))
        {
            var number = row.Data!.Value.GetProperty("ReceiptNumber").GetInt64();
            if (!ranges.Any(r => r.Start <= number && r.End >= number)) throw new OfflineRequestException(403, "رقم الوصل خارج نطاق الجهاز المحجوز.");
        }
    }
    public async Task<ReconciliationPreview> Preview(Guid gym, Guid installation, ReconciliationSource source, CancellationToken ct)
    {
        // Everything runs inside a transaction that is rolled back at the end, so the preview
        // leaves no stored changes.
        var c = await replica.Connection(ct); await using var tx = await c.BeginTransactionAsync(ct);
        var snapshot = await replica.Snapshot(gym, ct, tx);
        var plan = await Build(gym, installation, source, snapshot, ct);
        // The plan is applied so that VerifyStored and ValidateDocuments can read the resulting
        // state.
        if (plan.Batch.Rows.Count > 0) await replica.Apply(gym, installation, plan.Batch, installation + ":" + source.Id, ct, tx, false, true);
        await VerifyStored(gym, plan.Batch, ct);
        await ValidateDocuments(gym, plan.Batch, ct);
        await tx.RollbackAsync(ct); db.ChangeTracker.Clear(); return plan.Preview;
    }
    async Task VerifyStored(Guid gym, ReplicaBatch batch, CancellationToken ct)
    {
        // Only the last row per key matters, because it is the state expected to remain stored.
        foreach (var group in batch.Rows.GroupBy(Key))
        {
            var final = group.Last();
            var stored = await replica.ReadRow(gym, final.Table, final.Key, ct);
            // A stored hash different from the planned one means the database changed a value
            // while saving it, so the plan shown for review would not match.
            if (stored?.Hash != final.Hash) throw Refuse("يتغير تمثيل قيمة عند حفظها في قاعدة البيانات؛ لم تُعتمد خطة بأرقام تختلف عما عُرض للمراجعة.");
        }
    }
    async Task ValidateDocuments(Guid gym, ReplicaBatch batch, CancellationToken ct)
    {
        // Collects the ids of new payments, which are the rows the document checks apply to.
        var receipts = batch.Rows.Where(r => r.Table == "TenantPayments" && r.BeforeHash is null && r.Data is not null).Select(r => r.Data!.Value.GetProperty("Id").GetGuid()).ToArray();
        if (receipts.Length != 0 && await db.TenantPayments.IgnoreQueryFilters().Where(p => p.GymId == gym && receipts.Contains(p.Id) && !p.IsDeleted && p.MembershipId != null)
            .Join(db.TenantMemberships.IgnoreQueryFilters(), p => p.MembershipId, m => (Guid?)m.Id, (p, m) => m.Status == "Cancelled" || m.IsDeleted).AnyAsync(b => b, ct))
            throw Refuse("لا تُسجل دفعة جديدة على اشتراك ملغى أو محذوف.");
        if (receipts.Length != 0 && await db.TenantSettings.IgnoreQueryFilters().AnyAsync(s => s.GymId == gym && !s.IsDeleted && s.CashControlEnabled, ct))
        {
            var c = await replica.Connection(ct);
            // True when a new cash payment's receipt and receipt-void movements do not sum to its
            // amount, or to 0 when the payment is deleted.
            await using var cash = new Npgsql.NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantPayments\" p WHERE p.\"GymId\"=@gym AND p.\"Id\"=ANY(@ids) AND p.\"Method\"='Cash' AND (SELECT COALESCE(sum(m.\"Amount\"),0) FROM cloud.\"TenantCashMovements\" m WHERE m.\"GymId\"=@gym AND m.\"SourceId\"=p.\"Id\" AND m.\"Kind\" IN ('receipt','receipt-void'))<>CASE WHEN p.\"IsDeleted\" THEN 0 ELSE p.\"Amount\" END)", c);
            cash.Parameters.AddWithValue("gym", gym); cash.Parameters.AddWithValue("ids", receipts);
            if (await cash.ExecuteScalarAsync(ct) is bool b && b) throw Refuse("الوصل النقدي لا يطابق حركة الصندوق الأصلية؛ لا تُنشأ حركة نقدية بالتخمين أثناء التسوية.");
        }
        // SingleAsync throws when the gym does not exist; with no active plan the quota check is
        // skipped.
        var planId = await db.Gyms.Where(g => g.Id == gym).Select(g => g.ActivePlanId).SingleAsync(ct);
        if (planId is { } id)
        {
            var quota = await db.SubscriptionPlans.SingleAsync(p => p.Id == id, ct);
            // Counts of non-deleted members and branches after applying must not exceed the plan's
            // limits.
            if (await db.TenantMembers.IgnoreQueryFilters().CountAsync(m => m.GymId == gym && !m.IsDeleted, ct) > quota.MaxMembers ||
                await db.GymBranches.IgnoreQueryFilters().CountAsync(b => b.GymId == gym && !b.IsDeleted, ct) > quota.MaxBranches)
                throw Refuse("تجاوزت التسوية حدود باقة الصالة للأعضاء أو الفروع.");
        }
    }
    public async Task<ReconciliationDecision> Approve(Guid gym, Guid installation, Guid owner, ReconciliationApproval approval, CancellationToken ct)
    {
        // The trimmed reason must be 10 to 1000 characters, and the operations must be confirmed
        // as independent.
        if (!approval.IndependentOperations || string.IsNullOrWhiteSpace(approval.Reason) || approval.Reason.Trim().Length is < 10 or > 1000) throw new OfflineRequestException(400, "أكد أن العمليات مستقلة واكتب سبب التسوية من 10 إلى 1000 حرف.");
        // The transaction is disposed in the finally block, so any exit before the commit leaves
        // nothing committed.
        var c = await replica.Connection(ct); var tx = await c.BeginTransactionAsync(ct);
        try
        {
            var snapshot = await replica.Snapshot(gym, ct, tx);
            var hash = Digest(approval);
            await using (var existing = new Npgsql.NpgsqlCommand("SELECT \"Hash\",\"Decision\"::text FROM cloud.\"DesktopReconciliationDecisions\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Id\"=@id", c))
            {
                Params(existing); await using var reader = await existing.ExecuteReaderAsync(ct);
                // A decision already stored for this source id is returned again when the approval
                // hash matches; any other hash is a 409.
                if (await reader.ReadAsync(ct))
                {
                    if (reader.GetString(0) != hash) throw new OfflineRequestException(409, "مرجع التسوية مستخدم لقرار مختلف.", "reconciliation_identity_mismatch");
                    var stored = JsonSerializer.Deserialize<ReconciliationDecision>(reader.GetString(1), DesktopSyncService.Json)!;
                    return stored;
                }
            }
            var plan = await Build(gym, installation, approval.Source, snapshot, ct);
            // The plan must produce the same revision the owner previewed; otherwise the platform
            // changed in between.
            if (plan.Preview.Revision != approval.Revision) throw Refuse("تغيرت بيانات المنصة منذ فتح خطة التسوية. حدّث الخطة قبل الاعتماد.");
            if (plan.Batch.Rows.Count > 0) await replica.Apply(gym, installation, plan.Batch, installation + ":" + approval.Source.Id, ct, tx, false, true);
            await VerifyStored(gym, plan.Batch, ct);
            await ValidateDocuments(gym, plan.Batch, ct);
            // Every batch is recorded, including ones already acknowledged; ON CONFLICT DO NOTHING
            // keeps any existing record.
            foreach (var batch in approval.Source.Batches)
            {
                await using var q = new Npgsql.NpgsqlCommand("INSERT INTO cloud.\"DesktopAppliedBatches\"(\"GymId\",\"InstallationId\",\"Id\",\"Hash\") VALUES(@gym,@installation,@id,@hash) ON CONFLICT DO NOTHING", c);
                q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("installation", installation); q.Parameters.AddWithValue("id", batch.Id); q.Parameters.AddWithValue("hash", BatchHash(batch)); await q.ExecuteNonQueryAsync(ct);
            }
            // The decision carries a snapshot taken after applying, and that snapshot's cursor is
            // stored for paging.
            var decision = new ReconciliationDecision(approval, owner, DateTime.UtcNow, await replica.Snapshot(gym, ct, tx));
            await using (var q = new Npgsql.NpgsqlCommand("INSERT INTO cloud.\"DesktopReconciliationDecisions\"(\"GymId\",\"InstallationId\",\"Id\",\"Hash\",\"Decision\",\"Cursor\") VALUES(@gym,@installation,@id,@hash,@decision::jsonb,@cursor)", c))
            { Params(q); q.Parameters.AddWithValue("hash", hash); q.Parameters.AddWithValue("decision", JsonSerializer.Serialize(decision, DesktopSyncService.Json)); q.Parameters.AddWithValue("cursor", decision.Snapshot.Cursor); await q.ExecuteNonQueryAsync(ct); }
            await tx.CommitAsync(ct); db.ChangeTracker.Clear(); return decision;
        }
        finally { await tx.DisposeAsync(); }
        // Binds gym, installation and the approval's source id, which together identify a decision
        // row.
        void Params(Npgsql.NpgsqlCommand q) { q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("installation", installation); q.Parameters.AddWithValue("id", approval.Source.Id); }
    }
    /// <summary>
    /// Returns all decisions that share the smallest cursor greater than after, or an empty list
    /// when there are none. A caller pages forward by passing the last cursor it received.
    /// </summary>
    public async Task<List<ReconciliationDecision>> Decisions(Guid gym, Guid installation, long after, CancellationToken ct)
    {
        if (after < 0) throw new OfflineRequestException(400, "Invalid reconciliation cursor");
        var c = await replica.Connection(ct);
        await using var q = new Npgsql.NpgsqlCommand("SELECT \"Decision\"::text FROM cloud.\"DesktopReconciliationDecisions\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Cursor\"=(SELECT min(\"Cursor\") FROM cloud.\"DesktopReconciliationDecisions\" WHERE \"GymId\"=@gym AND \"InstallationId\"=@installation AND \"Cursor\">@after) ORDER BY \"Cursor\",\"CreatedAt\"", c);
        q.Parameters.AddWithValue("gym", gym); q.Parameters.AddWithValue("installation", installation); q.Parameters.AddWithValue("after", after);
        var result = new List<ReconciliationDecision>();
        await using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(JsonSerializer.Deserialize<ReconciliationDecision>(reader.GetString(0), DesktopSyncService.Json)!);
        return result;
    }
}
