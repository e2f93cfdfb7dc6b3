/*
 * Serves one tenant's supplier catalogue over HTTP: a searchable, paged list, idempotent creation,
 * versioned updates and a per-currency balance. Every supplier lookup apart from the one in Save
 * starts from the Suppliers filter, which limits rows to the current gym and hides deleted ones.
 * For non-owners it also keeps only shared suppliers and those of Db.OperatorBranch. Save takes
 * the tenant inventory lock inside a transaction, then checks, writes, audits and commits in that
 * order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Extensions;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;

namespace CloudServer.Controllers;

/// <summary>E4: supplier (vendor) catalogue. Suppliers are tenant-wide but stamped with the
/// creating branch for traceability (branch managers see shared ones plus their own). Only
/// owner/accountant/branch-manager may read and manage.</summary>
[ApiController]
[Route("cloud-api/tenant/suppliers")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
[TenantScope("gym_owner")]
public sealed class TenantSuppliersController : TenantBaseController
{
    private IAuditService _audit;

    public TenantSuppliersController(CloudDb db, IAuditService audit) : base(db)
    {
        _audit = audit;
    }

    /// <summary>Owner sees every supplier; managers see tenant-wide (shared)+their own.</summary>
    private bool Owner => User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner");

    /// <summary>
    /// Non-owners see rows whose BranchId is null (shared) or equals Db.OperatorBranch; owners see
    /// every non-deleted supplier of the gym.
    /// </summary>
    private IQueryable<TenantSupplier> Suppliers => Db.TenantSuppliers.Where(s =>
        s.GymId == GymId && !s.IsDeleted && (Owner || s.BranchId == null || s.BranchId == Db.OperatorBranch));

    [HttpGet]
    public async Task<IActionResult> List(string? search, int skip = 0)
    {
        var q = Suppliers.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(s => s.Name.Contains(search) || (s.Phone != null && s.Phone.Contains(search)));
        // The total is counted before paging so the client gets the full match count. The page
        // size is fixed at 50, and a negative skip such as -5 is clamped to 0.
        var total = await q.CountAsync();
        var list = await q.OrderBy(s => s.Name).Skip(Math.Max(0, skip)).Take(50).ToListAsync();
        return Ok(new { total, list });
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Create(SupplierDto dto) => Save(null, dto);

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Update(Guid id, SupplierDto dto) => Save(id, dto);

    private async Task<IActionResult> Save(Guid? id, SupplierDto dto)
    {
        // A create needs a non-empty RequestId because it becomes the new supplier's Id.
        if (string.IsNullOrWhiteSpace(dto.Name) || (id == null && dto.RequestId == Guid.Empty))
            return BadRequest();
        var userId = CloudServer.Helpers.CurrentUser.GetUserId();
        // The hash fingerprints the gym, the user and the whole DTO, so a replayed create with an
        // identical body matches the stored CreationHash.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { GymId, userId, dto }))));
        await using var tx = await Db.Database.BeginTransactionAsync();

        await TenantInventoryService.Lock(Db, GymId);

        // An update looks up by id, while a create looks up by RequestId to spot a replay. This
        // lookup is not filtered by gym, so a RequestId already used in another gym ends in
        // Conflict.
        TenantSupplier? s = await Db.TenantSuppliers.SingleOrDefaultAsync(x => x.Id == (id ?? dto.RequestId));
        if (id == null && s != null)
            return s.GymId == GymId && s.CreationHash == hash
                ? Ok(s)
                : Conflict(new { error = "معرف المورد مستخدم لطلب آخر" });
        // An update returns NotFound for a missing, other-gym or deleted supplier.
        if (id != null && (s == null || s.GymId != GymId || s.IsDeleted)) return NotFound();
        // A non-owner gets Forbid when the supplier's BranchId differs from Db.OperatorBranch,
        // which includes shared suppliers with a null BranchId.
        if (s != null && !Owner && s.BranchId != Db.OperatorBranch) return Forbid();
        // This is optimistic concurrency: if the client read Version 3 and another save has since
        // raised it to 4, this request's 3 no longer matches and it gets a Conflict.
        if (s != null && s.Version != dto.Version) return Conflict(new { error = "تغير المورد؛ حدّث السجل" });
        if (s == null)
            s = new TenantSupplier
            {
                Id = dto.RequestId,
                GymId = GymId,
                BranchId = Owner ? null : Db.OperatorBranch,   // owner-created = tenant-wide
                CreationHash = hash,
                Version = 0
            };
        s.Name = dto.Name.Trim();
        s.Phone = string.IsNullOrWhiteSpace(dto.Phone) ? null : PhoneNumbers.Normalize(dto.Phone);
        s.Address = dto.Address?.Trim();
        s.IsActive = dto.IsActive;
        // A new supplier starts at 0 and is stored as 1, and each update raises the version by
        // one.
        s.Version++;
        s.UpdatedAt = DateTime.UtcNow;
        // Only a supplier built just above is detached. One found by the lookup is already
        // tracked, so changing its properties is enough.
        if (Db.Entry(s).State == EntityState.Detached) Db.TenantSuppliers.Add(s);
        await Db.SaveChangesAsync();
        // The audit entry is written before the commit, inside the same transaction.
        await _audit.Log(id == null ? "supplier.create" : "supplier.update", "supplier", s.Id, gymId: GymId);
        await tx.CommitAsync();
        return Ok(s);
    }

    /// <summary>Supplier account (E16): total confirmed purchases, paid, due — per currency.</summary>
    [HttpGet("{id:guid}/balance")]
    public async Task<IActionResult> Balance(Guid id)
    {
        if (!await Suppliers.AnyAsync(s => s.Id == id)) return NotFound();
        var received = await Db.TenantPurchases.Where(p => p.GymId == GymId && p.SupplierId == id
            && !p.IsDeleted && p.Status == "Received")
            .GroupBy(p => p.Currency)
            .Select(g => new { Currency = g.Key, Total = g.Sum(p => p.Total) })
            .ToListAsync();
        // This query is not run here; it is composed into the payments query as a subquery.
        var purchaseIds = Db.TenantPurchases.Where(p => p.GymId == GymId && p.SupplierId == id
            && !p.IsDeleted && p.Status == "Received").Select(p => p.Id);
        // Payments are joined to their expenses. Expenses with ApprovalStatus 2 are excluded,
        // status 1 is summed as Paid and status 0 as Pending.
        var payments = await Db.TenantSupplierPayments
            .Join(Db.TenantExpenses, p => p.ExpenseId, e => e.Id, (p, e) => new { p, e })
            .Where(x => x.p.GymId == GymId && purchaseIds.Contains(x.p.PurchaseId)
                && !x.e.IsDeleted && x.e.GymId == GymId && x.e.ApprovalStatus != 2)
            .GroupBy(x => x.p.Currency)
            .Select(g => new
            {
                Currency = g.Key,
                Paid = g.Where(x => x.e.ApprovalStatus == 1).Sum(x => x.p.Amount),
                Pending = g.Where(x => x.e.ApprovalStatus == 0).Sum(x => x.p.Amount)
            })
            .ToListAsync();
        // Rows exist only for currencies that have received purchases. The due amount subtracts
        // paid but not pending: total 1000, paid 300 and pending 200 give due 700.
        return Ok(received.Select(t =>
        {
            var paid = payments.Where(p => p.Currency == t.Currency).Sum(p => p.Paid);
            var pending = payments.Where(p => p.Currency == t.Currency).Sum(p => p.Pending);
            return new { currency = t.Currency, total = t.Total, paid, pending,
                due = t.Total - payments.Where(p => p.Currency == t.Currency).Sum(p => p.Paid) };
        }));
    }
}
