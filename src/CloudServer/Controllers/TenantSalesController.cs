/*
 * Handles a gym's point-of-sale sales: listing, reading and summarising sales, creating a sale,
 * and recording returns against it, all limited to the current GymId through Query. Create and
 * Return follow the same order: open a transaction, take a per-gym advisory lock with Lock, replay
 * a matching idempotent request, check and move stock, then save, write an audit entry and commit.
 * Stock is kept either per branch through the inventory service or directly on the product's
 * StockQuantity, depending on inventory.Enabled. Each sale line gets a RefundableTotal when the
 * sale is created, and Return uses it to price partial refunds. Receipt shapes every sale returned
 * to the client.
 */
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/sales")]
[Authorize(Roles = Cashiers)]
[TenantScope("gym_owner")]
[SwaggerGroup(new[] { "tenant" })]
public class TenantSalesController : TenantBaseController
{
    // Used by the class-level Authorize and by Create; Return uses a narrower list without
    // Reception.
    public const string Cashiers = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception";
    private IAuditService audit;
    private TenantInventoryService inventory;
    public TenantSalesController(CloudDb db, IAuditService audit, TenantInventoryService inventory) : base(db) { this.audit = audit; this.inventory = inventory; }

    // Base query over the current gym's non-deleted sales. Date filters work on whole days: from
    // starts at midnight of its date and to ends before midnight of the following day. Both are
    // marked UTC without being converted. Search matches a substring of the sale number or the
    // notes.
    IQueryable<TenantSale> Query(DateTime? from, DateTime? to, string? search = null, int? status = null)
    {
        var q = Db.TenantSales.Where(x => x.GymId == GymId && !x.IsDeleted);
        if (from.HasValue) q = q.Where(x => x.CreatedAt >= DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Utc));
        if (to.HasValue)
        {
            // Example: a to value at 15:30 becomes 00:00 of the next day, so the whole of the to
            // day is included.
            var end = DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Utc);
            q = q.Where(x => x.CreatedAt < end);
        }
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(x => x.SaleNumber.Contains(search) || (x.Notes != null && x.Notes.Contains(search)));
        if (status.HasValue) q = q.Where(x => x.Status == status);
        return q;
    }

    static object Receipt(TenantSale x) => new
    {
        x.Id, x.GymId, x.BranchId, x.StockBranchId, x.CreatedAt, x.CashierName, x.SaleNumber, x.Notes,
        x.SubTotal, x.DiscountAmount, x.TaxAmount, x.Total, x.AmountPaid, x.ChangeDue,
        x.ReturnedAmount, x.NetTotal, x.Status, x.Items, x.Payments, x.Returns
    };

    [HttpGet]
    public async Task<IActionResult> List(DateTime? from, DateTime? to, string? search, int? status, int pageNumber = 1, int pageSize = 100)
    {
        var q = Query(from, to, search, status);
        // Page numbers below 1 become 1 and page size is clamped to 1..500. The count covers the
        // whole filtered set, so 250 sales at pageSize 100 give TotalPages 3.
        pageNumber = Math.Max(1, pageNumber); pageSize = Math.Clamp(pageSize, 1, 500);
        var count = await q.CountAsync();
        var items = await q.OrderByDescending(x => x.CreatedAt).Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync();
        return Ok(new
        {
            Items = items.Select(Receipt),
            TotalCount = count,
            pageNumber,
            pageSize,
            TotalPages = (int)Math.Ceiling(count / (double)pageSize)
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Going through Query means a deleted sale or another gym's sale returns 404 rather than
        // its data.
        var x = await Query(null, null).SingleOrDefaultAsync(x => x.Id == id);
        return x == null ? NotFound() : Ok(Receipt(x));
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary(DateTime? from, DateTime? to)
    {
        // Loads every matching sale and adds up the figures in memory. itemsCount counts only
        // units not yet returned, and an empty range gives zeros.
        var sales = await Query(from, to).AsNoTracking().ToListAsync();
        return Ok(new
        {
            count = sales.Count,
            total = sales.Sum(x => x.Total),
            returnedTotal = sales.Sum(x => x.ReturnedAmount),
            returnCount = sales.Sum(x => x.Returns.Count),
            netTotal = sales.Sum(x => x.NetTotal),
            taxTotal = sales.Sum(x => x.TaxAmount),
            discounts = sales.Sum(x => x.DiscountAmount),
            itemsCount = sales.Sum(x => x.Items.Sum(i => i.Quantity - i.ReturnedQuantity))
        });
    }

    // Polls pg_try_advisory_xact_lock on a hash of "commerce:" plus GymId every 50 ms for up to
    // about 2 seconds, and returns false on timeout. It must run inside an open transaction,
    // because the lock is held until that transaction ends. An aborted request cancels the wait.
    async Task<bool> Lock()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var ct = HttpContext.RequestAborted;
        do
        {
            var ok = await Db.Database.SqlQuery<bool>(
                $"SELECT pg_try_advisory_xact_lock(hashtext({"commerce:" + GymId})) AS \"Value\"").SingleAsync(ct);
            if (ok) return true;
            await Task.Delay(50, ct);
        } while (watch.Elapsed < TimeSpan.FromSeconds(2));
        return false;
    }
    // Returns 409 with Retry-After of 1 second. The client is asked to resend the same cart so the
    // idempotency key can match.
    IActionResult Busy()
    {
        Response.Headers.RetryAfter = "1";
        return Conflict(new { code = "commerce_busy", message = "نقطة البيع مشغولة بعملية أخرى؛ أعد المحاولة بنفس السلة بعد لحظة" });
    }
    // Returns null when no user row matches the current user id.
    async Task<string?> Cashier()
        => await Db.Users.Where(x => x.Id == CurrentUser.GetUserId()).Select(x => x.FullName).FirstOrDefaultAsync();

    // Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    // -2.35.
    static decimal Money(decimal n) => decimal.Round(n, 2, MidpointRounding.AwayFromZero);
    // Decides whether a retried request is the stored sale. The cart-level discount is recovered
    // as the stored total discount minus the line discounts. Lines and payments are compared in
    // order, so a reordered cart counts as a different request.
    static bool SameSaleRequest(TenantSale sale, TenantSaleDto request)
    {
        var lines = sale.Items;
        return sale.Notes == request.Notes
            && sale.DiscountAmount - lines.Sum(x => x.DiscountAmount) == Money(request.DiscountAmount)
            && lines.Select(x => (x.ProductId, x.Quantity, x.UnitPrice, x.DiscountAmount)).SequenceEqual(
                request.Items.Select(x => (x.ProductId, x.Quantity, x.UnitPrice, Money(x.DiscountAmount))))
            && sale.Payments.Select(x => (x.Amount, x.Method, x.Reference)).SequenceEqual(
                request.Payments.Select(x => (Money(x.Amount), x.Method, x.Reference)));
    }
    // Compares a stored return with a retried one on reason, notes, method, requested branch and
    // the ordered item list.
    static bool SameReturnRequest(TenantSaleReturnSnapshot prior, TenantReturnDto request)
        => prior.Reason == request.Reason && prior.Notes == request.Notes && prior.PaymentMethod == request.PaymentMethod
            && prior.RequestedStockReturnBranchId == request.StockReturnBranchId
            && prior.Items.Select(x => (x.SaleItemId, x.Quantity, x.Restocked)).SequenceEqual(
                request.Items.Select(x => (x.SaleItemId, x.Quantity, x.Restocked)));

    [HttpPost, Authorize(Roles = Cashiers)]
    public async Task<IActionResult> Create(TenantSaleDto d)
    {
        // Requires 1 to 100 items and 1 to 20 payments.
        if (d.Items == null || d.Items.Count == 0 || d.Items.Count > 100 || d.Payments == null || d.Payments.Count == 0 || d.Payments.Count > 20)
            return BadRequest(new { message = "أضف منتجات وطريقة تسديد صحيحة" });
        // The transaction starts before Lock so the advisory lock lasts until commit. An early
        // return disposes the transaction without committing it.
        await using var tx = await Db.Database.BeginTransactionAsync();
        if (!await Lock())
            return Busy();
        if (d.IdempotencyKey != null)
        {
            // IgnoreQueryFilters also finds deleted sales, so a key used by a deleted sale, or by
            // a sale from another operator branch, is refused instead of replayed.
            var old = await Db.TenantSales.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.GymId == GymId && x.IdempotencyKey == d.IdempotencyKey);
            if (old != null && (old.IsDeleted || old.BranchId != Db.OperatorBranch))
                return Conflict(new { message = "معرف البيع مستخدم في سياق آخر؛ ابدأ عملية جديدة" });
            if (old != null)
                return SameSaleRequest(old, d) ? Ok(Receipt(old))
                    : Conflict(new { message = "مفتاح العملية مستخدم لفاتورة مختلفة؛ حدّث السلة وابدأ عملية جديدة" });
        }
        var branchStock = await inventory.Enabled(GymId);
        if (branchStock)
        {
            // In branch-stock mode a second, blocking lock on "branches:" plus GymId is taken
            // before the operator's branch is checked as active.
            await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
            if (!Db.OperatorBranch.HasValue || !await inventory.ActiveBranch(GymId, Db.OperatorBranch.Value))
                return BadRequest(new { message = "اختر فرعًا نشطًا في نقطة البيع قبل إتمام البيع" });
        }
        var ids = d.Items.Select(x => x.ProductId).Distinct().ToList();
        var products = await Db.TenantProducts.Where(x => x.GymId == GymId && !x.IsDeleted && x.IsActive && ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);
        // Quantities are summed across repeated lines for the same product before the stock check.
        // A product that is missing, inactive or deleted rejects the whole sale.
        foreach (var g in d.Items.GroupBy(x => x.ProductId))
        {
            if (!products.TryGetValue(g.Key, out var p)) return BadRequest(new { message = "منتج غير صالح لهذه الصالة" });
            var want = g.Sum(x => x.Quantity);
            var have = branchStock ? (await inventory.Balance(GymId, Db.OperatorBranch!.Value, p.Id)).Quantity : p.StockQuantity;
            if (want > have)
                return Conflict(new { code = "stock_unavailable", message = $"المخزون غير كافٍ للمنتج {p.Name}" });
        }
        var lines = new List<TenantSaleLine>();
        foreach (var item in d.Items)
        {
            var p = products[item.ProductId];
            // The client's unit price must equal the current price exactly.
            if (item.UnitPrice != p.Price)
                return Conflict(new { code = "price_changed", message = $"تغيّر سعر {p.Name}؛ حدّث السلة" });
            // Example: price 10, quantity 3, discount 5 and tax rate 15 give lineTotal 30, tax
            // Money(25 × 15 / 100) = 3.75 and Total 28.75.
            var lineTotal = Money(p.Price * item.Quantity);
            var discount = Money(item.DiscountAmount);
            if (discount > lineTotal) return BadRequest(new { message = "خصم المنتج يتجاوز قيمته" });
            var tax = Money((lineTotal - discount) * p.TaxRate / 100m);
            lines.Add(new TenantSaleLine
            {
                ProductId = p.Id, ProductName = p.Name, Barcode = p.Barcode, Unit = p.Unit,
                Quantity = item.Quantity, UnitPrice = p.Price,
                DiscountAmount = discount, TaxRate = p.TaxRate, TaxAmount = tax,
                Total = lineTotal - discount + tax
            });
        }
        // The subtotal already includes tax, and the cart discount is taken off after tax. Change
        // must be covered by cash (method 0). For example, total 95 with card 50 and cash 60 gives
        // change 15 and is accepted, while card 120 alone gives change 25 with no cash and is
        // rejected.
        var subtotal = lines.Sum(x => x.Total);
        var extraDiscount = Money(d.DiscountAmount);
        if (extraDiscount > subtotal) return BadRequest(new { message = "الخصم يتجاوز قيمة الفاتورة" });
        var total = subtotal - extraDiscount;
        var paid = d.Payments.Sum(x => Money(x.Amount));
        var change = paid - total;
        if (change < 0) return BadRequest(new { message = "التسديد لا يغطي الفاتورة" });
        if (change > d.Payments.Where(x => x.Method == 0).Sum(x => x.Amount))
            return BadRequest(new { message = "الباقي النقدي يتجاوز مبلغ التسديد النقدي" });

        var refundedSoFar = 0m;
        for (var t = 0; t < lines.Count; t++)
        {
            var row = lines[t];
            row.RefundableTotal = t == lines.Count - 1 ? total - refundedSoFar
                : subtotal == 0 ? 0m : Math.Floor(row.Total * total / subtotal * 100m) / 100m;
            refundedSoFar += row.RefundableTotal;
        }
        // SubTotal is stored before discount and tax. DiscountAmount is line discounts plus the
        // cart discount, which is how SameSaleRequest separates them again.
        var sale = new TenantSale
        {
            GymId = GymId,
            BranchId = Db.OperatorBranch,
            StockBranchId = branchStock ? Db.OperatorBranch : null,
            IdempotencyKey = d.IdempotencyKey,
            CashierName = await Cashier(),
            Notes = d.Notes, SubTotal = lines.Sum(x => x.UnitPrice * x.Quantity),
            DiscountAmount = lines.Sum(x => x.DiscountAmount) + extraDiscount,
            TaxAmount = lines.Sum(x => x.TaxAmount),
            Total = total, AmountPaid = paid, ChangeDue = change,
            ItemsJson = JsonSerializer.Serialize(lines),
            PaymentsJson = JsonSerializer.Serialize(d.Payments.Select(t =>
                new TenantSalePaymentSnapshot(Guid.NewGuid(), Money(t.Amount), t.Method, t.Reference, DateTime.UtcNow)))
        };
        // Combines the UTC date with the sale Id written without hyphens.
        sale.SaleNumber = $"SALE-{DateTime.UtcNow:yyyyMMdd}-{sale.Id:N}";
        // In branch mode stock is moved out with a negative quantity referencing the sale. A false
        // result returns 409 and the transaction is not committed. Otherwise the tracked product
        // rows are decremented and saved below.
        foreach (var g in d.Items.GroupBy(x => x.ProductId))
        {
            if (branchStock)
            {
                if (!await inventory.Move(products[g.Key], sale.StockBranchId!.Value, -g.Sum(x => x.Quantity), "Sale", sale.Id, null, true))
                    return Conflict(new { message = "تغير المخزون؛ راجع الكميات" });
                continue;
            }
            products[g.Key].StockQuantity -= g.Sum(x => x.Quantity);
            products[g.Key].UpdatedAt = DateTime.UtcNow;
        }
        // Notifies only when this sale crosses the threshold. With threshold 5 and stock going
        // from 8 to 4 a notification is added, but a later sale from 4 to 3 adds none.
        foreach (var g in d.Items.GroupBy(x => x.ProductId))
        {
            var p = products[g.Key];
            var remaining = branchStock ? (await inventory.Balance(GymId, sale.StockBranchId!.Value, p.Id)).Quantity : p.StockQuantity;
            if (p.LowStockThreshold.HasValue && remaining <= p.LowStockThreshold.Value
                && remaining + g.Sum(x => x.Quantity) > p.LowStockThreshold.Value)
                Db.OwnerNotifications.Add(new OwnerNotification
                {
                    GymId = GymId, BranchId = sale.StockBranchId, Kind = "stock.low",
                    Title = "مخزون منخفض", Body = $"{p.Name} — المتبقي {remaining}", Severity = "warning"
                });
        }
        Db.TenantSales.Add(sale);
        // Sale, stock changes and notifications are saved together, and the audit entry is written
        // before commit.
        await Db.SaveChangesAsync();
        await audit.Log("sale.create", "sale", sale.Id, null, new { sale.SaleNumber, sale.Total },
            GymId, null);
        await tx.CommitAsync();
        return Ok(Receipt(sale));
    }

    [HttpPost("{id:guid}/returns"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Return(Guid id, TenantReturnDto d)
    {
        // Each sale item may appear at most once per return, and the refund method must be 0 to 4.
        if (d.Items == null || d.Items.Count == 0 || d.Items.Count > 100 || d.Items.Select(x => x.SaleItemId).Distinct().Count() != d.Items.Count)
            return BadRequest(new { message = "اختر منتجات مختلفة للإرجاع" });
        if (d.PaymentMethod is < 0 or > 4)
            return BadRequest(new { message = "طريقة إرجاع المبلغ غير صالحة" });
        await using var tx = await Db.Database.BeginTransactionAsync();
        if (!await Lock())
            return Busy();
        var sale = await Query(null, null).SingleOrDefaultAsync(x => x.Id == id);
        if (sale == null) return NotFound();
        var returns = sale.Returns;
        // A matching key replays the current receipt instead of repeating the return.
        if (d.IdempotencyKey is { } returnKey)
        {
            var prior = returns.SingleOrDefault(x => x.IdempotencyKey == returnKey);
            if (prior != null)
                return SameReturnRequest(prior, d) ? Ok(Receipt(sale))
                    : Conflict(new { message = "مفتاح العملية مستخدم لإرجاع مختلف؛ حدّث الفاتورة وابدأ عملية جديدة" });
        }
        var branchStock = await inventory.Enabled(GymId);
        // The restock branch is the sale's own stock branch, then the requested branch, then the
        // operator's branch. Roles other than SuperAdmin and GymOwner may restock only to their
        // own branch, and a sale with a stock branch cannot be redirected.
        var restockBranch = sale.StockBranchId ?? d.StockReturnBranchId ?? Db.OperatorBranch;
        if (branchStock && d.Items.Any(i => i.Restocked))
        {
            await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
            if (!restockBranch.HasValue || !await inventory.ActiveBranch(GymId, restockBranch.Value))
                return BadRequest(new { message = "حدد فرع إعادة مخزون الفاتورة القديمة، أو اختر الإرجاع دون إعادة المخزون" });
            if (!User.IsInRole("SuperAdmin") && !User.IsInRole("GymOwner")
                && restockBranch != CurrentUser.GetBranchId())
                return Forbid();
            if (sale.StockBranchId.HasValue && d.StockReturnBranchId is { } requested
                && requested != sale.StockBranchId.Value)
                return BadRequest(new { message = "الإرجاع يعيد المخزون إلى فرع البيع الأصلي" });
        }
        var lines = sale.Items;
        var returnedLines = new List<TenantSaleReturnLineSnapshot>();
        foreach (var i in d.Items)
        {
            var line = lines.SingleOrDefault(x => x.Id == i.SaleItemId);
            if (line == null || i.Quantity > line.Quantity - line.ReturnedQuantity)
                return Conflict(new { message = "كمية الإرجاع تتجاوز المتبقي من الفاتورة" });
            // The refund is the change in the cumulative pro-rata amount, so rounding never
            // drifts. With RefundableTotal 10 and quantity 3, returning one unit at a time refunds
            // 3.33, then 6.67 − 3.33 = 3.34, then 10 − 6.67 = 3.33, which adds up to 10.
            var oldRefund = Money(line.RefundableTotal * line.ReturnedQuantity / (decimal)line.Quantity);
            line.ReturnedQuantity += i.Quantity;
            var amount = Money(line.RefundableTotal * line.ReturnedQuantity / (decimal)line.Quantity) - oldRefund;
            var returnLineId = Guid.NewGuid();
            if (i.Restocked)
            {
                // A deleted product blocks restocking, and the 1,000,000 cap is checked against
                // the product's StockQuantity even in branch mode.
                var product = await Db.TenantProducts.SingleOrDefaultAsync(x => x.Id == line.ProductId && x.GymId == GymId && !x.IsDeleted);
                if (product == null) return Conflict(new { message = "المنتج محذوف؛ اختر الإرجاع دون إعادة المخزون" });
                if ((long)product.StockQuantity + i.Quantity > 1_000_000L)
                    return Conflict(new { message = "المخزون يتجاوز الحد المسموح" });
                if (branchStock)
                {
                    // The stock move references the new return line's Id.
                    if (!await inventory.Move(product, restockBranch!.Value, i.Quantity, "Return", returnLineId, "مرتجع " + sale.SaleNumber, true))
                        return Conflict(new { message = "مخزون الفرع يتجاوز الحد المسموح" });
                }
                else
                {
                    product.StockQuantity += i.Quantity;
                    product.UpdatedAt = DateTime.UtcNow;
                }
            }
            returnedLines.Add(new TenantSaleReturnLineSnapshot(returnLineId, line.Id, line.ProductId, line.ProductName,
                i.Quantity, line.UnitPrice, amount, i.Restocked));
        }
        var refund = returnedLines.Sum(x => x.Total);
        // Keeps total refunds for the sale from exceeding its Total.
        if (sale.ReturnedAmount + refund > sale.Total) return Conflict(new { message = "قيمة الإرجاع تتجاوز الفاتورة" });
        // Records the requested branch, and in branch mode also the branch actually restocked.
        var ret = new TenantSaleReturnSnapshot(Guid.NewGuid(), id, GymId, await Cashier(), d.Reason, d.Notes, refund, DateTime.UtcNow, returnedLines, d.IdempotencyKey, d.PaymentMethod,
            d.StockReturnBranchId, branchStock ? restockBranch : null);
        returns.Add(ret);
        // Writes the updated returns list and lines back into their JSON columns.
        sale.ReturnsJson = JsonSerializer.Serialize(returns);
        sale.ItemsJson = JsonSerializer.Serialize(lines);
        sale.ReturnedAmount += refund;
        // Status becomes 2 when every line is fully returned; otherwise it becomes 1.
        sale.Status = lines.All(x => x.ReturnedQuantity == x.Quantity) ? 2 : 1;
        sale.UpdatedAt = DateTime.UtcNow;
        // The refund row shares its Id with the return snapshot.
        Db.TenantSaleRefunds.Add(new TenantSaleRefund { Id = ret.Id, GymId = GymId, BranchId = sale.BranchId, SaleId = id, Amount = refund, PaymentMethod = d.PaymentMethod });
        await Db.SaveChangesAsync();
        await audit.Log("sale.return", "sale", id, null, new { saleReturn = ret.Id, refund }, GymId, null);
        await tx.CommitAsync();
        return Ok(Receipt(sale));
    }

}
