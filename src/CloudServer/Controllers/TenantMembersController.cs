/*
 * Serves the gym-scoped member records behind the tenant members API: listing with search and
 * paging, a single fetch, an access-and-balance summary, create, update and soft delete. Every
 * query filters on the inherited GymId and skips rows flagged IsDeleted. Create and Update share a
 * fixed sequence: Normalize the body, pin it to the operator's sign-in branch, open a transaction,
 * take two PostgreSQL advisory transaction locks, then validate the branch and phone, write, audit
 * and commit. Summary derives a membership access state from the member's memberships. When the
 * operator is bound to a branch, it also rechecks that membership through
 * TenantBranchAccessService.
 */
using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>طاقم الجيم (جدول الأعضاء) لحساب المالك أو موظف الاستقبال.</summary>
[ApiController]
[Route("cloud-api/tenant/members")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantMembersController : TenantBaseController
{
    /// <summary>
    /// Receives an audit entry after each create, update and delete, with a before and/or after
    /// snapshot of the member.
    /// </summary>
    private readonly IAuditService _audit;

    public TenantMembersController(CloudDb db, IAuditService audit) : base(db)
    {
        _audit = audit;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? search, [FromQuery] string? status,
        [FromQuery] Guid? branchId, [FromQuery] int take = 50, [FromQuery] int skip = 0)
    {
        // GymId is read once, so the query closures below all capture the same value.
        var gym = GymId;
        var q = Db.TenantMembers.Where(m => m.GymId == gym && !m.IsDeleted);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed text longer than 200 characters is rejected before any query runs.
            var term = search.Trim();
            if (term.Length > 200) return BadRequest(new { error = "نص البحث طويل جداً" });
            var phone = PhoneNumbers.Normalize(term);
            // When the term parses as a Guid, an exact Id match is also accepted. Otherwise byCode
            // is false and that branch of the filter never matches.
            var byCode = Guid.TryParse(term, out var code);
            // Raw phone text is matched as typed. The normalized comparison runs only when the
            // normalized term has at least 3 characters, so a one- or two-digit fragment does not
            // match almost every number.
            q = q.Where(m => (byCode && m.Id == code) || m.FullName.Contains(term)
                || (m.PhoneNumber != null
                    && (m.PhoneNumber.Contains(term)
                        || (phone.Length >= 3 && PhoneNumbers.Normalize(m.PhoneNumber).Contains(phone)))));
        }
        if (branchId != null) q = q.Where(m => m.BranchId == branchId);
        if (!string.IsNullOrWhiteSpace(status)) q = q.Where(m => m.Status == status);

        // The total is counted after filtering but before paging, so the client gets the full
        // match count alongside one page.
        var total = await q.CountAsync();
        // Id breaks ties on CreatedAt, so pages neither overlap nor skip rows. Paging is bounded:
        // take=500 becomes 200, take=0 becomes 1, and skip=-5 becomes 0.
        var items = await q.OrderByDescending(m => m.CreatedAt).ThenByDescending(m => m.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 200))
            .Select(m => new { m.Id, m.FullName, m.PhoneNumber, m.Email, m.BranchId,
                m.Status, m.Gender, m.BirthDate, m.PhotoUrl, m.Notes, m.CreatedAt })
            .ToListAsync();
        return Ok(new { total, items });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Another gym's member and a soft-deleted member both produce 404, the same as an unknown
        // id.
        var m = await Db.TenantMembers.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        return m == null ? NotFound() : Ok(m);
    }

    [HttpGet("{id:guid}/summary")]
    public async Task<IActionResult> Summary(Guid id)
    {
        var member = await Db.TenantMembers.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == id && m.GymId == GymId && !m.IsDeleted);
        if (member == null) return NotFound();
        var now = DateTime.UtcNow;
        var memberships = Db.TenantMemberships.AsNoTracking().Where(m => m.GymId == GymId && m.MemberId == id && !m.IsDeleted);
        var packages = Db.TenantTrainingPackages.AsNoTracking().Where(p => p.GymId == GymId && p.MemberId == id && !p.IsDeleted);
        var payments = Db.TenantPayments.AsNoTracking().Where(p => p.GymId == GymId && p.MemberId == id && !p.IsDeleted);
        var attendance = Db.TenantAttendanceLogs.AsNoTracking().Where(a => a.GymId == GymId && a.MemberId == id && !a.IsDeleted);
        // Current means an Active membership whose start-to-end window contains now. If several
        // qualify, the one ending last wins. The plan name is fetched by a correlated subquery
        // limited to the same gym.
        var current = await memberships.Where(m => m.Status == "Active" && m.StartDate <= now && m.EndDate >= now)
            .OrderByDescending(m => m.EndDate)
            .Select(m => new {
                m.Id, m.StartDate, m.EndDate,
                PlanName = Db.TenantPlans.Where(p => p.GymId == GymId && p.Id == m.PlanId).Select(p => p.Name).FirstOrDefault()
            }).FirstOrDefaultAsync();
        // The most recently touched membership, by UpdatedAt or else CreatedAt, is loaded only
        // when no current membership exists. It is what explains why access is denied.
        TenantMembership? latest = current == null
            ? await memberships.OrderByDescending(m => m.UpdatedAt ?? m.CreatedAt).FirstOrDefaultAsync()
            : null;
        // The checks run in order and the first match wins. For example, an Active member whose
        // latest membership is Active but starts tomorrow gets "not-started". The same member
        // whose latest membership is Active with an EndDate of last week gets "expired".
        var state = member.Status != "Active" ? "member-inactive"
            : current != null ? "allowed"
            : latest?.Status == "Frozen" ? "frozen"
            : latest?.Status == "Active" && latest.StartDate > now ? "not-started"
            : latest != null && (latest.Status == "Expired" || (latest.Status == "Active" && latest.EndDate < now))
                ? "expired"
                : "no-membership";

        // The operator branch selected at sign-in is authorization context, not a request choice.
        var operatorBranch = Db.OperatorBranch;
        // A branch-bound operator's branch takes precedence over the member's home branch. If both
        // are null, the branch check is skipped.
        var branchId = operatorBranch ?? member.BranchId;
        if (current != null && branchId != null)
        {
            // The full membership entity is reloaded because current is only a projection, and
            // AllowedMemberships takes membership entities. An empty result downgrades "allowed"
            // to "branch-not-allowed".
            var membership = await Db.TenantMemberships.AsNoTracking()
                .SingleAsync(m => m.Id == current.Id && m.GymId == GymId);
            var allowed = await TenantBranchAccessService.AllowedMemberships(
                Db, GymId, branchId.Value, new[] { membership }, default);
            if (allowed.Count == 0) state = "branch-not-allowed";
        }
        var statusMessage = state switch
        {
            "branch-not-allowed" => "الاشتراك لا يجيز الدخول إلى هذا الفرع أو الفرع موقوف",
            "allowed" => "العضو نشط ولديه اشتراك ساري",
            "member-inactive" => "حالة العضو غير نشطة؛ راجع ملف العضو",
            "frozen" => "الاشتراك مجمّد؛ راجع حالة التجميد",
            "not-started" => "الاشتراك لم يبدأ بعد",
            "expired" => "انتهت صلاحية الاشتراك؛ يلزم التجديد",
            _ => "لا يوجد اشتراك ساري؛ أنشئ اشتراكاً"
        };

        // Each non-cancelled membership contributes its outstanding amount, floored at zero. For
        // example, TotalAmount 100 with AmountPaid 120 adds 0, not -20. Amounts are grouped per
        // currency.
        var membershipBalances = await memberships.Where(m => m.Status != "Cancelled").GroupBy(m => m.Currency)
            .Select(g => new { Currency = g.Key, Amount = g.Sum(m => Math.Max(0, m.TotalAmount - m.AmountPaid)) }).OrderBy(x => x.Currency).ToListAsync();
        // A single scalar balance is given only when there are zero or one currencies, which gives
        // 0 or that currency's sum. With two or more currencies it is null, and only the
        // per-currency list carries amounts.
        decimal? membershipBalance = membershipBalances.Count <= 1 ? membershipBalances.Sum(x => x.Amount) : null;
        var paidResult = await payments.GroupBy(p => p.Currency)
            .Select(g => new { Currency = g.Key, Amount = g.Sum(p => p.Amount) }).OrderBy(x => x.Currency).ToListAsync();
        decimal? paidTotal = paidResult.Count <= 1 ? paidResult.Sum(x => x.Amount) : null;
        // Package outstanding is floored at zero per package, like memberships, but summed into
        // one figure without grouping by currency.
        var packageBalances = await packages.SumAsync(p => Math.Max(0, p.Price - p.AmountPaid));
        // Callers without receipt access still get the state and the counts, but every monetary
        // field and the payment count come back null.
        var canCheckout = TenantAccessPolicy.CanReadReceipts(User);
        // The last check-in is read as a nullable DateTime, so a member with no attendance gets
        // null rather than an aggregate error.
        return Ok(new {
            member,
            currentMembership = current,
            membership = new { state, message = statusMessage, allowed = state == "allowed" },
            membershipBalance = canCheckout ? membershipBalance : null,
            membershipBalances = canCheckout ? membershipBalances : null,
            packageBalance = canCheckout ? packageBalances : (decimal?)null,
            paidTotals = canCheckout ? paidResult : null,
            paidTotal = canCheckout ? paidTotal : null,
            canCheckout,
            paymentCount = canCheckout ? await payments.CountAsync() : (int?)null,
            attendanceCount = await attendance.CountAsync(),
            lastAttendanceAt = (await attendance.MaxAsync(a => (DateTime?)a.CheckedInAt)),
            membershipCount = await memberships.CountAsync(),
            trainingPackages = await packages.CountAsync(),
            sessions = await Db.TenantTrainingSessions.CountAsync(s => s.GymId == GymId && s.MemberId == id && !s.IsDeleted && s.Status == "Scheduled")
        });
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Create([FromBody] TenantMemberUpsertDto dto)
    {
        var gymId = GymId;
        dto = Normalize(dto);
        // A branch-bound operator cannot create a member in another branch. If the body names no
        // branch, the operator's branch is filled in on the next line.
        if (Db.OperatorBranch.HasValue && dto.BranchId.HasValue
            && dto.BranchId != Db.OperatorBranch) return Forbid();
        if (Db.OperatorBranch.HasValue) dto = dto with { BranchId = Db.OperatorBranch };
        if (string.IsNullOrWhiteSpace(dto.FullName))
            return BadRequest(new { error = "اسم العضو مطلوب" });
        // Every early return after this point disposes the transaction uncommitted. That rolls it
        // back and releases both advisory locks, which are transaction-scoped.
        await using var tx = await Db.Database.BeginTransactionAsync();
        var ctx = gymId.ToByteArray();
        // The first lock key is the XOR of the gym Guid's two 8-byte halves. It serializes
        // concurrent creates and updates in one gym, so the member-limit count and the
        // duplicate-phone check cannot both pass for two simultaneous inserts.
        await Db.Database.ExecuteSqlRawAsync(
            "SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(ctx, 0) ^ BitConverter.ToInt64(ctx, 8));
        // The second lock is keyed on a hash of "branches:" plus the gym id. Any code taking the
        // same key waits, which keeps the branch check below valid until commit.
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" +gymId.ToString()}))");
        if (dto.BranchId.HasValue
            && !await Db.GymBranches.AnyAsync(b => b.Id == dto.BranchId
                && b.GymId == gymId && !b.IsDeleted && b.IsActive))
            return BadRequest(new { error = "اختر فرعاً نشطاً تابعاً للصالة" });
        // An all-zero request id is rejected outright rather than treated as an idempotency key.
        if (dto.RequestId is Guid requestId && requestId == Guid.Empty)
            return BadRequest(new { error = "معرّف العملية غير صالح" });
        // The request id doubles as the new member's Id, so a retried request finds its earlier
        // row. The lookup ignores query filters, so an id held by another gym or by a deleted
        // member returns Conflict.
        if (dto.RequestId is Guid retryId)
        {
            var existing = await Db.TenantMembers.IgnoreQueryFilters()
                .SingleOrDefaultAsync(m => m.Id == retryId);
            // A retry returns the stored member only when every normalized field matches the
            // request. Any difference means the id was reused for different data.
            if (existing != null)
                return existing.GymId == gymId && !existing.IsDeleted
                    && existing.FullName == dto.FullName
                    && PhoneNumbers.Normalize(existing.PhoneNumber) == (dto.PhoneNumber ?? "")
                    && existing.BranchId == dto.BranchId && existing.Email == dto.Email
                    && existing.Gender == dto.Gender && existing.BirthDate == dto.BirthDate
                    && existing.Notes == dto.Notes
                    ? Ok(existing)
                    : Conflict(new { error = "معرّف العملية مستخدم؛ راجع العضو قبل بدء تسجيل جديد" });
        }
        // A gym without an active plan yields a limit of 0, which the check below treats as
        // unlimited.
        var gym = await Db.Gyms.Where(g => g.Id == gymId && !g.IsDeleted)
            .Select(g => new { MemberLimit =
                g.ActivePlan == null ? 0 : g.ActivePlan!.MaxMembers })
            .SingleOrDefaultAsync();
        if (gym == null) return NotFound(new { error = "الصالة غير موجودة؛ حدّث اختيار الصالة" });
        // Fail before any write while holding the branch mutation barrier.
        var limit = gym.MemberLimit;
        // For example, with MaxMembers 100 and 100 undeleted members, the 101st create returns
        // Conflict.
        if (limit > 0 && await Db.TenantMembers.IgnoreQueryFilters()
            .CountAsync(m => m.GymId == gymId && !m.IsDeleted) >= limit)
            return Conflict(new { error = "تم الوصول إلى عدد الأعضاء في ترخيص الصالة؛ راجع مدير المنصة" });
        if (!string.IsNullOrWhiteSpace(dto.PhoneNumber))
        {
            // Stored phones are normalized before comparing, so a number saved in a different
            // format still counts as a duplicate. Soft-deleted members are excluded.
            var dup = await Db.TenantMembers.IgnoreQueryFilters()
                .AnyAsync(m => m.GymId == gymId
                    && m.PhoneNumber != null
                    && PhoneNumbers.Normalize(m.PhoneNumber) == dto.PhoneNumber
                    && !m.IsDeleted);
            if (dup) return Conflict(new { error = "رقم الهاتف مسجّل مسبقاً في هذا الجيم" });
        }
        var m = new TenantGymMember
        {
            Id = dto.RequestId ?? Guid.NewGuid(),
            GymId = gymId,
            BranchId = dto.BranchId,
            FullName = dto.FullName,
            PhoneNumber = dto.PhoneNumber,
            Email = dto.Email,
            Gender = dto.Gender,
            BirthDate = dto.BirthDate,
            Notes = dto.Notes,
            Status = "Active"
        };
        Db.TenantMembers.Add(m);
        await Db.SaveChangesAsync();
        // If Log throws, CommitAsync is never reached, and the new member is rolled back when the
        // transaction is disposed.
        await _audit.Log("member.create", "member", m.Id, null,
            new { dto.FullName, dto.PhoneNumber, dto.Email, dto.Gender, dto.Notes }, gymId);
        await tx.CommitAsync();
        return Ok(m);
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Update(Guid id, [FromBody] TenantMemberUpsertDto dto)
    {
        var gymId = GymId;
        dto = Normalize(dto);
        // The same branch pinning as in Create applies. A branch-bound operator's update always
        // moves the member into that operator's branch.
        if (Db.OperatorBranch.HasValue && dto.BranchId.HasValue
            && dto.BranchId != Db.OperatorBranch) return Forbid();
        if (Db.OperatorBranch.HasValue) dto = dto with { BranchId = Db.OperatorBranch };
        if (string.IsNullOrWhiteSpace(dto.FullName))
            return BadRequest(new { error = "اسم العضو مطلوب" });
        await using var tx = await Db.Database.BeginTransactionAsync();
        var ctx = gymId.ToByteArray();
        await Db.Database.ExecuteSqlRawAsync(
            "SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(ctx, 0) ^ BitConverter.ToInt64(ctx, 8));
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" +gymId.ToString()}))");
        if (dto.BranchId.HasValue
            && !await Db.GymBranches.AnyAsync(b => b.Id == dto.BranchId
                && b.GymId == gymId && !b.IsDeleted && b.IsActive))
            return BadRequest(new { error = "اختر فرعاً نشطاً تابعاً للصالة" });
        // The member is loaded only after the locks are held, so the duplicate check and the write
        // see a consistent row.
        var m = await Db.TenantMembers
            .FirstOrDefaultAsync(x => x.Id == id && x.GymId == gymId && !x.IsDeleted);
        if (m == null) return NotFound();
        // The duplicate search runs only when the phone actually changes. It excludes the member's
        // own row, so saving an unchanged number never conflicts with itself.
        if (!string.IsNullOrWhiteSpace(dto.PhoneNumber)
            && dto.PhoneNumber != PhoneNumbers.Normalize(m.PhoneNumber))
        {
            var dup = await Db.TenantMembers.IgnoreQueryFilters()
                .AnyAsync(x => x.GymId == gymId
                    && x.PhoneNumber != null
                    && PhoneNumbers.Normalize(x.PhoneNumber) == dto.PhoneNumber
                    && !x.IsDeleted
                    && x.Id != id);
            if (dup) return Conflict(new { error = "رقم الهاتف مسجّل مسبقاً في هذا الجيم" });
        }
        // تدقيق before/after
        var before = new { m.FullName, m.PhoneNumber, m.Email, m.Gender, m.BirthDate, m.Notes };
        m.BranchId = dto.BranchId;
        m.FullName = dto.FullName;
        m.PhoneNumber = dto.PhoneNumber;
        m.Email = dto.Email;
        m.Gender = dto.Gender;
        m.BirthDate = dto.BirthDate;
        m.Notes = dto.Notes;
        // Only Update sets UpdatedAt, and always to the current UTC time.
        m.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("member.update", "member", id, before,
            new { dto.FullName, dto.PhoneNumber, dto.Email, dto.Gender, dto.Notes });
        await tx.CommitAsync();
        return Ok(m);
    }

    /// <summary>
    /// Blank email, notes and phone become null rather than empty strings, and a phone that is
    /// present is stored in normalized form. The duplicate checks compare against that form.
    /// </summary>
    private static TenantMemberUpsertDto Normalize(TenantMemberUpsertDto d) => d with
    {
        FullName = d.FullName.Trim(),
        PhoneNumber = string.IsNullOrWhiteSpace(d.PhoneNumber) ? null : PhoneNumbers.Normalize(d.PhoneNumber),
        Email = string.IsNullOrWhiteSpace(d.Email) ? null : d.Email.Trim(),
        Notes = string.IsNullOrWhiteSpace(d.Notes) ? null : d.Notes.Trim()
    };

    /// <summary>
    /// Deletion is soft. The row stays, but it is marked deleted with status Cancelled, so List,
    /// Get, Summary and Update treat it as missing. A soft-deleted member also stops counting
    /// toward the limit and the phone-uniqueness checks in Create.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var m = await Db.TenantMembers
            .FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (m == null) return NotFound();
        var before = new { m.FullName, m.PhoneNumber, m.Status };
        m.IsDeleted = true;
        m.DeletedAt = DateTime.UtcNow;
        m.Status = "Cancelled";
        await Db.SaveChangesAsync();
        await _audit.Log("member.delete", "member", id, before, null);
        return NoContent();
    }
}
