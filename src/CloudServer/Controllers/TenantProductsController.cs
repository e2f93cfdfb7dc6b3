/*
 * Serves a gym-scoped REST API for a product catalog and its categories: paged and point-of-sale
 * listings, single reads, create/update, stock adjustment and soft delete. Product queries start
 * from Products, which keeps only the current GymId's rows that are not soft-deleted, and product
 * reads go through Project. Project reports stock either from the catalog row or, when branch
 * stock is enabled and an operator branch is set, from that branch's stock row. Product writes
 * open a transaction and take a per-gym advisory lock before reading, so concurrent edits for one
 * gym run one after another until commit or rollback.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CloudServer.Controllers;

/// <summary>
/// Read endpoints accept every listed role, including Viewer; each write endpoint narrows access to
/// four roles with its own Authorize attribute.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/products")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantProductsController(CloudDb db, IAuditService audit, TenantInventoryService inventory) : TenantBaseController(db)
{
    /// <summary>
    /// Every product lookup builds on this filter, so a soft-deleted product or another gym's
    /// product reads as NotFound everywhere.
    /// </summary>
    IQueryable<TenantProduct> Products => Db.TenantProducts.Where(x => x.GymId == GymId && !x.IsDeleted);
    /// <summary>
    /// The stock expression appears in both StockQuantity and IsLowStock. A missing branch stock
    /// row becomes 0 through the int? cast and ?? 0. For example, a threshold of 5 with no branch
    /// row gives stock 0 and IsLowStock true.
    /// </summary>
    IQueryable<object> Project(IQueryable<TenantProduct> q) => q.Select(x => (object)new
    {
        x.Id,
        x.GymId,
        x.CategoryId,
        CategoryName = x.Category == null
            ? null
            : x.Category.Name,
        x.Name,
        x.Description,
        x.Barcode,
        x.Unit,
        x.ImageUrl,
        x.Price,
        x.CostPrice,
        x.TaxRate,
        StockQuantity = Db.OperatorBranch != null
            && Db.TenantInventoryConfigs.Any(c => c.GymId == GymId && c.BranchStockEnabled)
                ? Db.TenantBranchStocks.Where(s => s.GymId == GymId && s.ProductId == x.Id && s.BranchId == Db.OperatorBranch).Select(s => (int?)s.Quantity).SingleOrDefault() ?? 0
                : x.StockQuantity,
        BranchStockEnabled = Db.TenantInventoryConfigs.Any(c => c.GymId == GymId && c.BranchStockEnabled),
        StockScope = Db.OperatorBranch,
        x.LowStockThreshold,
        IsLowStock = x.LowStockThreshold != null && (Db.OperatorBranch != null
            && Db.TenantInventoryConfigs.Any(c => c.GymId == GymId && c.BranchStockEnabled)
                ? (Db.TenantBranchStocks.Where(s => s.GymId == GymId && s.ProductId == x.Id && s.BranchId == Db.OperatorBranch).Select(s => (int?)s.Quantity).SingleOrDefault() ?? 0)
                : x.StockQuantity) <= x.LowStockThreshold,
        x.IsActive,
        x.CreatedAt
    });
    [HttpGet]
    public async Task<IActionResult> List(Guid? categoryId, string? search, bool? isActive, bool? lowStock,
        int pageNumber = 1, int pageSize = 100)
    {
        var q = Products;
        if (categoryId != null)
            q = q.Where(x => x.CategoryId == categoryId);
        if (isActive != null)
            q = q.Where(x => x.IsActive == isActive);
        // Repeats Project's stock expression so this filter matches the IsLowStock flag in each
        // item. Products with a null threshold never match.
        if (lowStock == true)
            q = q.Where(x => x.LowStockThreshold != null && (Db.OperatorBranch != null
                && Db.TenantInventoryConfigs.Any(c => c.GymId == GymId && c.BranchStockEnabled)
                    ? (Db.TenantBranchStocks.Where(s => s.GymId == GymId && s.ProductId == x.Id && s.BranchId == Db.OperatorBranch).Select(s => (int?)s.Quantity).SingleOrDefault() ?? 0)
                    : x.StockQuantity) <= x.LowStockThreshold);
        // Matches the search text as a substring of Name or of a non-null Barcode.
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(x => x.Name.Contains(search) || (x.Barcode != null && x.Barcode.Contains(search)));
        // Out-of-range paging is corrected rather than rejected: pageNumber 0 becomes 1, and
        // pageSize 1000 becomes 500.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 500);
        // Counts the filtered rows before paging, so total covers all pages.
        var total = await q.CountAsync();
        // Ordering by name before Skip keeps pages stable; page 3 with size 100 skips 200 rows.
        var items = await Project(q.OrderBy(x => x.Name).Skip((pageNumber - 1) * pageSize).Take(pageSize)).ToListAsync();
        // For example, total 250 with size 100 gives ceil(2.5) = 3 pages, and total 0 gives 0.
        return Ok(new { items, total, pageNumber, pageSize, totalPages = (int)Math.Ceiling(total / (double)pageSize) });
    }
    /// <summary>
    /// Returns every active product, unpaged and ordered by name.
    /// </summary>
    [HttpGet("pos")]
    public async Task<IActionResult> Pos() => Ok(await Project(Products.Where(x => x.IsActive)
        .OrderBy(x => x.Name)).ToListAsync());
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    { var p = await Project(Products.Where(x => x.Id == id)).SingleOrDefaultAsync(); return p == null ? NotFound() : Ok(p); }
    /// <summary>
    /// pg_advisory_xact_lock holds until the surrounding transaction ends. Callers therefore begin
    /// a transaction first, or the lock would release right after this statement.
    /// </summary>
    Task Lock() => Db.Database.ExecuteSqlInterpolatedAsync(
        $"SELECT pg_advisory_xact_lock(hashtext({"commerce:" + GymId}))");
    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Create(TenantProductDto dto) => Save(null, dto);
    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Update(Guid id, TenantProductDto dto) => Save(id, dto);
    /// <summary>
    /// Shared by Create (id null) and Update (id set).
    /// </summary>
    async Task<IActionResult> Save(Guid? id, TenantProductDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return BadRequest(new { message = "اسم المنتج مطلوب" });
        // Serialize catalog writes of the same tenant.
        await using var tx = await Db.Database.BeginTransactionAsync();
        // Locking before the barcode check stops two concurrent saves from both passing it with
        // the same barcode.
        await Lock();
        // The category must belong to this gym and must not be soft-deleted.
        if (d.CategoryId != null && !await Db.TenantProductCategories.AnyAsync(x => x.Id == d.CategoryId
            && x.GymId == GymId && !x.IsDeleted))
            return BadRequest(new { message = "تصنيف المنتج غير صالح" });
        // A blank barcode is stored as null, so products without barcodes never conflict with each
        // other.
        string? barcode = string.IsNullOrWhiteSpace(d.Barcode) ? null : d.Barcode.Trim();
        // x.Id != id excludes the product being updated. On create, id is null and no row is
        // excluded.
        if (barcode != null
            && await Products.AnyAsync(x => x.Barcode == barcode && x.Id != id))
            return Conflict(new { message = "الباركود مستخدم في منتج آخر" });
        // Only a create takes StockQuantity from the dto. An update leaves stock unchanged.
        var x = id == null ? new TenantProduct { GymId = GymId, StockQuantity = d.StockQuantity }
            : await Products.SingleOrDefaultAsync(x => x.Id == id);
        // Only reachable on update, when the id is absent, deleted or belongs to another gym.
        if (x == null) return NotFound();
        x.Name = d.Name.Trim();
        x.Description = d.Description;
        x.CategoryId = d.CategoryId;
        x.Barcode = barcode;
        x.Unit = d.Unit;
        x.ImageUrl = d.ImageUrl;
        // decimal.Round defaults to round-half-to-even, so 12.345 becomes 12.34 and 12.355 becomes
        // 12.36.
        x.Price = decimal.Round(d.Price, 2);
        x.CostPrice = decimal.Round(d.CostPrice, 2);
        x.TaxRate = decimal.Round(d.TaxRate, 2);
        x.LowStockThreshold = d.LowStockThreshold;
        x.IsActive = d.IsActive;
        // Opening stock is only handled for a new product with a positive quantity.
        if (id == null && d.StockQuantity > 0)
        {
            // Branch mode: stock is owned by branches, not the catalog row.
            // Creating with a balance requires an active branch; gym mode keeps the field.
            if (await inventory.Enabled(GymId))
            {
                // Opening stock must be serialized with branch writes too.
                await Db.Database.ExecuteSqlInterpolatedAsync(
                    $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
                // Checked after taking the branches lock, so the branch's status is read under
                // that lock.
                if (Db.OperatorBranch == null || !await inventory.ActiveBranch(GymId, Db.OperatorBranch.Value))
                    return BadRequest(new { message = "اختر فرع المخزون قبل إنشاء منتج برصيد افتتاحي، أو أنشئه برصيد صفر" });
                // In branch mode the catalog row holds no balance; the quantity goes to
                // inventory.Move for the operator's branch instead.
                x.StockQuantity = 0;
                await inventory.Move(x, Db.OperatorBranch.Value, d.StockQuantity, "ProductOpening", x.Id, null, true);
            }
        }
        if (id == null) Db.TenantProducts.Add(x); else x.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // The audit entry is written inside the transaction, before commit.
        await audit.Log(id == null ? "product.create" : "product.update", "product", x.Id,
            null, new { x.Name, x.Price, x.StockQuantity }, GymId);
        await tx.CommitAsync();
        // Re-reads through Get, so the response has the same projected shape as a normal read.
        return await Get(x.Id);
    }
    [HttpPost("{id:guid}/stock-adjust")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Stock(Guid id, TenantStockDto d)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        // The lock is taken before the branch-mode check and the product read, so the adjustment
        // is serialized with catalog saves.
        await Lock();
        // Branch mode owns stock per branch.
        if (await inventory.Enabled(GymId))
            return Conflict(new { message = "استخدم شاشة مخزون الفروع لتعديل الرصيد مع السبب ومعرف العملية" });
        var x = await Products.SingleOrDefaultAsync(x => x.Id == id);
        if (x == null) return NotFound();
        // Summing in long keeps an extreme Delta from overflowing int before the range check.
        long next = (long)x.StockQuantity + d.Delta;
        // For example, stock 10 with Delta -15 gives -5 and is rejected; a Delta of 0 is also
        // rejected.
        if (next is < 0 or > 1_000_000 || d.Delta == 0) return BadRequest(new { message = "تعديل المخزون غير صالح" });
        // old is kept only for the audit record.
        int old = x.StockQuantity; x.StockQuantity = (int)next; x.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await audit.Log("product.stock", "product", id, new { old }, new { x.StockQuantity, d.Reason }, GymId);
        await tx.CommitAsync();
        return await Get(id);
    }
    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Delete(Guid id)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        var x = await Products.SingleOrDefaultAsync(x => x.Id == id); if (x == null) return NotFound();
        // A soft delete also deactivates the product, so it leaves Pos listings and the isActive
        // filter.
        x.IsDeleted = true; x.IsActive = false; x.DeletedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await audit.Log("product.delete", "product", id, null, null, GymId);
        await tx.CommitAsync(); return NoContent();
    }
    /// <summary>
    /// ProductCount includes inactive but not deleted products.
    /// </summary>
    [HttpGet("categories")]
    public async Task<IActionResult> Categories() => Ok(await Db.TenantProductCategories
        .Where(x => x.GymId == GymId && !x.IsDeleted).Select(x => new { x.Id, x.GymId, x.Name, x.Description, x.Color, x.Icon,
            ProductCount = Db.TenantProducts.Count(p => p.GymId == GymId && p.CategoryId == x.Id && !p.IsDeleted) }).ToListAsync());
    [HttpPost("categories")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> CategoryCreate(TenantProductCategoryDto dto) => CategorySave(null, dto);
    [HttpPut("categories/{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> CategoryUpdate(Guid id, TenantProductCategoryDto dto) => CategorySave(id, dto);
    async Task<IActionResult> CategorySave(Guid? id, TenantProductCategoryDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return BadRequest(new { message = "اسم التصنيف مطلوب" });
        var x = id == null ? new TenantProductCategory { GymId = GymId }
            : await Db.TenantProductCategories.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (x == null) return NotFound();
        x.Name = d.Name.Trim(); x.Description = d.Description; x.Color = d.Color; x.Icon = d.Icon;
        if (id == null) Db.TenantProductCategories.Add(x); else x.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // ProductCount goes through Products, so it counts this gym's non-deleted products.
        return Ok(new { x.Id, x.GymId, x.Name, x.Description, x.Color, x.Icon,
            ProductCount = await Products.CountAsync(p => p.CategoryId == x.Id) });
    }
    [HttpDelete("categories/{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> CategoryDelete(Guid id)
    { var x = await Db.TenantProductCategories.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (x == null) return NotFound();
        // Products keep their CategoryId after the category is soft-deleted.
        x.IsDeleted = true; x.DeletedAt = DateTime.UtcNow; await Db.SaveChangesAsync(); return NoContent(); }
}
