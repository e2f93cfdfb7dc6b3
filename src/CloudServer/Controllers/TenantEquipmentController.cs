/*
 * Keeps each gym's equipment register and maintenance log. Reads are filtered to the caller's gym
 * and can be paged. Writes run in a database transaction that takes PostgreSQL advisory locks
 * keyed by the gym id, and those locks are held until the transaction commits or rolls back. The
 * client's RequestId becomes the new row's Id, and a SHA-256 fingerprint of the request fields
 * lets an identical retry return the stored result. Edits and maintenance check the client's
 * Version against the stored one and then increment it. A maintenance event with a positive cost
 * also adds a cash expense row.
 */
using System.Security.Cryptography;
using System.Text;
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

// إدارة الأجهزة والأصول والصيانة داخل العقد، مع ترحيل صيانة اختياري للمصروفات؛ كتابة الإدارة.
[ApiController]
[Route("cloud-api/tenant/equipment")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantEquipmentController(CloudDb db, IAuditService audit) : TenantBaseController(db)
{
    private IAuditService Audit { get; } = audit;
    /// <summary>
    /// Every read and edit goes through this filter, so rows of other gyms and soft-deleted rows
    /// come back as NotFound.
    /// </summary>
    private IQueryable<TenantEquipment> Query
        => Db.TenantEquipment.Where(a => a.GymId == GymId && !a.IsDeleted);

    /// <summary>
    /// The anonymous object is serialized to JSON with its properties in declaration order, so the
    /// same values always give the same hex digest.
    /// </summary>
    private static string Hash(object value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    [HttpGet]
    public async Task<IActionResult> List(string? status, bool serviceDue = false, string? search = null, int skip = 0, int take = 50)
    {
        var q = Query.AsNoTracking();
        if (status is not null) q = q.Where(a => a.Status == status);
        // Due means the next service date is at or before the current UTC time, and retired assets
        // are left out.
        if (serviceDue) q = q.Where(a => a.NextServiceAt != null && a.NextServiceAt <= DateTime.UtcNow && a.Status != "Retired");
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(a => a.Name.Contains(search) || (a.SerialNumber != null && a.SerialNumber.Contains(search)));

        var total = await q.CountAsync();
        // The total is counted before paging. Sorting by Id after Name keeps pages stable when
        // names repeat. A skip of -5 becomes 0, and a take of 500 becomes 100.
        var items = await q.OrderBy(a => a.Name).ThenBy(a => a.Id).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100)).ToListAsync();
        return Ok(new { total, items });
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Create(EquipmentDto dto) => Save(null, dto);

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public Task<IActionResult> Update(Guid id, EquipmentDto dto) => Save(id, dto);

    private async Task<IActionResult> Save(Guid? id, EquipmentDto dto)
    {
        // When PurchasedAt is null, comparing the warranty date against it yields false, so any
        // warranty date is accepted.
        if (string.IsNullOrWhiteSpace(dto.Name) || dto.RequestId == Guid.Empty
            || dto.Status is not ("Available" or "OutOfService" or "Retired")
            || (dto.PurchasedAt is { Year: < 1900 } || (dto.WarrantyEndsAt is not null && dto.WarrantyEndsAt < dto.PurchasedAt)
                || (dto.NextServiceAt is { Year: < 2000 })))
            return BadRequest(new { message = "راجع اسم الجهاز والحالة وتواريخ الشراء والصيانة" });

        await using var tx = await Db.Database.BeginTransactionAsync();
        // The branches lock is taken before the equipment lock. hashtext turns each key string
        // into the integer that the lock function needs.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"equipment:" + GymId}))");
        // An operator bound to a branch always saves to that branch. Anyone else may name a branch
        // or leave it null.
        var branch = Db.OperatorBranch ?? dto.BranchId;
        if (Db.OperatorBranch != null && dto.BranchId != null && dto.BranchId != Db.OperatorBranch) return Forbid();
        if (branch != null && !await Db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId == GymId && b.IsActive && !b.IsDeleted))
            return BadRequest(new { message = "فرع الجهاز غير صالح" });

        var serial = string.IsNullOrWhiteSpace(dto.SerialNumber) ? null : dto.SerialNumber.Trim();
        // The fingerprint uses the resolved branch, the trimmed name and the normalized serial,
        // not the raw input.
        var hash = Hash(new { GymId, branch, name = dto.Name.Trim(), serial, dto.Status, dto.PurchasedAt, dto.WarrantyEndsAt, dto.NextServiceAt, dto.Notes });
        if (!id.HasValue)
        {
            // Query filters are ignored here, so an id already used by another gym or by a deleted
            // row also counts as taken. Such a request gets Conflict instead of a duplicate-key
            // failure.
            var replay = await Db.TenantEquipment.IgnoreQueryFilters().SingleOrDefaultAsync(a => a.Id == dto.RequestId);
            if (replay != null) return replay.GymId == GymId && replay.CreationHash == hash ? Ok(replay) : Conflict(new { message = "معرّف العملية مستخدم" });
        }
        var asset = id == null ? new TenantEquipment { Id = dto.RequestId, GymId = GymId, CreationHash = hash } : await Query.SingleOrDefaultAsync(a => a.Id == id);
        if (asset == null) return NotFound();
        // The client must send the Version it last read. A stale value means another save came in
        // first.
        if (id != null && asset.Version != dto.Version) return Conflict(new { message = "تغير الجهاز؛ حدّث السجل قبل الحفظ" });
        // Serials are unique only among the gym's non-deleted assets, and the asset being saved is
        // excluded from the check.
        if (serial != null && await Db.TenantEquipment.IgnoreQueryFilters().AnyAsync(a => a.GymId == GymId && !a.IsDeleted && a.SerialNumber == serial && a.Id != asset.Id))
            return Conflict(new { message = "الرقم التسلسلي مسجل بالفعل" });

        asset.Name = dto.Name.Trim(); asset.SerialNumber = serial; asset.Status = dto.Status; asset.BranchId = branch;
        asset.PurchasedAt = dto.PurchasedAt; asset.WarrantyEndsAt = dto.WarrantyEndsAt; asset.NextServiceAt = dto.NextServiceAt; asset.Notes = dto.Notes;
        // Version is incremented only on update. A new asset keeps the entity's default version.
        if (id != null) { asset.Version++; asset.UpdatedAt = DateTime.UtcNow; } else Db.TenantEquipment.Add(asset);
        await Db.SaveChangesAsync();
        await Audit.Log(id == null ? "equipment.create" : "equipment.update", "equipment", asset.Id, null,
            new { asset.Name, asset.Status, asset.BranchId, asset.Version }, GymId);
        await tx.CommitAsync();
        return Ok(asset);
    }

    [HttpGet("{id:guid}/maintenance")]
    public async Task<IActionResult> History(Guid id, int skip = 0, int take = 50)
    {
        // Checking that the asset exists in this gym first makes an unknown id return NotFound
        // rather than an empty list.
        if (!await Query.AnyAsync(a => a.Id == id)) return NotFound();
        var items = await Db.TenantMaintenanceEvents.AsNoTracking().Where(e => e.GymId == GymId && e.EquipmentId == id)
            .OrderByDescending(e => e.CreatedAt).ThenBy(e => e.Id).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(e => new { e.Id, e.Notes, e.ResultStatus, e.Cost, e.ExpenseId, e.NextServiceAt, e.CreatedAt }).ToListAsync();
        return Ok(items);
    }

    [HttpPost("{id:guid}/maintenance")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Service(Guid id, MaintenanceDto dto)
    {
        // The cost must already have at most two decimals: 10.005 rounds to 10.00 and is rejected,
        // while 12.50 passes. The next service date may not be earlier than today's UTC date.
        if (dto.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(dto.Notes)
            || dto.ResultStatus is not ("Available" or "OutOfService" or "Retired")
            || (dto.NextServiceAt is not null && dto.NextServiceAt.Value < DateTime.UtcNow.Date)
            || decimal.Round(dto.Cost, 2) != dto.Cost)
            return BadRequest(new { message = "اكتب تفاصيل الصيانة والحالة وتاريخ الخدمة القادم؛ المبلغ بدقة منزلتين" });
        await using var tx = await Db.Database.BeginTransactionAsync();
        // Only the equipment lock is taken, because this path never changes the branch.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"equipment:" + GymId}))");
        var asset = await Query.SingleOrDefaultAsync(a => a.Id == id);
        if (asset == null) return NotFound();
        var hash = Hash(new { GymId, equipmentId = id, notes = dto.Notes, dto.ResultStatus, dto.Cost, dto.NextServiceAt });
        // The replay check runs before the version check, so a retry still gets its stored result
        // after the first attempt has already incremented Version.
        var replay = await Db.TenantMaintenanceEvents.IgnoreQueryFilters().SingleOrDefaultAsync(e => e.Id == dto.RequestId);
        if (replay != null) return replay.GymId == GymId && replay.RequestHash == hash ? Ok(new { id = replay.Id, expenseId = replay.ExpenseId, replay = true }) : Conflict(new { message = "معرّف الصيانة مستخدم لعملية مختلفة" });
        if (asset.Version != dto.Version) return Conflict(new { message = "تغير سجل الجهاز؛ حدّثه قبل تسجيل الصيانة" });
        // This assumes the authenticated caller has a user id; if it does not, reading Value
        // throws.
        var evt = new TenantMaintenanceEvent { Id = dto.RequestId, GymId = GymId, EquipmentId = id, Notes = dto.Notes.Trim(), ResultStatus = dto.ResultStatus, Cost = dto.Cost, NextServiceAt = dto.NextServiceAt, OperatorId = CurrentUser.GetUserId()!.Value, RequestHash = hash };
        if (dto.Cost > 0)
        {
            // The reference number uses the first 12 hex characters of the event id, which ties
            // the expense to its maintenance event.
            var expense = new TenantExpense { GymId = GymId, BranchId = asset.BranchId, Amount = dto.Cost, Date = DateTime.UtcNow.Date, Description = "صيانة: " + asset.Name, Notes = "مرجع الصيانة " + evt.Id, ReferenceNumber = "MAINT-" + evt.Id.ToString("N")[..12], PaymentMethod = TenantPaymentMethod.Cash, CreatedById = evt.OperatorId };
            Db.TenantExpenses.Add(expense); evt.ExpenseId = expense.Id;
        }
        Db.TenantMaintenanceEvents.Add(evt);
        // The maintenance result replaces the asset's status and next service date. Incrementing
        // Version makes any edit based on an older read conflict.
        asset.Status = dto.ResultStatus; asset.NextServiceAt = dto.NextServiceAt; asset.Version++; asset.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await Audit.Log("equipment.maintenance", "equipment", id, null, new { maintenance = evt.Id, evt.Cost, evt.ExpenseId, evt.ResultStatus }, GymId);
        await tx.CommitAsync();
        // replay is false here, so the client can tell a new event from a returned duplicate.
        return Ok(new { id = evt.Id, expenseId = evt.ExpenseId, replay = false });
    }
}
