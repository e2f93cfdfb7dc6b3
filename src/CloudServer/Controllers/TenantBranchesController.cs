/*
 * Provides the HTTP endpoints that manage a gym's branches and tie its installations to a branch,
 * with every query limited to the caller's GymId. The reads list branches with live usage counts,
 * and list installations with their device counts. Each write opens a transaction, takes a per-gym
 * Postgres advisory lock, validates, saves, writes an audit entry and then commits, so concurrent
 * branch writes for one gym run one at a time. Creating a branch enforces the active plan's branch
 * limit. Deleting is a soft delete, and it is refused while any operational or financial record
 * still points at the branch.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

// فروع الصالة — مُؤطَّر بصالة المالك (حتى المدير الأعلى) لكل عمليات الفروع.
[ApiController]
[Route("cloud-api/tenant/branches")]
[Authorize(Roles = Managers + ",BranchManager,Accountant,Reception,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantBranchesController(CloudDb db, IAuditService audit) : TenantBaseController(db)
{
    private readonly IAuditService _audit = audit;
    /// <summary>
    /// The class-level Authorize adds read-only roles to this list. The method-level Authorize on
    /// the write endpoints must also pass, so only these two roles can use those endpoints.
    /// </summary>
    private const string Managers = "SuperAdmin,GymOwner"; // الإنشاء/التحرير/الحذف للمدير الأعلى

    [HttpGet]
    public async Task<IActionResult> List()
    {
        // A null OperatorBranch means the caller sees every branch of the gym; otherwise only that
        // one branch is returned. Each count becomes a correlated subquery in the same SQL
        // statement. Staff counts only active users, and classes exclude deleted and cancelled
        // sessions.
        var rows = await Db.GymBranches.AsNoTracking()
            .Where(x => x.GymId == GymId && !x.IsDeleted
                        && (Db.OperatorBranch == null || x.Id == Db.OperatorBranch))
            .Select(x => new
            {
                x.Id,
                x.GymId,
                x.Name,
                x.Address,
                x.Phone,
                x.IsActive,
                MemberCount = Db.TenantMembers.Count(m => m.GymId == GymId && m.BranchId == x.Id && !m.IsDeleted),
                StaffCount = Db.Users.Count(u => u.GymId == GymId && u.BranchId == x.Id && u.IsActive),
                InstallationCount = Db.Installations.Count(i => i.GymId == GymId && i.BranchId == x.Id && !i.IsDeleted),
                ClassCount = Db.TenantClassSessions.Count(c => c.GymId == GymId && c.BranchId == x.Id && !c.IsDeleted && !c.IsCancelled),
            })
            .ToListAsync();
        return Ok(rows);
    }

    [HttpGet("installations")]
    [Authorize(Roles = Managers)]
    public async Task<IActionResult> Installations()
    {
        // Installations with a null BranchId are included; they cover the whole gym. The device
        // count skips deleted devices.
        var rows = await Db.Installations
            .Where(i => i.GymId == GymId && !i.IsDeleted)
            .Select(i => new
            {
                i.Id,
                i.BranchId,
                i.Label,
                i.Hostname,
                i.Status,
                DeviceCount = Db.InstallationDevices.Count(d => d.InstallationId == i.Id && !d.IsDeleted),
            })
            .ToListAsync();
        return Ok(rows);
    }

    // تخصيص فرع تشغيل لتركيب. فرع فارغ يعني التركيب على امتداد الصالة كالسابق.
    [HttpPut("installations/{id:guid}")]
    [Authorize(Roles = Managers)]
    public async Task<IActionResult> AssignInstallation(Guid id, BranchAssignmentDto dto)
    {
        // The lock is taken before the branch check. Delete takes the same lock and refuses
        // branches that installations reference, so a branch cannot be deleted between this check
        // and the save.
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        // A null BranchId skips the check and clears the assignment. A branch that is inactive,
        // deleted or in another gym gives 400.
        if (dto.BranchId.HasValue
            && !await Db.GymBranches.AnyAsync(b => b.Id == dto.BranchId && b.GymId == GymId && b.IsActive && !b.IsDeleted))
            return BadRequest(new { error = "اختر فرعاً نشطاً تابعاً للصالة" });
        var item = await Db.Installations.SingleOrDefaultAsync(i => i.Id == id && i.GymId == GymId && !i.IsDeleted);
        if (item is null) return NotFound();
        // The old value is kept only for the audit entry's before-state.
        var before = item.BranchId;
        item.BranchId = dto.BranchId; item.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // If auditing throws, the transaction is disposed without a commit, and the saved
        // assignment is rolled back.
        await _audit.Log("installation.branch", "installation", id, new { BranchId = before }, new { item.BranchId }, GymId);
        await tx.CommitAsync();
        return Ok(new { item.Id, item.BranchId });
    }

    /// <summary>
    /// pg_advisory_xact_lock is released when the transaction ends, so callers must already have a
    /// transaction open. Interpolation sends the key as a parameter. Two gyms whose keys hash alike
    /// only wait on each other.
    /// </summary>
    private Task Lock() => Db.Database.ExecuteSqlInterpolatedAsync(
        $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");

    [HttpPost]
    [Authorize(Roles = Managers)]
    public Task<IActionResult> Create(TenantBranchDto dto) => Save(null, dto);

    [HttpPut("{id:guid}")]
    [Authorize(Roles = Managers)]
    public Task<IActionResult> Update(Guid id, TenantBranchDto dto) => Save(id, dto);

    /// <summary>
    /// Create passes a null id and Update passes the branch id; both share the validation, lock and
    /// audit path.
    /// </summary>
    private async Task<IActionResult> Save(Guid? id, TenantBranchDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return BadRequest(new { error = "اسم الفرع مطلوب" });

        // قفل صالة يحرس حد الخطة — الفروع من ميزات الخطة (MaxBranches)
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        // The plan limit applies only when creating, so editing never fails because the gym is at
        // its limit.
        if (!id.HasValue)
        {
            // A gym with no active plan yields 0, and any max of 0 or less means no limit. With
            // max 3 and three non-deleted branches, whether active or not, the count is 3 and the
            // request returns 409.
            var max = await Db.Gyms.Where(x => x.Id == GymId)
                .Select(x => x.ActivePlan == null ? 0 : x.ActivePlan.MaxBranches)
                .SingleAsync();
            if (max > 0)
            {
                var count = await Db.GymBranches.CountAsync(x => x.GymId == GymId && !x.IsDeleted);
                if (count >= max) return Conflict(new { error = "تم الوصول إلى عدد الفروع في خطة الصالة" });
            }
        }

        // Update requires an existing, non-deleted branch in this gym; otherwise it returns 404.
        GymBranch? item = id is null
            ? new GymBranch { GymId = GymId }
            : await Db.GymBranches.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (item is null) return NotFound();

        item.Name = d.Name.Trim();
        // Unlike Name, Address and Phone are stored as sent, untrimmed and possibly null.
        item.Address = d.Address;
        item.Phone = d.Phone;
        item.IsActive = d.IsActive;
        if (id is null) Db.GymBranches.Add(item); else item.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // The before-state is logged as null for both create and update.
        await _audit.Log(id is null ? "branch.create" : "branch.update", "branch", item.Id, null, new { item.Name, item.IsActive }, GymId);
        await tx.CommitAsync();

        return Ok(new { item.Id, item.GymId, item.Name, item.Address, item.Phone, item.IsActive });
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = Managers)]
    public async Task<IActionResult> Delete(Guid id)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        var item = await Db.GymBranches.SingleOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        // Branches that are missing, belong to another gym or are already deleted all give 404.
        if (item is null) return NotFound();
        // فرع مرتبط بسجلات تشغيلية أو مالية لا يُحذف؛ يُوقَف بدلاً من ذلك.
        var inUse = await Db.TenantMembershipAccessBranches.AnyAsync(g => g.GymId == GymId && g.BranchId == id)
            || await Db.TenantMemberships.IgnoreQueryFilters().AnyAsync(m => m.GymId == GymId && m.AccessHomeBranchId == id)
            || await Db.TenantAttendanceLogs.IgnoreQueryFilters().AnyAsync(a => a.GymId == GymId && a.VisitBranchId == id)
            || await Db.TenantGateEvents.IgnoreQueryFilters().AnyAsync(a => a.GymId == GymId && a.VisitBranchId == id)
            || await Db.TenantPurchases.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.BranchId == id)
            || await Db.TenantSuppliers.AnyAsync(s => s.GymId == GymId && s.BranchId == id)
            || await Db.TenantBranchStocks.AnyAsync(s => s.GymId == GymId && s.BranchId == id)
            || await Db.TenantStockMovements.AnyAsync(s => s.GymId == GymId && s.BranchId == id)
            || await Db.TenantInventoryConfigs.AnyAsync(s => s.GymId == GymId && s.OpeningBranchId == id)
            || await Db.TenantPayments.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.BranchId == id)
            || await Db.TenantSales.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.BranchId == id)
            || await Db.TenantExpenses.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.BranchId == id)
            || await Db.TenantEquipment.IgnoreQueryFilters().AnyAsync(a => a.GymId == GymId && a.BranchId == id && !a.IsDeleted)
            || await Db.TenantRecurringExpenses.IgnoreQueryFilters().AnyAsync(r => r.GymId == GymId && r.BranchId == id && !r.IsDeleted)
            || await Db.TenantCashShifts.IgnoreQueryFilters().AnyAsync(p => p.GymId == GymId && p.BranchId == id)
            || await Db.Installations.AnyAsync(i => i.GymId == GymId && i.BranchId == id && !i.IsDeleted)
            || await Db.Users.AnyAsync(u => u.GymId == GymId && u.BranchId == id && u.IsActive)
            || await Db.TenantMembers.AnyAsync(m => m.GymId == GymId && m.BranchId == id && !m.IsDeleted)
            || await Db.TenantClassSessions.AnyAsync(c => c.GymId == GymId && c.BranchId == id && !c.IsDeleted);
        // The checks run in order and stop at the first hit. Those using IgnoreQueryFilters also
        // count rows hidden by global filters, so historical records block deletion.
        // Installations, active users, members and class sessions block it only while they are
        // live.
        if (inUse)
            return Conflict(new { error = "الفرع مرتبط بحركات مالية أو ورديات أو أجهزة صالة أو مصروفات دورية أو أعضاء أو حصص أو أجهزة أو موظفين؛ أوقفه بدلاً من حذفه" });
        // The row stays in place and is only flagged. Clearing IsActive as well keeps it out of
        // queries that test only IsActive, such as the check in AssignInstallation.
        item.IsDeleted = true;
        item.IsActive = false;
        item.DeletedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("branch.delete", "branch", id, null, null, GymId);
        await tx.CommitAsync();
        return NoContent();
    }
}
