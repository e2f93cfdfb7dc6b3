/*
 * Serves a gym tenant's trainer commission endpoints: one sets a trainer's commission percentage
 * under a version check, the other settles the trainer's unreserved commission entries into a
 * single expense. Both open a transaction and take TenantInventoryService's gym lock before any
 * read, so writes for one gym run one at a time. Settlement is keyed by the client's RequestId: a
 * repeat with the same request hash returns the stored result. The client must also send the
 * fingerprint of the entries it was shown, so the settled amount matches what it saw.
 */
using System.Security.Cryptography;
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
[Route("cloud-api/tenant/commissions")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Trainer")]
[TenantScope("gym_owner")]
public sealed class TenantCommissionsController(CloudDb db, IAuditService audit) : TenantBaseController(db)
{
    /// <summary>
    /// True only for a Trainer holding none of the four wider roles; such a user can see just the
    /// trainer record linked to their own user id.
    /// </summary>
    private bool TrainerOnly => User.IsInRole("Trainer") && !User.IsInRole("SuperAdmin") && !User.IsInRole("GymOwner") && !User.IsInRole("BranchManager") && !User.IsInRole("Accountant");
    /// <summary>
    /// Produces an uppercase hex SHA-256 of the JSON form, so equal values serialized in the same
    /// shape give equal strings.
    /// </summary>
    private static string Hash(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
    private Task<bool> Visible(Guid id) => Db.TenantTrainers.AnyAsync(t => t.Id == id && t.GymId == GymId && !t.IsDeleted && (!TrainerOnly || t.UserId == CurrentUser.GetUserId()));
    /// <summary>
    /// Branch is matched exactly, so a null branch selects only entries that have no branch.
    /// </summary>
    private IQueryable<TenantCommissionEntry> Entries(Guid trainer, Guid? branch)
        => Db.TenantCommissionEntries.Where(e => e.GymId == GymId && e.TrainerId == trainer && e.BranchId == branch && !e.IsDeleted);
    /// <summary>
    /// Ordering by Id keeps the fingerprint stable, and taking 10001 rows lets the caller detect
    /// more than 10000 without loading all of them.
    /// </summary>
    private async Task<List<TenantCommissionEntry>> Available(Guid trainer, Guid? branch)
        => await Entries(trainer, branch).AsNoTracking()
            .Where(e => !TenantCommissionService.ReservedEntries(Db, GymId).Contains(e.Id))
            .OrderBy(e => e.Id)
            .Take(10001)
            .ToListAsync();
    /// <summary>
    /// Any added, removed or re-priced entry changes this value.
    /// </summary>
    private static string Fingerprint(List<TenantCommissionEntry> rows) => Hash(rows.Select(e => new { e.Id, e.Amount }));

    [HttpPut("{trainer:guid}/policy")]
    [Authorize(Roles = "SuperAdmin,GymOwner")]
    public async Task<IActionResult> Policy(Guid trainer, CommissionPolicyDto dto)
    {
        // Rejects more than two decimals: 12.345 rounds to 12.34, which differs, so the result is
        // 400, while 12.5 passes.
        if (decimal.Round(dto.Percentage, 2) != dto.Percentage) return BadRequest();
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantInventoryService.Lock(Db, GymId);
        if (!await Visible(trainer)) return NotFound();
        var p = await Db.TenantCommissionPolicies.SingleOrDefaultAsync(p => p.GymId == GymId && p.TrainerId == trainer);
        // A missing policy counts as version 0, so the first save must send 0 and stores version
        // 1.
        if ((p?.Version ?? 0) != dto.Version) return Conflict(new { Message = "تغيرت سياسة العمولة؛ حدّث كشف المدرب" });
        p ??= new TenantCommissionPolicy { GymId = GymId, TrainerId = trainer, Version = 0 };
        p.Percentage = dto.Percentage;
        p.Version++;
        p.UpdatedAt = DateTime.UtcNow;
        // A newly built policy is detached and must be added, while an existing one is already
        // tracked.
        if (Db.Entry(p).State == EntityState.Detached) Db.TenantCommissionPolicies.Add(p);
        await Db.SaveChangesAsync();
        // Logged before the commit, so an exception here disposes the transaction uncommitted.
        await audit.Log("commission.policy", "trainer", trainer, null, new { p.Percentage, p.Version }, GymId);
        await tx.CommitAsync();
        return Ok(new { p.Percentage, p.Version });
    }

    [HttpPost("{trainer:guid}/settlements")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Settle(Guid trainer, CommissionSettlementDto dto)
    {
        if (dto.RequestId == Guid.Empty || dto.Method is < 0 or > 4) return BadRequest();
        // An operator bound to a branch always settles that branch, and a different requested
        // branch is forbidden.
        var branch = Db.OperatorBranch ?? dto.BranchId;
        if (Db.OperatorBranch.HasValue && dto.BranchId is not null && dto.BranchId != Db.OperatorBranch) return Forbid();
        var actor = CurrentUser.GetUserId().Value;
        // The whole dto, including Fingerprint and Note, goes into the hash, so a replay must
        // repeat every field.
        var hash = Hash(new { GymId, trainer, branch, actor, dto });
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantInventoryService.Lock(Db, GymId);
        if (!await Visible(trainer)) return NotFound();
        // Query filters are ignored so that a RequestId already used by any gym or by a filtered
        // row is still found.
        var existing = await Db.TenantCommissionSettlements.IgnoreQueryFilters().SingleOrDefaultAsync(s => s.Id == dto.RequestId);
        if (existing is not null) return existing.GymId == GymId && existing.TrainerId == trainer && existing.RequestHash == hash ? Ok(new { existing.Id, existing.ExpenseId, Replay = true }) : Conflict(new { Message = "معرف التسوية مستخدم لطلب آخر" });
        var rows = await Available(trainer, branch);
        var amount = rows.Sum(e => e.Amount);
        // Refuses a non-positive total, one above 100,000,000,000, a stale fingerprint, or more
        // than 10000 entries.
        if (amount <= 0 || amount > new decimal(100000000000L) || dto.Fingerprint != Fingerprint(rows) || rows.Count > 10000) return Conflict(new { Message = "تغير المستحق أو لا يوجد رصيد موجب للتسوية؛ حدّث الكشف" });
        if (branch is not null && !await Db.GymBranches.AnyAsync(b => b.Id == branch && b.GymId == GymId && b.IsActive && !b.IsDeleted)) return Conflict(new { Message = "فرع التسوية غير نشط" });
        var title = await Db.TenantTrainers.Where(t => t.Id == trainer && t.GymId == GymId).Select(t => t.FullName).SingleAsync();
        // The reference is "COMM-" plus the first 12 hex digits of RequestId.
        var expense = new TenantExpense { GymId = GymId, BranchId = branch, Amount = amount, Currency = "IQD", Date = DateTime.UtcNow.Date, PaymentMethod = dto.Method, Description = "تسوية عمولة مدرب: " + title, SourceKind = "TrainerCommission", Notes = dto.Note, CreatedById = actor, ReferenceNumber = "COMM-" + dto.RequestId.ToString("N")[..12] };
        var settlement = new TenantCommissionSettlement { Id = dto.RequestId, GymId = GymId, BranchId = branch, TrainerId = trainer, Amount = amount, ExpenseId = expense.Id, OperatorId = actor, RequestHash = hash };
        Db.TenantExpenses.Add(expense);
        Db.TenantCommissionSettlements.Add(settlement);
        // Each settled entry gets a claim pointing at this settlement.
        Db.TenantCommissionClaims.AddRange(rows.Select(e => new TenantCommissionClaim { EntryId = e.Id, SettlementId = settlement.Id }));
        await Db.SaveChangesAsync();
        await audit.Log("commission.settle-request", "trainer", trainer, null, new { settlement.Id, settlement.Amount, settlement.ExpenseId }, GymId);
        await tx.CommitAsync();
        return Ok(new { settlement.Id, settlement.ExpenseId, Replay = false });
    }
}
