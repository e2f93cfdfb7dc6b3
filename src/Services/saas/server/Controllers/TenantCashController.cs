/*
 * Keeps a per-gym cash journal of worker shifts. An operator opens a shift in one currency with an
 * opening amount, records signed adjustment movements, closes it with a counted amount, and a
 * different reviewer approves it. A shift moves from Open to PendingApproval to Approved, and its
 * running balance is derived as the opening amount plus the sum of its movements. Every write runs
 * in a transaction that first takes the per-gym advisory lock, and it writes an audit entry before
 * committing. A retried request with the same idempotency key or the same close data returns the
 * saved record instead of creating a second one.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>يوميّة صناديق العمال: ورديات، تسوية، اعتماد وتصحيح موثّق.</summary>
[ApiController]
[Route("cloud-api/tenant/cash-shifts")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception")]
[TenantScope("gym_owner"), SwaggerGroup("tenant")]
public class TenantCashController : TenantBaseController
{
    /// <summary>
    /// Audit service. Each write calls Log after SaveChangesAsync and before CommitAsync, so a
    /// throwing log call ends the request with the change uncommitted.
    /// </summary>
    private readonly IAuditService hit;
    private const string Reviewers = "SuperAdmin,GymOwner,BranchManager,Accountant";
    public TenantCashController(CloudDb db, IAuditService audit) : base(db) => hit = audit;
    /// <summary>
    /// Current user id, or Guid.Empty when the user carries none. It is stored as operator,
    /// approver and movement actor.
    /// </summary>
    private Guid Actor => CurrentUser.GetUserId() ?? Guid.Empty;
    /// <summary>
    /// True for the four reviewer roles. Through Shifts, only these users see other operators'
    /// shifts; Reception sees only its own.
    /// </summary>
    private bool Manager => User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner") || User.IsInRole("BranchManager") || User.IsInRole("Accountant");
    /// <summary>
    /// Takes a PostgreSQL transaction-scoped advisory lock keyed by the hash of "cash:" plus the
    /// gym id. It is held until the surrounding transaction ends, so it must follow
    /// BeginTransactionAsync. It serializes the checks made after it against other writes for the
    /// same gym.
    /// </summary>
    private Task Lock() => Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"cash:" + GymId}))");

    /// <summary>
    /// Base query for every shift lookup by id. A non-reviewer asking for another operator's shift
    /// id gets NotFound rather than Forbid.
    /// </summary>
    private IQueryable<TenantCashShift> Shifts => Db.TenantCashShifts.Where(x => x.GymId == GymId && (Manager || x.OperatorId == Actor));

    /// <summary>يعرض هل فعّل صاحب الصالة ضبط الصندوق.</summary>
    [HttpGet("policy")]
    public async Task<IActionResult> Policy() => Ok(new
    {
        enabled = await Db.TenantSettings.AnyAsync(s => s.GymId == GymId && !s.IsDeleted && s.CashControlEnabled)
    });

    /// <summary>يبيّن هل ضبط الصندوق مفعّل وهل للموظف وردية مفتوحة بالعملة والفرع المطلوبين.</summary>
    [HttpGet("readiness")]
    public async Task<IActionResult> Readiness(string currency = "IQD", Guid? memberId = null)
    {
        // Trimming and upper-casing means " usd" is accepted as USD; only IQD, USD and EUR pass.
        var c = currency.Trim().ToUpperInvariant();
        if (c is not ("IQD" or "USD" or "EUR")) return BadRequest(new { message = "العملة غير مدعومة" });
        Guid? branch = Db.OperatorBranch;
        // When a member is given, the member's branch replaces the operator's branch, even if it
        // is null, so the answer is about paying for that member.
        if (memberId is { } member)
        {
            var m = await Db.TenantMembers.AsNoTracking().SingleOrDefaultAsync(x => x.GymId == GymId && x.Id == member && !x.IsDeleted);
            if (m == null) return NotFound();
            branch = m.BranchId;
        }
        var enabled = await Db.TenantSettings.AnyAsync(s => s.GymId == GymId && !s.IsDeleted && s.CashControlEnabled);
        // At most one row is expected because Open refuses a second open shift for the same
        // operator and currency.
        var own = await Shifts.AsNoTracking()
            .Where(s => s.OperatorId == Actor && s.BranchId == branch && s.Currency == c && s.Status == "Open")
            .Select(s => new { s.Id }).SingleOrDefaultAsync();
        var branchName = branch != null
            ? await Db.GymBranches.Where(b => b.Id == branch && b.GymId == GymId && !b.IsDeleted).Select(b => b.Name).FirstOrDefaultAsync()
            : null;
        // payable is true when cash control is off, or when it is on and a matching open shift
        // exists.
        return Ok(new { enabled, payable = !enabled || own != null, currency = c, branchId = branch, branchName, operatorShiftId = own?.Id });
    }

    /// <summary>تفعيل أو إيقاف ضبط الصندوق لهذه الصالة.</summary>
    [HttpPut("policy")]
    [Authorize(Roles = "SuperAdmin,GymOwner")]
    public async Task<IActionResult> Policy(CashPolicyDto dto)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        if (!await Db.Gyms.AnyAsync(g => g.Id == GymId && !g.IsDeleted)) return NotFound();
        // Disabling is refused while any shift in the gym is open, so an open shift cannot outlive
        // the policy. Query filters are ignored here so every shift row counts.
        if (!dto.Enabled && await Db.TenantCashShifts.IgnoreQueryFilters().AnyAsync(s => s.GymId == GymId && s.Status == "Open"))
            return Conflict(new { message = "أغلق الورديات المفتوحة قبل إيقاف ضبط الصندوق" });
        var ts = await Db.TenantSettings.SingleOrDefaultAsync(s => s.GymId == GymId);
        // Settings row is created when the gym has none.
        if (ts == null) { ts = new TenantSettings { GymId = GymId }; Db.TenantSettings.Add(ts); }
        ts.CashControlEnabled = dto.Enabled; ts.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await hit.Log("cash.policy", "gym", GymId, null, new { dto.Enabled }, GymId, null);
        await tx.CommitAsync();
        return Ok(new { enabled = dto.Enabled });
    }

    /// <summary>
    /// Returns the 100 newest visible shifts. Balance is computed per row, e.g. opening 100 with
    /// movements +50 and -20 gives 130.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List() => Ok(await Shifts.AsNoTracking().OrderByDescending(s => s.CreatedAt).Take(100).Select(s => new
    {
        s.Id, s.BranchId, s.OperatorId,
        s.Currency, s.Status, s.OpeningAmount, s.CountedAmount, s.ExpectedAmount,
        s.CreatedAt, s.ClosedAt, s.ApprovedAt, s.ApprovedById, s.Notes, s.ApprovalNote,
        OperatorName = Db.Users.Where(u => u.Id == s.OperatorId).Select(u => u.FullName).FirstOrDefault(),
        Balance = s.OpeningAmount + Db.TenantCashMovements.Where(m => m.ShiftId == s.Id).Sum(m => m.Amount)
    }).ToListAsync());

    [HttpGet("{id:guid}/movements")]
    public async Task<IActionResult> Movements(Guid id, int skip = 0, int take = 100)
    {
        // skip must be non-negative and take between 1 and 200, so take=0 or take=500 is rejected.
        if (skip < 0 || take is < 1 or > 200) return BadRequest(new { message = "حدود قراءة الحركات غير صالحة" });
        if (!await Shifts.AnyAsync(s => s.Id == id)) return NotFound();
        return Ok(await Db.TenantCashMovements.AsNoTracking()
            .Where(m => m.GymId == GymId && m.ShiftId == id)
            .OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id).Skip(skip).Take(take).ToListAsync());
    }

    [HttpPost]
    public async Task<IActionResult> Open(CashOpenDto dto)
    {
        var currency = dto.Currency.Trim().ToUpperInvariant();
        // Amount must already have at most two decimals. 10.5 passes, but 10.005 rounds to 10.00,
        // differs, and is rejected.
        if (!new[] { "IQD", "USD", "EUR" }.Contains(currency) || decimal.Round(dto.OpeningAmount, 2) != dto.OpeningAmount)
            return BadRequest(new { message = "راجع العملة ودقة المبلغ" });
        // The operator's assigned branch takes precedence. Naming a different branch is forbidden,
        // while naming none or the same one is allowed. Without an assigned branch, the requested
        // branch is used, possibly null.
        Guid? branch = Db.OperatorBranch ?? dto.BranchId;
        if (Db.OperatorBranch != null && (dto.BranchId != null && dto.BranchId != Db.OperatorBranch)) return Forbid();
        if (branch is { } b && !await Db.GymBranches.AnyAsync(x => x.Id == b && x.GymId == GymId && x.IsActive && !x.IsDeleted))
            return BadRequest(new { message = "اختر فرعاً نشطاً لهذه الصالة" });

        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        // Checked under the lock, so Policy, which takes the same lock, cannot switch control off
        // between this check and the insert.
        if (!await Db.TenantSettings.AnyAsync(s => s.GymId == GymId && !s.IsDeleted && s.CashControlEnabled))
            return Conflict(new { message = "فعّل ضبط الصندوق قبل فتح الوردية" });
        // Same key with the same operator, amount, currency and branch is a retry and returns the
        // existing shift; any difference conflicts.
        var existing = await Db.TenantCashShifts.IgnoreQueryFilters().SingleOrDefaultAsync(s => s.GymId == GymId && s.IdempotencyKey == dto.IdempotencyKey);
        if (existing != null)
            return existing.OperatorId == Actor && existing.OpeningAmount == dto.OpeningAmount && existing.Currency == currency && existing.BranchId == branch ? Ok(existing) : Conflict(new { message = "معرّف الوردية مستخدم لطلب مختلف" });
        // One open shift per operator per currency across all branches of the gym.
        if (await Db.TenantCashShifts.IgnoreQueryFilters().AnyAsync(s => s.GymId == GymId && s.OperatorId == Actor && s.Currency == currency && s.Status == "Open"))
            return Conflict(new { message = "لديك وردية مفتوحة بهذه العملة؛ أغلقها أولاً" });

        var shift = new TenantCashShift { GymId = GymId, BranchId = branch, OperatorId = Actor, Currency = currency, OpeningAmount = dto.OpeningAmount, IdempotencyKey = dto.IdempotencyKey };
        Db.TenantCashShifts.Add(shift);
        await Db.SaveChangesAsync();
        await hit.Log("cash.open", "cash-shift", shift.Id, null, new { shift.Currency, shift.OpeningAmount, shift.BranchId }, GymId, null);
        await tx.CommitAsync();
        return Ok(shift);
    }

    [HttpPost("{id:guid}/close")]
    public async Task<IActionResult> Close(Guid id, CashCloseDto dto)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        // Even a reviewer who can see the shift gets Forbid unless they opened it.
        var shift = await Shifts.SingleOrDefaultAsync(s => s.Id == id);
        if (shift == null) return NotFound();
        if (shift.OperatorId != Actor) return Forbid();
        // Retrying a close with the same count and trimmed notes returns the saved shift.
        // Different values conflict, because the count is fixed once closed.
        if (shift.Status != "Open")
            return shift.CountedAmount == dto.CountedAmount && shift.Notes == dto.Notes?.Trim()
                ? Ok(shift) : Conflict(new { message = "الوردية مغلقة؛ لا يمكن تغيير العدّ المحفوظ" });
        if (decimal.Round(dto.CountedAmount, 2) != dto.CountedAmount) return BadRequest(new { message = "دقة مبلغ العدّ غير صالحة" });

        var moved = await Db.TenantCashMovements.Where(m => m.ShiftId == id).SumAsync(m => m.Amount);
        var balance = shift.OpeningAmount + moved;
        // Client sends the balance it displayed. If the client sent 130 but a new movement makes
        // the server balance 150, the close is refused so the count is made against the current
        // figure.
        if (dto.ExpectedAmount != balance) return Conflict(new { message = "تغيرت حركة الصندوق؛ حدّث الرصيد قبل الإغلاق" });

        // ExpectedAmount is stored at close and later compared with CountedAmount during approval.
        shift.ExpectedAmount = balance;
        shift.CountedAmount = dto.CountedAmount;
        shift.Notes = dto.Notes?.Trim();
        shift.Status = "PendingApproval";
        shift.ClosedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // difference is counted minus expected, e.g. 125 counted against 130 logs -5.
        await hit.Log("cash.close", "cash-shift", id, null, new { balance, dto.CountedAmount, difference = dto.CountedAmount - balance, shift.Notes }, GymId, null);
        await tx.CommitAsync();
        return Ok(shift);
    }

    [HttpPost("{id:guid}/approve")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Approve(Guid id, CashApprovalDto dto)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        var shift = await Shifts.SingleOrDefaultAsync(s => s.Id == id);
        if (shift == null) return NotFound();
        // Approving an already approved shift returns it unchanged for retries.
        if (shift.Status == "Approved") return Ok(shift);
        if (shift.Status != "PendingApproval") return Conflict(new { message = "أغلق الوردية قبل اعتمادها" });
        // Approver must be a different user from the operator who ran the shift.
        if (shift.OperatorId == Actor) return Conflict(new { message = "يجب أن يعتمد الوردية موظف إداري آخر" });
        // Note is required only when the amounts differ. Counted 125 against expected 130 needs
        // one, while 130 against 130 does not.
        if (shift.CountedAmount != shift.ExpectedAmount && string.IsNullOrWhiteSpace(dto.Note))
            return BadRequest(new { message = "اشرح فرق الصندوق قبل الاعتماد" });

        shift.Status = "Approved";
        shift.ApprovedAt = DateTime.UtcNow;
        shift.ApprovedById = Actor;
        shift.ApprovalNote = dto.Note?.Trim();
        await Db.SaveChangesAsync();
        await hit.Log("cash.approve", "cash-shift", id, null, new { shift.ApprovalNote, shift.ApprovedById }, GymId, null);
        await tx.CommitAsync();
        return Ok(shift);
    }

    [HttpPost("{id:guid}/adjustments")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant")]
    public async Task<IActionResult> Adjustment(Guid id, CashAdjustmentDto dto)
    {
        // Amount is signed, with positive adding cash and negative withdrawing it. Zero, more than
        // two decimals or a blank note is rejected before any lock is taken.
        if (dto.Amount == 0 || decimal.Round(dto.Amount, 2) != dto.Amount || string.IsNullOrWhiteSpace(dto.Note))
            return BadRequest(new { message = "حدد مبلغاً صحيحاً وسبباً للتغذية أو السحب" });

        await using var tx = await Db.Database.BeginTransactionAsync();
        await Lock();
        var shift = await Shifts.SingleOrDefaultAsync(s => s.Id == id);
        if (shift == null) return NotFound();
        // Adjustments go only into the caller's own open shift, so closed or approved shifts are
        // never changed.
        if (shift.OperatorId != Actor || shift.Status != "Open")
            return Conflict(new { message = "سجّل التصحيح في ورديتك المفتوحة؛ لا تتغير الوردية المغلقة" });
        // Prefix keeps adjustment keys apart from SourceKey values that lack it, while uniqueness
        // is checked across the whole gym.
        var key = "adjustment:" + dto.IdempotencyKey;
        var old = await Db.TenantCashMovements.IgnoreQueryFilters().SingleOrDefaultAsync(m => m.GymId == GymId && m.SourceKey == key);
        if (old != null)
            return old.ShiftId == id && old.Amount == dto.Amount && old.Notes == dto.Note.Trim() ? Ok(old) : Conflict(new { message = "معرّف التصحيح مستخدم لطلب مختلف" });
        var moved = await Db.TenantCashMovements.Where(m => m.ShiftId == id).SumAsync(m => m.Amount);
        // Opening 100 with +30 moved and -150 requested gives -20 and is refused; drawing exactly
        // to 0 is allowed.
        if (shift.OpeningAmount + moved + dto.Amount < 0) return Conflict(new { message = "السحب يتجاوز النقد المتوفر" });

        // Branch and currency are copied from the shift, so movements always match their shift.
        var movement = new TenantCashMovement { GymId = GymId, BranchId = shift.BranchId, ShiftId = id, ActorId = Actor, Currency = shift.Currency,
            Amount = dto.Amount, Kind = "adjustment", SourceKey = key, Notes = dto.Note.Trim() };
        Db.TenantCashMovements.Add(movement);
        await Db.SaveChangesAsync();
        await hit.Log("cash.adjust", "cash-movement", movement.Id, null, new { dto.Amount, movement.Notes }, GymId, null);
        await tx.CommitAsync();
        return Ok(movement);
    }
}
