/*
 * Serves a gym's own membership plans over HTTP: list, read, create, update, toggle active and
 * soft-delete, plus a read-only summary of the gym's platform plan limits and current counts.
 * Every query is filtered by the GymId supplied by the base controller and skips deleted rows.
 * Each write opens a transaction, takes a PostgreSQL transaction-scoped advisory lock keyed on the
 * gym, then loads, changes, saves, writes an audit entry and commits. This makes concurrent plan
 * writes for the same gym run one after another.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using CloudServer.Data;
using CloudServer.Models.Entities;
using CloudServer.Models.DTOs;
using CloudServer.Filters;
using CloudServer.Services;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/plans")]
[Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantPlansController : TenantBaseController
{
    private readonly IAuditService _audit;
    public TenantPlansController(CloudDb db, IAuditService audit) : base(db) { _audit = audit; }

    /// <summary>
    /// سياق المنصّة والاعتماد لعرض تجربة الخطط في التطبيق:
    /// الخطة الحالية + الحدود النشطة للأعضاء والفروع والمستخدمين
    /// + عدد الأعضاء وعدد الفروع والمستخدمين العاملين.
    /// يقرأ الخطة العامة الحالية للصالة فقط ولا يغيّر أي اشتراك مخصّص.
    /// </summary>
    [HttpGet("platform-context")]
    [Authorize(Roles="SuperAdmin,GymOwner,BranchManager")]
    public async Task<IActionResult> PlatformContext()
    {
        // When the gym has no active plan, the name comes back null and each limit comes back 0,
        // so the query does not fail.
        var gym = await Db.Gyms.AsNoTracking()
            .Where(g => g.Id == GymId && !g.IsDeleted)
            .Select(g => new { PlanId = g.ActivePlanId, PlanName = g.ActivePlan == null ? null : g.ActivePlan.Name, MaxMembers = g.ActivePlan == null ? 0 : g.ActivePlan.MaxMembers, MaxBranches = g.ActivePlan == null ? 0 : g.ActivePlan.MaxBranches, MaxOwnerUsers = g.ActivePlan == null ? 0 : g.ActivePlan.MaxOwnerUsers })
            .SingleOrDefaultAsync();
        // A missing gym and a soft-deleted gym both give NotFound.
        if (gym == null) return NotFound();
        var membersCount = await Db.TenantMembers.CountAsync(m => m.GymId == GymId && !m.IsDeleted);
        // Users are counted by their IsActive flag, not by a deletion flag like the members and
        // branches below.
        var ownerUsersCount = await Db.Users.CountAsync(u => u.GymId == GymId && u.IsActive);
        var branchesCount = await Db.GymBranches.CountAsync(b => b.GymId == GymId && !b.IsDeleted);
        return Ok(new { gym, membersCount, ownerUsersCount, branchesCount });
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] bool? activeOnly)
    {
        // If activeOnly is null or false, both active and inactive plans are returned.
        var q = Db.TenantPlans.Where(p => p.GymId == GymId && !p.IsDeleted);
        if (activeOnly == true) q = q.Where(p => p.IsActive);
        return Ok(await q.OrderBy(p => p.Price).ToListAsync());
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Because the filter includes GymId, an id that belongs to another gym gives NotFound.
        var p = await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.GymId == GymId && !p.IsDeleted);
        return p == null ? NotFound() : Ok(p);
    }

    private Task LockGym()
    {
        var b = GymId.ToByteArray();
        // This folds the 16-byte Guid into one 64-bit lock key by XOR-ing its two halves. Gyms
        // whose halves XOR to the same value share a key and block each other.
        var key = BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8);
        // The lock is released when the surrounding transaction commits or rolls back, so this
        // must only be called after BeginTransactionAsync.
        return Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", key);
    }

    [HttpPost]
    [Authorize(Roles="SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> Create([FromBody] TenantPlanUpsertDto dto) => Save(null, dto);

    [HttpPut("{id:guid}")]
    [Authorize(Roles="SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> Update(Guid id, [FromBody] TenantPlanUpsertDto dto) => Save(id, dto);

    /// <summary>
    /// Create passes a null id and Update passes the route id, which lets both share the same
    /// validation, locking and audit steps.
    /// </summary>
    private async Task<IActionResult> Save(Guid? id, TenantPlanUpsertDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name)) return BadRequest(new { message = "اسم الخطة مطلوب" });
        if (dto.DurationDays <= 0 || dto.DurationDays > 36500) return BadRequest(new { message = "المدة يجب أن تكون من 1 إلى 36500 يوم" });
        // Price must have at most two decimal places. For example, 12.345 rounds to 12.34, which
        // is not equal to the input, so it is rejected; 12.5 is accepted.
        if (dto.Price < 0 || dto.Price > 9_999_999_999_999_999.99m || decimal.Round(dto.Price, 2) != dto.Price)
            return BadRequest(new { message = "أدخل سعرًا غير سالب ضمن الحد المسموح وبمنزلتين عشريتين كحد أقصى" });
        // Zero credits are allowed.
        if (dto.ClassCredits < 0) return BadRequest(new { message = "رصيد الحصص لا يمكن أن يكون سالبًا" });

        await using var transaction = await Db.Database.BeginTransactionAsync();
        await LockGym();

        TenantPlan? plan = id.HasValue
            ? await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.GymId == GymId && !p.IsDeleted)
            : new TenantPlan { GymId = GymId, IsActive = true };
        // Returning here disposes the transaction without a commit, which rolls it back and
        // releases the lock.
        if (plan == null) return NotFound();
        // A supplied currency wins. Otherwise an update keeps the stored code and a create
        // defaults to IQD. For example, " usd " becomes "USD", while an empty string fails the
        // check below.
        var currency = (dto.Currency ?? (id.HasValue ? plan.Currency : "IQD")).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(currency, "^[A-Z]{3}$")) return BadRequest(new { message = "رمز العملة يجب أن يتكون من 3 أحرف إنجليزية مثل IQD أو USD" });

        // The snapshot is taken before the fields are overwritten so the audit can show old
        // against new. It is null on create.
        var before = id.HasValue ? new { plan.Name, plan.Price, plan.DurationDays, plan.Currency, plan.ClassCredits } : null;
        plan.Name = dto.Name.Trim();
        plan.DurationDays = dto.DurationDays;
        plan.Price = dto.Price;
        plan.Currency = currency;
        plan.ClassCredits = dto.ClassCredits;
        plan.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
        if (id.HasValue)
        {
            plan.UpdatedAt = DateTime.UtcNow;
        }
        else Db.TenantPlans.Add(plan);
        await Db.SaveChangesAsync();
        // The audit call runs before commit, while the gym lock is still held.
        await _audit.Log(id.HasValue ? "plan.update" : "plan.create", "plan", plan.Id, before, new { plan.Name, plan.Price, plan.DurationDays, plan.Currency, plan.ClassCredits }, GymId);
        await transaction.CommitAsync();
        return Ok(plan);
    }

    [HttpPatch("{id:guid}/active")]
    [Authorize(Roles="SuperAdmin,GymOwner,BranchManager")]
    public async Task<IActionResult> SetActive(Guid id, [FromBody] SetActiveDto dto)
    {
        await using var transaction = await Db.Database.BeginTransactionAsync();
        await LockGym();
        var plan = await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.GymId == GymId && !p.IsDeleted);
        if (plan == null) return NotFound();
        // Setting the flag to its current value still saves, updates the timestamp and logs an
        // audit entry.
        var before = plan.IsActive;
        plan.IsActive = dto.IsActive;
        plan.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("plan.status", "plan", id, new { before }, new { plan.IsActive }, GymId);
        await transaction.CommitAsync();
        return Ok(plan);
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles="SuperAdmin,GymOwner")]
    public async Task<IActionResult> Delete(Guid id)
    {
        await using var transaction = await Db.Database.BeginTransactionAsync();
        await LockGym();
        var plan = await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == id && p.GymId == GymId && !p.IsDeleted);
        if (plan == null) return NotFound();
        // IgnoreQueryFilters lets memberships hidden by global filters still block deletion, but
        // rows marked deleted are excluded explicitly.
        var hasMemberships = await Db.TenantMemberships.IgnoreQueryFilters().AnyAsync(m => m.GymId == GymId && m.PlanId == id && !m.IsDeleted);
        if (hasMemberships) return Conflict(new { message = "الخطة مرتبطة باشتراكات؛ أوقفها بدلاً من حذفها للحفاظ على السجل" });
        var before = new { plan.Name, plan.Price, plan.DurationDays };
        // This is a soft delete: the row stays, but Get, List and later writes treat it as
        // missing.
        plan.IsDeleted = true;
        plan.DeletedAt = DateTime.UtcNow;
        plan.IsActive = false;
        await Db.SaveChangesAsync();
        await _audit.Log("plan.delete", "plan", id, before, null, GymId);
        await transaction.CommitAsync();
        return NoContent();
    }
}
