/*
 * Exposes a gym's supplier purchases over HTTP: listing, viewing one with its payment totals,
 * receiving new stock, requesting supplier payments, and reversing a purchase. Each write runs in
 * one database transaction that first calls TenantInventoryService.Lock for the gym. Each write
 * also uses the client's RequestId as the key of the row it creates and stores a SHA-256 hash of
 * the normalized request. A repeated request with the same id and hash returns the earlier result,
 * while a reused id with different content gets a conflict. Receiving moves stock into the branch
 * through the inventory service, and reversing moves the same quantities back out. Each supplier
 * payment is written as an expense row linked to the purchase.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer.Controllers;
[ApiController]
[Route("cloud-api/tenant/purchases")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
public sealed class TenantPurchasesController : TenantBaseController
{
    private TenantInventoryService _inventory;
    private IAuditService _audit;
    public TenantPurchasesController(CloudDb db, TenantInventoryService inventory, IAuditService audit) : base(db)
    {
        _inventory = inventory; _audit = audit;
    }

    /// <summary>
    /// Base query for reads and writes, limited to the current gym's purchases that are not
    /// soft-deleted, so a deleted purchase gives NotFound in Get, Payment and Reverse.
    /// </summary>
    private IQueryable<TenantPurchase> Purchases => Db.TenantPurchases.Where(p => p.GymId == GymId && !p.IsDeleted);
    /// <summary>
    /// Serializes the value to JSON and returns the SHA-256 digest as uppercase hex, so two
    /// requests match only if their serialized fields are identical.
    /// </summary>
    private static string Hash(object data) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data))));
    /// <summary>
    /// Accepts amounts from 0 up to 100 billion with at most two decimal places; 12.5 passes, but
    /// 12.345 fails because rounding to two places changes it.
    /// </summary>
    private static bool Money(decimal n) => n >= 0 && n <= 100000000000m && decimal.Round(n, 2) == n;
    [HttpGet] public async Task<IActionResult> List(Guid? supplierId, string? currency, int skip = 0)
    {
        // Optional filters are added one at a time, so calling with no parameters lists every
        // purchase of the gym.
        var q = Purchases.AsNoTracking(); if (supplierId.HasValue) q = q.Where(p => p.SupplierId == supplierId); if (!string.IsNullOrEmpty(currency)) q = q.Where(p => p.Currency == currency);
        // The total is counted on the filtered query before paging, so it reports all matches and
        // not only the page returned.
        var total = await q.CountAsync();
        // Returns at most 50 rows per page, newest ReceivedAt first, and a negative skip is
        // treated as 0.
        var items = await q.OrderByDescending(p => p.ReceivedAt).Skip(Math.Max(0, skip)).Take(50).Select(p => new { p.Id, p.SupplierId, p.SupplierName, p.SupplierReference, p.Currency, p.Total, p.BranchId, p.ReceivedAt, p.Status, p.ReversedAt }).ToListAsync();
        return Ok(new { total, items });
    }
    [HttpGet("{id:guid}")] public async Task<IActionResult> Get(Guid id)
    {
        var p = await Purchases.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id); if (p == null) return NotFound();
        // Expenses are read with query filters ignored so that voided (soft-deleted) payments
        // still appear, marked by Voided; both sides are checked against the current gym.
        var rows = await Db.TenantSupplierPayments.AsNoTracking().Join(Db.TenantExpenses.IgnoreQueryFilters(), pay => pay.ExpenseId, e => e.Id, (pay, e) => new { p = pay, e }).Where(x => x.p.GymId == GymId && x.p.PurchaseId == id && x.e.GymId == GymId).OrderByDescending(x => x.p.CreatedAt).Select(x => new { x.p.Id, x.p.ExpenseId, x.p.Amount, x.p.Currency, x.p.CreatedAt, x.e.ApprovalStatus, Voided = x.e.IsDeleted }).ToListAsync();
        // Non-voided payments with ApprovalStatus 1 are summed as approved and those with 0 as
        // pending; other statuses count toward neither.
        var approved = rows.Where(e => e.ApprovalStatus == 1 && !e.Voided).Sum(e => e.Amount); var pending = rows.Where(e => e.ApprovalStatus == 0 && !e.Voided).Sum(e => e.Amount);
        return Ok(new
        {
            p.Id,
            p.BranchId,
            p.SupplierId,
            p.SupplierName,
            p.SupplierReference,
            p.Currency,
            p.Total,
            p.DeliveryCost,
            p.Status,
            p.ReceivedAt,
            p.ReversedAt,
            p.ReversalReason,
            Lines = JsonSerializer.Deserialize<List<PurchaseLineSnapshot>>(p.LinesJson),
            Payments = rows,
            ApprovedPaid = approved,
            PendingPaid = pending,
            PayableBalance = p.Status == "Reversed" ? 0 : Math.Max(0, p.Total - approved),
            UnpaidBalance = p.Status == "Reversed" ? 0 : Math.Max(0, p.Total - approved - pending)
        });
    }
    [HttpPost][Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")] public async Task<IActionResult> Receive(PurchaseDto dto)
    {
        // Currency and reference are normalized before validation and hashing, so " usd " and
        // "USD" are treated as the same request.
        var currency = dto.Currency.Trim().ToUpperInvariant(); var reference = string.IsNullOrWhiteSpace(dto.SupplierReference) ? null : dto.SupplierReference.Trim(); var now = DateTime.UtcNow;
        // Requires a non-empty RequestId, explicit confirmation, IQD or USD, 1–100 lines with no
        // repeated product, quantities from 1 to 1,000,000, and money-valued costs; an optional
        // ReceivedAt must fall between 2000 and five minutes from now.
        if (dto.RequestId == Guid.Empty || !dto.ReceivedConfirmed || (currency != "IQD" && currency != "USD") || dto.Lines.Count == 0 || dto.Lines.Count > 100 || dto.Lines.Select(l => l.ProductId).Distinct().Count() != dto.Lines.Count || dto.Lines.Any(l => l.Quantity < 1 || l.Quantity > 1_000_000 || !Money(l.UnitCost)) || !Money(dto.DeliveryCost) || dto.ReceivedAt is { } r0 && (r0 > now.AddMinutes(5) || r0 < new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))) return BadRequest(new { message = "راجع الاستلام والعملة والمنتجات والكميات والتكلفة والتاريخ" });
        // An operator bound to a branch may only receive into that branch.
        if (Db.OperatorBranch.HasValue && dto.BranchId != Db.OperatorBranch.Value) return Forbid();
        // The hash leaves out RequestId and ReceivedConfirmed, so a replay is recognized by its
        // content under the same id.
        var userId = CurrentUser.GetUserId()!.Value; var requestHash = Hash(new { GymId, userId, dto.BranchId, dto.SupplierId, currency, reference, dto.Lines, dto.DeliveryCost, dto.ReceivedAt });
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantInventoryService.Lock(Db, GymId);
        // The lookup ignores query filters and tenant scope, so an id already used by another gym
        // or by a deleted purchase is still detected.
        var existing = await Db.TenantPurchases.IgnoreQueryFilters().SingleOrDefaultAsync(p => p.Id == dto.RequestId);
        // Returning at this point leaves the transaction uncommitted, so the replay only reads the
        // stored purchase.
        if (existing != null) return existing.GymId == GymId && existing.RequestHash == requestHash ? await Get(existing.Id) : Conflict(new { message = "معرف الشراء مستخدم لطلب آخر" });
        if (!await _inventory.Enabled(GymId)) return Conflict(new { message = "فعّل مخزون الفروع وحدد الفرع الافتتاحي أولًا" });
        // A PostgreSQL transaction-scoped advisory lock keyed on the gym's branch string; it is
        // held until commit or rollback and serializes this transaction with any other that takes
        // the same key.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId.ToString()}))");
        if (!await _inventory.ActiveBranch(GymId, dto.BranchId)) return BadRequest(new { message = "اختر فرعًا نشطًا" });
        // SuperAdmin and GymOwner may use any active supplier of the gym; other roles only
        // suppliers with no branch or with the operator's branch.
        var supplier = await Db.TenantSuppliers.SingleOrDefaultAsync(s => s.Id == dto.SupplierId && s.GymId == GymId && !s.IsDeleted && s.IsActive && (User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner") || s.BranchId == null || s.BranchId == Db.OperatorBranch));
        if (supplier == null) return BadRequest(new { message = "المورد غير متاح" });
        // A supplier invoice number must be unique per gym, supplier and currency, and deleted
        // purchases are included in the check.
        if (reference != null && await Db.TenantPurchases.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.SupplierId == supplier.Id && p.Currency == currency && p.SupplierReference == reference)) return Conflict(new { message = "رقم فاتورة المورد مسجل مسبقًا بهذه العملة" });
        var ids = dto.Lines.Select(l => l.ProductId).ToList();
        var products = await Db.TenantProducts.Where(p => p.GymId == GymId && ids.Contains(p.Id) && !p.IsDeleted && p.IsActive).ToDictionaryAsync(p => p.Id);
        // Because duplicate product ids were rejected earlier, a lower count means some product is
        // missing, inactive, deleted or belongs to another gym.
        if (products.Count != ids.Count) return BadRequest(new { message = "أحد المنتجات غير نشط أو لا يتبع الصالة" });
        // Copies each product's current name and barcode into the line and computes the line
        // total, for example 3 × 2.50 = 7.50.
        var snapshots = dto.Lines.Select(l => new PurchaseLineSnapshot(l.ProductId, products[l.ProductId].Name, products[l.ProductId].Barcode, l.Quantity, l.UnitCost, l.Quantity * l.UnitCost)).ToList();
        // Adds delivery to the line totals, for example 7.50 + 10.00 + 2.00 delivery = 19.50; a
        // purchase whose costs are all zero is rejected.
        var total = snapshots.Sum(l => l.Total) + dto.DeliveryCost; if (total <= 0 || !Money(total)) return BadRequest(new { message = "إجمالي فاتورة الشراء غير صالح" });
        // Each line is moved into the branch with a positive quantity tagged with the request id;
        // if any move returns false, the transaction is never committed.
        foreach (var line in snapshots) if (!await _inventory.Move(products[line.ProductId], dto.BranchId, line.Quantity, "Purchase", dto.RequestId, "استلام فاتورة مورد", true)) return Conflict(new { message = "كمية الاستلام تتجاوز حد المخزون" });
        // Using RequestId as the primary key is what lets the replay lookup above find this
        // purchase. The received time is stored in UTC, or as now if none was given.
        var item = new TenantPurchase { Id = dto.RequestId, GymId = GymId, BranchId = dto.BranchId, SupplierId = supplier.Id, SupplierName = supplier.Name, SupplierReference = reference, Currency = currency, Total = total, DeliveryCost = dto.DeliveryCost, LinesJson = JsonSerializer.Serialize(snapshots), ReceivedAt = dto.ReceivedAt?.ToUniversalTime() ?? now, OperatorId = userId, RequestHash = requestHash };
        Db.TenantPurchases.Add(item);
        await Db.SaveChangesAsync();
        await _audit.Log("purchase.receive", "purchase", item.Id, null, new { supplier = item.SupplierId, branch = item.BranchId, total = item.Total, currency = item.Currency }, gymId: GymId);
        // The response comes from Get after commit, so it has the same shape as a replay.
        await tx.CommitAsync(); return await Get(item.Id);
    }
    [HttpPost("{id:guid}/payments")][Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")] public async Task<IActionResult> Payment(Guid id, SupplierPaymentDto dto)
    {
        // Method must cast to 0–4, and PaidAt follows the same window as ReceivedAt.
        if (dto.RequestId == Guid.Empty || dto.Amount <= 0 || !Money(dto.Amount) || (int)dto.Method is < 0 or > 4 || dto.PaidAt is { } p0 && (p0 > DateTime.UtcNow.AddMinutes(5) || p0 < new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))) return BadRequest();
        var userId = CurrentUser.GetUserId()!.Value; var requestHash = Hash(new { GymId, id, userId, dto });
        await using var tx = await Db.Database.BeginTransactionAsync(); await TenantInventoryService.Lock(Db, GymId);
        var p = await Purchases.SingleOrDefaultAsync(x => x.Id == id); if (p == null) return NotFound();
        // The replay check comes before the status check, so repeating a payment after the
        // purchase was reversed still returns the original payment.
        var existing = await Db.TenantSupplierPayments.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.Id == dto.RequestId); if (existing != null) return existing.GymId == GymId && existing.PurchaseId == id && existing.RequestHash == requestHash ? Ok(new { existing.Id, existing.ExpenseId, duplicate = true }) : Conflict(new { message = "معرف الدفع مستخدم لطلب آخر" });
        if (p.Status != "Received") return Conflict(new { message = "الفاتورة معكوسة" });
        // Pending as well as approved non-deleted expenses count against the total, so open
        // requests cannot together exceed what is owed.
        var approved = await Db.TenantSupplierPayments.Join(Db.TenantExpenses, pay => pay.ExpenseId, e => e.Id, (pay, e) => new { p = pay, e }).Where(x => x.p.GymId == GymId && x.p.PurchaseId == id && x.e.GymId == GymId && !x.e.IsDeleted && (x.e.ApprovalStatus == 0 || x.e.ApprovalStatus == 1)).SumAsync(x => x.p.Amount);
        // For example, Total 1000 with 300 approved and 200 pending allows at most 500, so a
        // request for 600 is refused.
        var row = p.Total - approved; if (dto.Amount > row) return Conflict(new { message = "المبلغ يتجاوز المتبقي بعد الدفعات المعتمدة والطلبات المعلقة" });
        // The expense date is the UTC calendar day of PaidAt or of now, and its reference is
        // "SUPPAY-" followed by the first 12 hex digits of the request id.
        var expense = new TenantExpense { GymId = GymId, BranchId = p.BranchId, Currency = p.Currency, Amount = dto.Amount, Date = (dto.PaidAt ?? DateTime.UtcNow).ToUniversalTime().Date, PaymentMethod = (int)dto.Method, Description = "دفعة مورد: " + p.SupplierName, Notes = dto.Reference, ReferenceNumber = "SUPPAY-" + dto.RequestId.ToString("N")[..12], CreatedById = userId, SourceKind = "SupplierPayment" };
        // The link reads expense.Id before saving, so it uses the Id the new expense holds when it
        // is constructed.
        var pay = new TenantSupplierPayment { Id = dto.RequestId, GymId = GymId, BranchId = p.BranchId, PurchaseId = id, ExpenseId = expense.Id, Amount = dto.Amount, Currency = p.Currency, OperatorId = userId, RequestHash = requestHash };
        Db.TenantExpenses.Add(expense); Db.TenantSupplierPayments.Add(pay); await Db.SaveChangesAsync();
        await _audit.Log("supplier.payment-request", "purchase", id, null, new { pay.Id, pay.ExpenseId, pay.Amount, pay.Currency }, gymId: GymId);
        await tx.CommitAsync(); return Ok(new { pay.Id, pay.ExpenseId, duplicate = false });
    }
    [HttpPost("{id:guid}/reverse")][Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")] public async Task<IActionResult> Reverse(Guid id, PurchaseReversalDto dto)
    {
        if (dto.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(dto.Reason)) return BadRequest();
        // The hash covers the whole reversal DTO, including the exact reason text.
        var requestHash = Hash(new { GymId, id, userId = CurrentUser.GetUserId(), dto });
        await using var tx = await Db.Database.BeginTransactionAsync(); await TenantInventoryService.Lock(Db, GymId);
        var p = await Purchases.SingleOrDefaultAsync(x => x.Id == id); if (p == null) return NotFound();
        // A purchase can be reversed only once; only the same request id and hash is treated as a
        // replay.
        if (p.ReversalRequestId.HasValue) return p.ReversalRequestId == dto.RequestId && p.ReversalHash == requestHash ? Ok(new { p.Id, duplicate = true }) : Conflict(new { message = "فاتورة الشراء معكوسة بالفعل" });
        var rows = await Db.TenantSupplierPayments.Join(Db.TenantExpenses, pay => pay.ExpenseId, e => e.Id, (pay, e) => new { pay, e }).Where(x => x.pay.GymId == GymId && x.pay.PurchaseId == id && x.e.GymId == GymId && !x.e.IsDeleted).Select(x => x.e).ToListAsync();
        // Any approved linked payment blocks the reversal; pending payments do not block it.
        if (rows.Any(e => e.ApprovalStatus == 1)) return Conflict(new { message = "ألغِ دفعات المورد المعتمدة من المصروفات وسجل التصحيح قبل عكس الشراء" });
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId.ToString()}))");
        if (!await _inventory.ActiveBranch(GymId, p.BranchId)) return Conflict(new { message = "فرع الاستلام غير نشط" });
        var lines = JsonSerializer.Deserialize<List<PurchaseLineSnapshot>>(p.LinesJson)!;
        // Inactive products are still loaded here, but a product that has since been deleted makes
        // its line fail below.
        var products = await Db.TenantProducts.Where(x => x.GymId == GymId && lines.Select(l => l.ProductId).Contains(x.Id) && !x.IsDeleted).ToDictionaryAsync(x => x.Id);
        // Each line is moved out with a negated quantity; if any product is missing or the move
        // returns false, nothing is committed.
        foreach (var line in lines) { if (!products.TryGetValue(line.ProductId, out var product) || !await _inventory.Move(product, p.BranchId, -line.Quantity, "PurchaseReversal", dto.RequestId, dto.Reason, true)) return Conflict(new { message = "المخزون المتوفر لا يغطي عكس الفاتورة؛ راجع المبيعات والتحويلات" }); }
        // The remaining linked expenses, which are not approved, are soft-deleted together with
        // the reversal.
        foreach (var e in rows) { e.IsDeleted = true; e.DeletedAt = DateTime.UtcNow; e.UpdatedAt = DateTime.UtcNow; }
        p.Status = "Reversed"; p.ReversalRequestId = dto.RequestId; p.ReversalHash = requestHash; p.ReversalReason = dto.Reason.Trim(); p.ReversedAt = DateTime.UtcNow; p.UpdatedAt = DateTime.UtcNow; await Db.SaveChangesAsync();
        await _audit.Log("purchase.reverse", "purchase", id, null, new { p.ReversalRequestId, p.ReversalReason }, gymId: GymId);
        await tx.CommitAsync(); return Ok(new { p.Id, duplicate = false });
    }
}
public sealed record PurchaseLineDto(Guid ProductId, int Quantity, decimal UnitCost);
/// <summary>
/// RequestId becomes the purchase's Id. ReceivedConfirmed must be true, and ReceivedAt is optional.
/// </summary>
public sealed record PurchaseDto(Guid RequestId, Guid BranchId, Guid SupplierId, string Currency, string? SupplierReference, decimal DeliveryCost, DateTime? ReceivedAt, bool ReceivedConfirmed, List<PurchaseLineDto> Lines);
public sealed record SupplierPaymentDto(Guid RequestId, decimal Amount, PaymentMethod Method, string? Reference, DateTime? PaidAt);
public sealed record PurchaseReversalDto(Guid RequestId, string Reason);
