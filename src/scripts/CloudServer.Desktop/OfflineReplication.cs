/*
 * Checks that a gym's data visible on the given connection still satisfies cross-table accounting
 * rules, and throws a 409 OfflineRequestException with code offline_request_rejected at the first
 * rule that fails. Each check is a single EXISTS query limited to the gym through @gym, and it
 * returns true when any row breaks the rule. The membership and training-package balance checks
 * cover only the ids that the batch touches, unless all is set. The remaining groups scan the
 * whole gym, but each runs only when the batch contains a row from one of its tables. The groups
 * run in a fixed order, so the first failing group decides the message.
 */
using System.Text.Json;
using Npgsql;

namespace CloudServer.Desktop;

public sealed partial class OfflineReplication
{
    /// <summary>
    /// When all is true, the balance checks cover every membership and package of the gym and run
    /// even when the batch touches none of them.
    /// </summary>
    private static async Task ValidateBatchInvariantsAsync(NpgsqlConnection connection, Guid gym, ReplicaBatch batch, bool all, CancellationToken ct)
    {
        // Pairs each table that owns a balance with the TenantPayments column that points at it,
        // so one query template serves both tables.
        foreach (var (table, payColumn) in new[] { ("TenantMemberships", "MembershipId"), ("TenantTrainingPackages", "TrainingPackageId") })
        {
            // Rows whose Data has no value are skipped, so they contribute no ids.
            var ids = batch.Rows
                .Where(r => r.Data.HasValue)
                .SelectMany(r =>
                {
                    // An owning row adds its own Id, and a payment row adds the id it references
                    // when that column is a string that parses as a Guid. For example, membership
                    // row A plus two payments for B gives {A, B} for the memberships pass.
                    if (r.Table == table)
                        return new[] { r.Data!.Value.GetProperty("Id").GetGuid() };
                    if (r.Table == "TenantPayments"
                        && r.Data!.Value.TryGetProperty(payColumn, out var paid)
                        && paid.ValueKind == JsonValueKind.String
                        && paid.TryGetGuid(out var paidId))
                        return new[] { paidId };
                    return Array.Empty<Guid>();
                })
                .Distinct()
                .ToArray();
            // When nothing relevant is touched and all is false, the query is skipped.
            if (ids.Length == 0 && !all)
                continue;
            // Each fragment is picked from two fixed literals. Packages are checked against the
            // currency 'IQD' and their Price, and memberships against their own Currency and
            // TotalAmount.
            var currency = table == "TenantMemberships" ? "m.\"Currency\"" : "'IQD'";
            var total = table == "TenantMemberships" ? "m.\"TotalAmount\"" : "m.\"Price\"";
            // Flags a row whose AmountPaid is negative, above its total, or different from the sum
            // of its non-deleted payments. It also flags a row with any non-deleted payment in
            // another currency, for another member, or with a non-positive amount. For example, a
            // total of 100 with payments of 40 and 70 needs AmountPaid 110, which is above 100, so
            // the row fails.
            await using var balance = new NpgsqlCommand($"SELECT EXISTS(SELECT 1 FROM cloud.\"{table}\" m WHERE m.\"GymId\"=@gym AND (@all OR m.\"Id\"=ANY(@ids)) AND (m.\"AmountPaid\"<0 OR m.\"AmountPaid\">{total} OR m.\"AmountPaid\"<>(SELECT COALESCE(sum(p.\"Amount\"),0) FROM cloud.\"TenantPayments\" p WHERE p.\"GymId\"=@gym AND p.\"{payColumn}\"=m.\"Id\" AND NOT p.\"IsDeleted\") OR EXISTS(SELECT 1 FROM cloud.\"TenantPayments\" p WHERE p.\"GymId\"=@gym AND p.\"{payColumn}\"=m.\"Id\" AND NOT p.\"IsDeleted\" AND (p.\"Currency\"<>{currency} OR p.\"MemberId\"<>m.\"MemberId\" OR p.\"Amount\"<=0))))", connection);
            balance.Parameters.AddWithValue("gym", gym);
            // When @all is true the OR short-circuits, so an empty ids array still matches every
            // row.
            balance.Parameters.AddWithValue("ids", ids);
            balance.Parameters.AddWithValue("all", all);
            if ((bool)(await balance.ExecuteScalarAsync(ct))!)
                throw new OfflineRequestException(409, "رصيد الاشتراك أو عملة الدفعة أو صاحبها غير متطابق. لم تُحفظ الدفعة.", "offline_request_rejected");
        }

        // The cash checks run across the whole gym once the batch touches shifts or movements.
        if (batch.Rows.Any(r => r.Table is "TenantCashShifts" or "TenantCashMovements"))
        {
            // Rejects a shift whose opening amount is negative or whose opening amount plus its
            // movements falls below zero. For example, opening 50 with movements totalling -80
            // gives -30.
            await using (var negative = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantCashShifts\" s WHERE s.\"GymId\"=@gym AND (s.\"OpeningAmount\"<0 OR s.\"OpeningAmount\"+(SELECT COALESCE(sum(m.\"Amount\"),0) FROM cloud.\"TenantCashMovements\" m WHERE m.\"GymId\"=@gym AND m.\"ShiftId\"=s.\"Id\")<0))", connection))
            {
                negative.Parameters.AddWithValue("gym", gym);
                // The pattern test treats a null scalar as no violation.
                if (await negative.ExecuteScalarAsync(ct) is bool overdrawn && overdrawn)
                    throw new OfflineRequestException(409, "التسوية تتجاوز النقد المتوفر في الصندوق. لم تُحفظ الدفعة.", "offline_request_rejected");
            }
            // A movement must match its shift's currency, branch and operator. IS DISTINCT FROM
            // counts two null branches as equal.
            await using (var mismatch = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantCashMovements\" m JOIN cloud.\"TenantCashShifts\" s ON s.\"Id\"=m.\"ShiftId\" WHERE m.\"GymId\"=@gym AND (m.\"Currency\"<>s.\"Currency\" OR m.\"BranchId\" IS DISTINCT FROM s.\"BranchId\" OR m.\"ActorId\"<>s.\"OperatorId\"))", connection))
            {
                mismatch.Parameters.AddWithValue("gym", gym);
                if ((bool)(await mismatch.ExecuteScalarAsync(ct))!)
                    throw new OfflineRequestException(409, "عملة حركة الصندوق أو فرعها أو موظفها لا تطابق الوردية. لم تُحفظ الدفعة.", "offline_request_rejected");
            }
            // Only shifts in PendingApproval or Approved are checked. Their ExpectedAmount must
            // equal the opening amount plus the movements, and a null ExpectedAmount counts as a
            // mismatch.
            await using (var closing = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantCashShifts\" s WHERE s.\"GymId\"=@gym AND s.\"Status\" IN ('PendingApproval','Approved') AND s.\"ExpectedAmount\" IS DISTINCT FROM s.\"OpeningAmount\"+(SELECT COALESCE(sum(m.\"Amount\"),0) FROM cloud.\"TenantCashMovements\" m WHERE m.\"GymId\"=@gym AND m.\"ShiftId\"=s.\"Id\"))", connection))
            {
                closing.Parameters.AddWithValue("gym", gym);
                if ((bool)(await closing.ExecuteScalarAsync(ct))!)
                    throw new OfflineRequestException(409, "حركات الصندوق لا تطابق إغلاق الوردية على المنصة. راجع التعارض قبل المزامنة.", "offline_request_rejected");
            }
        }

        if (batch.Rows.Any(r => r.Table is "TenantProducts" or "TenantBranchStocks" or "TenantStockMovements" or "TenantInventoryConfigs"))
        {
            // Product and branch quantities must lie between 0 and 1000000. When any inventory
            // config of the gym has BranchStockEnabled, each product's StockQuantity must also
            // equal the sum of its branch stocks.
            await using var stock = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantProducts\" p WHERE p.\"GymId\"=@gym AND (p.\"StockQuantity\"<0 OR p.\"StockQuantity\">1000000 OR (EXISTS(SELECT 1 FROM cloud.\"TenantInventoryConfigs\" c WHERE c.\"GymId\"=@gym AND c.\"BranchStockEnabled\") AND p.\"StockQuantity\"<>(SELECT COALESCE(sum(b.\"Quantity\"),0) FROM cloud.\"TenantBranchStocks\" b WHERE b.\"GymId\"=@gym AND b.\"ProductId\"=p.\"Id\")))) OR EXISTS(SELECT 1 FROM cloud.\"TenantBranchStocks\" b WHERE b.\"GymId\"=@gym AND (b.\"Quantity\"<0 OR b.\"Quantity\">1000000))", connection);
            stock.Parameters.AddWithValue("gym", gym);
            if ((bool)(await stock.ExecuteScalarAsync(ct))!)
                throw new OfflineRequestException(409, "رصيد المخزون سالب أو لا يطابق مجموع الفروع. لم تُحفظ الدفعة.", "offline_request_rejected");
        }

        if (batch.Rows.Any(r => r.Table is "TenantClassSessions" or "TenantClassBookings"))
        {
            // CurrentBookings must lie between 0 and Capacity and must equal the count of
            // non-deleted bookings whose Status is Confirmed.
            await using var sessions = new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM cloud.\"TenantClassSessions\" s WHERE s.\"GymId\"=@gym AND (s.\"CurrentBookings\"<0 OR s.\"CurrentBookings\">s.\"Capacity\" OR s.\"CurrentBookings\"<>(SELECT count(*) FROM cloud.\"TenantClassBookings\" b WHERE b.\"GymId\"=@gym AND b.\"SessionId\"=s.\"Id\" AND NOT b.\"IsDeleted\" AND b.\"Status\"='Confirmed')))", connection);
            sessions.Parameters.AddWithValue("gym", gym);
            if ((bool)(await sessions.ExecuteScalarAsync(ct))!)
                throw new OfflineRequestException(409, "حجوزات الحصة لا تطابق السعة أو عداد الحجز. لم تُحفظ الدفعة.", "offline_request_rejected");
        }

        // TenantPayments and TenantExpenses trigger this check because entries and settlements are
        // compared against them.
        if (batch.Rows.Any(r => r.Table is "TenantCommissionEntries" or "TenantCommissionSettlements" or "TenantCommissionClaims" or "TenantExpenses" or "TenantPayments"))
        {
            // Three rules are checked here. First, each entry must match its payment: its Amount
            // must equal round(ReceiptAmount*Percentage/100, 2), so 150 at 10 gives 15.00, and
            // ReceiptVoided entries carry the negated payment amount; the entry must also name the
            // trainer of the payment's training package. Second, a settlement must equal its
            // expense and the sum of its claimed entries. Third, no entry may be claimed by two
            // live settlements whose expense ApprovalStatus is 0 or 1.
            await using var commissions = new NpgsqlCommand("""
                SELECT EXISTS(
                  SELECT 1 FROM cloud."TenantCommissionEntries" e
                  JOIN cloud."TenantPayments" p ON p."Id"=e."PaymentId"
                  LEFT JOIN cloud."TenantTrainingPackages" t ON t."Id"=p."TrainingPackageId"
                  WHERE e."GymId"=@gym AND (p."GymId"<>@gym OR e."Currency"<>p."Currency" OR e."Percentage"<0 OR e."Percentage">100
                    OR e."Amount"<>round(e."ReceiptAmount"*e."Percentage"/100,2) OR e."BranchId" IS DISTINCT FROM p."BranchId"
                    OR t."Id" IS NULL OR t."TrainerId"<>e."TrainerId"
                    OR e."Kind" NOT IN ('Earned','ReceiptVoided')
                    OR e."ReceiptAmount"<>CASE WHEN e."Kind"='ReceiptVoided' THEN -p."Amount" ELSE p."Amount" END))
                OR EXISTS(
                  SELECT 1 FROM cloud."TenantCommissionSettlements" s JOIN cloud."TenantExpenses" x ON x."Id"=s."ExpenseId"
                  WHERE s."GymId"=@gym AND (x."GymId"<>@gym OR x."Amount"<>s."Amount" OR x."Currency"<>s."Currency"
                    OR s."Amount"<>(SELECT COALESCE(sum(e."Amount"),0) FROM cloud."TenantCommissionClaims" c JOIN cloud."TenantCommissionEntries" e ON e."Id"=c."EntryId" WHERE c."SettlementId"=s."Id")
                    OR EXISTS(SELECT 1 FROM cloud."TenantCommissionClaims" c JOIN cloud."TenantCommissionEntries" e ON e."Id"=c."EntryId" WHERE c."SettlementId"=s."Id" AND (e."GymId"<>@gym OR e."TrainerId"<>s."TrainerId" OR e."Currency"<>s."Currency" OR e."BranchId" IS DISTINCT FROM s."BranchId"))))
                OR EXISTS(
                  SELECT c."EntryId" FROM cloud."TenantCommissionClaims" c JOIN cloud."TenantCommissionSettlements" s ON s."Id"=c."SettlementId"
                  JOIN cloud."TenantExpenses" x ON x."Id"=s."ExpenseId"
                  WHERE s."GymId"=@gym AND NOT s."IsDeleted" AND NOT x."IsDeleted" AND x."ApprovalStatus" IN (0,1)
                  GROUP BY c."EntryId" HAVING count(*)>1)
                """, connection);
            commissions.Parameters.AddWithValue("gym", gym);
            if (await commissions.ExecuteScalarAsync(ct) is bool invalid && invalid)
                throw new OfflineRequestException(409, "قيود العمولة أو مستند صرفها غير متطابقة، أو الاستحقاق محجوز في تسويتين. لم تُحفظ الدفعة.", "offline_request_rejected");
        }

        // Purchases are rechecked when expenses change because each supplier payment is tied to an
        // expense.
        if (batch.Rows.Any(r => r.Table is "TenantPurchases" or "TenantSupplierPayments" or "TenantExpenses"))
        {
            // A supplier payment must be positive, equal its expense amount, and share currency
            // and branch with both its purchase and its expense. A purchase's Total must cover its
            // payments whose expense is not deleted and has ApprovalStatus 0 or 1. For example, a
            // total of 200 with payments of 120 and 100 gives 220, so it is rejected.
            await using var purchases = new NpgsqlCommand("""
                SELECT EXISTS(SELECT 1 FROM cloud."TenantSupplierPayments" p JOIN cloud."TenantPurchases" b ON b."Id"=p."PurchaseId" JOIN cloud."TenantExpenses" e ON e."Id"=p."ExpenseId"
                  WHERE p."GymId"=@gym AND (b."GymId"<>@gym OR e."GymId"<>@gym OR p."Amount"<=0 OR p."Amount"<>e."Amount" OR p."Currency"<>b."Currency" OR p."Currency"<>e."Currency" OR p."BranchId" IS DISTINCT FROM b."BranchId" OR p."BranchId" IS DISTINCT FROM e."BranchId"))
                OR EXISTS(SELECT 1 FROM cloud."TenantPurchases" b WHERE b."GymId"=@gym AND b."Total"<(SELECT COALESCE(sum(p."Amount"),0) FROM cloud."TenantSupplierPayments" p JOIN cloud."TenantExpenses" e ON e."Id"=p."ExpenseId" WHERE p."GymId"=@gym AND p."PurchaseId"=b."Id" AND NOT e."IsDeleted" AND e."ApprovalStatus" IN (0,1)))
                """, connection);
            purchases.Parameters.AddWithValue("gym", gym);
            if (await purchases.ExecuteScalarAsync(ct) is bool exceeded && exceeded)
                throw new OfflineRequestException(409, "تسديد المورد لا يطابق مستند الصرف أو يتجاوز قيمة الشراء المحجوزة. لم تُحفظ الدفعة.", "offline_request_rejected");
        }
    }
}
