/*
 * Serves tenant-scoped HTTP endpoints that list, read, assign, renew, freeze, unfreeze and cancel
 * gym memberships, each query filtered by the current GymId. Writes run in one database
 * transaction that first takes PostgreSQL advisory locks built from the gym id and, for assign and
 * renew, the member id. Assign and renew fingerprint their request and check an idempotency key
 * before any other check runs, so a retried request returns the stored membership. They then save
 * the new row, record an optional cash payment through the payment service and write an audit
 * entry before committing. A status of Active whose EndDate has passed is shown and treated as
 * Expired without being rewritten in the database.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Services;
using CloudServer.Models.Entities;
using CloudServer.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Class-level roles allow any listed role to read; the write actions narrow this further with
/// their own Authorize attributes, and Cancel is the narrowest.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/memberships")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantMembershipsController : TenantBaseController
{
    private readonly ITenantPaymentService _payments;
    private readonly IAuditService _audit;

    public TenantMembershipsController(CloudDb db, ITenantPaymentService payments, IAuditService audit) : base(db)
    {
        _payments = payments;
        _audit = audit;
    }

    /// <summary>
    /// Null means no initial payment and passes. Otherwise the amount must be from 0 to one billion
    /// with at most two decimal places: 12.999 rounds to 13.00, which differs from 12.999, so it is
    /// rejected.
    /// </summary>
    private static bool ValidInitialAmount(decimal? amount) =>
        !amount.HasValue || (amount.Value >= 0 && amount.Value <= 1_000_000_000 && decimal.Round(amount.Value, 2) == amount.Value);

    /// <summary>
    /// Serializes the anonymous object to JSON and returns the SHA-256 digest as a 64-character hex
    /// string. Anonymous-type properties serialize in declaration order, so the same field values
    /// always yield the same hash.
    /// </summary>
    private static string Fingerprint(object request) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request))));

    /// <summary>
    /// Returns null when the request should proceed and an action result when it must stop. A prior
    /// membership with the same key in this gym is returned as-is only when its stored RequestHash
    /// matches. SingleOrDefaultAsync throws if two rows share the key.
    /// </summary>
    private async Task<IActionResult?> Replay(string key, string hash)
    {
        if (key == null) return null;
        var prior = await Db.TenantMemberships.SingleOrDefaultAsync(m => m.GymId == GymId && m.IdempotencyKey == key);
        if (prior == null) return null;
        // A replay cannot hand back a cancelled or deleted membership, so the caller must start
        // over with a new key.
        if (prior.IsDeleted || prior.Status == "Cancelled")
            return Conflict(new { error = "الاشتراك السابق ملغى؛ ابدأ عملية جديدة" });
        if (prior.RequestHash != hash)
            return Conflict(new { error = "مفتاح العملية مستخدم لطلب مختلف؛ ابدأ عملية جديدة" });
        return Ok(prior);
    }

    private Task LockGym()
    {
        var b = GymId.ToByteArray();
        // pg_advisory_xact_lock takes a 64-bit key, so the 16 GUID bytes are folded by XOR-ing the
        // first and second 8-byte halves. The lock is held until the surrounding transaction
        // commits or rolls back, which serializes every write for the same gym.
        return Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8));
    }

    /// <summary>
    /// Takes the gym lock first and the member lock second. LockGym produces the same gym key, and
    /// PostgreSQL lets a session re-acquire an advisory lock it already holds, so Renew can call
    /// both without blocking itself.
    /// </summary>
    private async Task LockMember(Guid memberId)
    {
        var gb = GymId.ToByteArray();
        var gymKey = BitConverter.ToInt64(gb, 0) ^ BitConverter.ToInt64(gb, 8);
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", gymKey);
        var mb = memberId.ToByteArray();
        var memberKey = BitConverter.ToInt64(mb, 0) ^ BitConverter.ToInt64(mb, 8);
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", memberKey);
    }

    private async Task RecordInitialPayment(TenantMembership membership, decimal amount)
    {
        // Zero or negative amounts record nothing, so the membership keeps the AmountPaid of 0 it
        // was created with.
        if (amount <= 0) return;
        // The payment is recorded as Cash against this membership and its currency. Most optional
        // fields are passed as null.
        var result = await _payments.RecordAsync(membership.GymId,
            new TenantRecordPaymentDto(
                membership.MemberId,
                membership.Id,
                amount,
                membership.Currency,
                "Cash",
                null,
                "دفعة الاشتراك",
                null,
                null,
                null,
                null,
                null
            ));
        var paidEvent = result;
        await _audit.Log("payment.create", "payment", paidEvent.Payment.Id,
            null,
            new { membership = membership.Id, amount, currency = membership.Currency },
            membership.GymId);
        // Reloads the entity from the database so the membership returned to the client reflects
        // whatever the payment call persisted, not the values held in memory.
        await Db.Entry(membership).ReloadAsync();
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] Guid? memberId,
        [FromQuery] string? status,
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        [FromQuery] string? search = null,
        [FromQuery] string? expiry = null)
    {
        var gymId = GymId;
                // Soft-deleted memberships never appear in the list.
                IQueryable<TenantMembership> q = Db.TenantMemberships.Where(m => m.GymId == gymId && !m.IsDeleted);
        if (memberId.HasValue) q = q.Where(m => m.MemberId == memberId.Value);
        // The normalized phone is computed from the trimmed term so that differently formatted
        // numbers can still match the normalized stored phone.
        var term = search?.Trim(); var phone = PhoneNumbers.Normalize(term);
        if (term?.Length > 200) return BadRequest(new { error = "نص البحث طويل جداً" });
        // A membership matches when its member's name or phone contains the term, or when its
        // plan's name does. Both subqueries also filter by gymId so another gym's rows cannot
        // match.
        if (!string.IsNullOrEmpty(term)) q = q.Where(m => Db.TenantMembers.Any(member => member.GymId == gymId && member.Id == m.MemberId && (member.FullName.Contains(term) || (member.PhoneNumber != null && (member.PhoneNumber.Contains(term) || PhoneNumbers.Normalize(member.PhoneNumber).Contains(phone!))))) || Db.TenantPlans.Any(plan => plan.GymId == gymId && plan.Id == m.PlanId && plan.Name.Contains(term)));
        var filterNow = DateTime.UtcNow;
        // The status filter uses the same rule as the response. "Expired" also picks up Active
        // rows whose EndDate has passed, and "Active" excludes them. Any other non-blank value is
        // matched literally.
        if (status == "Expired") q = q.Where(m => m.Status == "Expired" || (m.Status == "Active" && m.EndDate < filterNow));
        else if (status == "Active") q = q.Where(m => m.Status == "Active" && m.EndDate >= filterNow);
        else if (!string.IsNullOrWhiteSpace(status)) q = q.Where(m => m.Status == status);
        if (!string.IsNullOrWhiteSpace(expiry))
        {
            // The expiring filter selects current memberships ending within the next 7 days. The
            // recent filter selects memberships that ended within the last 7 days. An unknown
            // value is rejected rather than ignored.
            if (expiry == "expiring") q = q.Where(m => m.Status == "Active" && m.EndDate >= filterNow && m.EndDate <= filterNow.AddDays(7));
            else if (expiry == "recent") q = q.Where(m => (m.Status == "Active" || m.Status == "Expired") && m.EndDate < filterNow && m.EndDate >= filterNow.AddDays(-7));
            else if (expiry == "expired") q = q.Where(m => m.Status == "Expired" || (m.Status == "Active" && m.EndDate < filterNow));
            else return BadRequest(new { error = "تصفية الانتهاء غير صالحة" });
        }
        // The total is counted before paging so the client can compute the page count.
        var total = await q.CountAsync();
        // Paging is clamped. A negative skip becomes 0, and take becomes a value from 1 to 200:
        // take=500 returns 200 rows and take=0 returns 1.
        var membershipPage = await q.OrderByDescending(m => m.StartDate).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 200)).ToListAsync();
        var memberIds = membershipPage.Select(m => m.MemberId).Distinct().ToList();
        var planIds = membershipPage.Select(m => m.PlanId).Distinct().ToList();
                // Names are loaded in one query per table for only the IDs on this page, instead
                // of one lookup per row. A missing ID yields a null name.
                var memberMap = await Db.TenantMembers.Where(m => m.GymId == gymId && memberIds.Contains(m.Id))
            .Select(m => new { m.Id, m.FullName }).ToDictionaryAsync(m => m.Id, m => m.FullName);
                var planMap = await Db.TenantPlans.Where(p => p.GymId == gymId && planIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name }).ToDictionaryAsync(p => p.Id, p => p.Name);
        var now = DateTime.UtcNow;
        // Callers who cannot read receipts get null TotalAmount and AmountPaid, but the other
        // fields are unchanged.
        var financialDetails=TenantAccessPolicy.CanReadReceipts(User);
        var memberships = membershipPage.Select(m => new
            {
                m.Id,
                m.GymId,
                m.MemberId,
                MemberName = memberMap.GetValueOrDefault(m.MemberId),
                m.PlanId,
                PlanName = planMap.GetValueOrDefault(m.PlanId),
                TotalAmount=financialDetails?m.TotalAmount:(decimal?)null,
                AmountPaid=financialDetails?m.AmountPaid:(decimal?)null,
                m.Currency,
                m.StartDate,
                m.EndDate,
                Status = m.Status == "Active" && m.EndDate < now ? "Expired" : m.Status,
                m.FreezeRemainingDays,
                m.FrozenAt,
                m.Notes,
                m.CreatedAt,
                m.UpdatedAt
            });
        return Ok(new { total, items = memberships });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var m = await Db.TenantMemberships.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (m == null) return NotFound();
        // The stored status is left untouched. Only the response reports an overdue Active
        // membership as Expired.
        var status = m.Status == "Active" && m.EndDate < DateTime.UtcNow ? "Expired" : m.Status;
        var canReadFinancials=TenantAccessPolicy.CanReadReceipts(User);
        return Ok(new
        {
            m.Id,
            m.GymId,
            m.MemberId,
            m.PlanId,
            TotalAmount = canReadFinancials ? m.TotalAmount : (decimal?)null,
            AmountPaid = canReadFinancials ? m.AmountPaid : (decimal?)null,
            m.Currency,
            m.StartDate,
            m.EndDate,
            Status = status,
            m.FreezeRemainingDays,
            m.FrozenAt,
            m.Notes,
            m.CreatedAt,
            m.UpdatedAt
        });
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Assign([FromBody] AssignMembershipDto dto)
    {
        // Amount validation runs before the transaction, so a malformed amount never takes a lock.
        if (!ValidInitialAmount(dto.AmountPaid))
            return BadRequest(new { error = "أدخل مبلغاً غير سالب بدقة لا تتجاوز منزلتين" });
        var gymId = GymId;
        // Blank notes become null and a supplied start date is converted to UTC before hashing, so
        // equivalent retries produce the same fingerprint.
        dto = dto with { Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            StartDate = dto.StartDate?.ToUniversalTime() };
        // The amount is formatted with the invariant culture so the hash does not depend on the
        // server's locale. A missing amount hashes the same as 0.
        var hash = Fingerprint(new { kind = "assign", memberId = dto.MemberId, planId = dto.PlanId, amount = (dto.AmountPaid ?? 0).ToString("G29", System.Globalization.CultureInfo.InvariantCulture), startDate = dto.StartDate, notes = dto.Notes });
        // Every early return inside the try disposes the transaction without committing, which
        // rolls back all changes.
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            // The locks are taken before the idempotency check, so two concurrent retries with one
            // key run one after the other and the second one replays.
            await LockMember(dto.MemberId);
            if (await Replay(dto.IdempotencyKey, hash) is { } replayed) return replayed;
            if (!await Db.TenantMembers.AnyAsync(m => m.Id == dto.MemberId && m.GymId == gymId && !m.IsDeleted))
                return BadRequest(new { error = "العضو غير موجود" });
            var plan = await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == dto.PlanId && p.GymId == gymId && !p.IsDeleted && p.IsActive);
            if (plan == null) return BadRequest(new { error = "الخطة غير موجودة أو غير نشطة" });
            // The initial payment cannot exceed the plan price.
            if ((dto.AmountPaid ?? 0) > plan.Price) return BadRequest(new { error = "الدفعة الأولية تتجاوز سعر الباقة" });
            // A member may hold only one current membership, meaning Active and not yet ended, or
            // Frozen. An overdue Active row does not block a new assignment.
            var activeExists = await Db.TenantMemberships.AnyAsync(m =>
                m.GymId == gymId && m.MemberId == dto.MemberId && !m.IsDeleted &&
                ((m.Status == "Active" && m.EndDate >= DateTime.UtcNow) || m.Status == "Frozen"));
            if (activeExists) return Conflict(new { error = "يوجد للعضو اشتراك نشط بالفعل. قم بتجديده أو إلغائه أولاً" });
            DateTime startDate;
            if (dto.StartDate != null)
                startDate = DateTime.SpecifyKind(dto.StartDate.Value, DateTimeKind.Utc);
            else
            {
                // Without a start date, the membership starts at local midnight of the current day
                // in the gym's configured timezone. A missing or unknown timezone id falls back to
                // UTC.
                var tzId = await Db.TenantSettings
                    .Where(s => s.GymId == gymId && !s.IsDeleted)
                    .Select(s => s.Timezone).FirstOrDefaultAsync();
                TimeZoneInfo tz;
                try { tz = TimeZoneInfo.FindSystemTimeZoneById(tzId ?? "UTC"); }
                catch { tz = TimeZoneInfo.Utc; }
                var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                var localDay = local.Date;
                // Example: with a UTC+3 zone at 22:00 UTC, the local time is 01:00 on the next
                // day. The local date is that next day, and its midnight converts back to 21:00
                // UTC on the original day.
                startDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localDay, DateTimeKind.Unspecified), tz);
            }
            var membership = new TenantMembership
            {
                GymId = gymId,
                IdempotencyKey = dto.IdempotencyKey,
                RequestHash = hash,
                MemberId = dto.MemberId,
                AccessHomeBranchId = await Db.TenantMembers.Where(m => m.Id == dto.MemberId && m.GymId == gymId).Select(m => m.BranchId).SingleAsync(),
                PlanId = dto.PlanId,
                ClassCreditLimit = plan.ClassCredits,
                TotalAmount = plan.Price,
                AmountPaid = 0,
                Currency = plan.Currency,
                StartDate = startDate,
                EndDate = startDate.AddDays(plan.DurationDays),
                Status = "Active",
                Notes = dto.Notes
            };
            Db.TenantMemberships.Add(membership);
            var member = await Db.TenantMembers.FirstOrDefaultAsync(m => m.Id == dto.MemberId && m.GymId == gymId);
            if (member != null) { member.Status = "Active"; member.UpdatedAt = DateTime.UtcNow; }
            // Saving first gives the payment a persisted membership to reference. The payment and
            // audit then run inside the same transaction.
            await Db.SaveChangesAsync();
            await RecordInitialPayment(membership, dto.AmountPaid ?? 0);
            await _audit.Log("membership.assign", "membership", membership.Id, null,
                new { membership.MemberId, membership.PlanId, membership.AmountPaid, membership.StartDate, membership.EndDate }, gymId);
            await tx.CommitAsync();
            return Ok(membership);
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }

    [HttpPost("{id:guid}/renew")]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Renew(Guid id, [FromBody] RenewMembershipDto dto)
    {
        if (!ValidInitialAmount(dto.AmountPaid))
            return BadRequest(new { error = "أدخل مبلغاً غير سالب بدقة لا تتجاوز منزلتين" });
        var gymId = GymId;
        dto = dto with { Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim() };
        // The hash covers the target membership id, so the same key reused to renew a different
        // membership conflicts in Replay.
        var hash = Fingerprint(new { kind = "renew", id, planId = dto.PlanId, amount = (dto.AmountPaid ?? 0).ToString("G29", System.Globalization.CultureInfo.InvariantCulture), notes = dto.Notes });
        var tx = await Db.Database.BeginTransactionAsync();
        try
        {
            await LockGym();
            if (await Replay(dto.IdempotencyKey, hash) is { } replayed) return replayed;
            var existing = await Db.TenantMemberships.FirstOrDefaultAsync(m => m.Id == id && m.GymId == gymId && !m.IsDeleted);
            if (existing == null) return NotFound();
            // Cancelled and Frozen memberships cannot be renewed. An Active membership that has
            // passed its EndDate counts as Expired and can be renewed.
            var oldStatus = existing.Status == "Active" && existing.EndDate < DateTime.UtcNow ? "Expired" : existing.Status;
        if (oldStatus == "Cancelled" || oldStatus == "Frozen") return BadRequest(new { error = "لا يمكن تجديد عضوية ملغاة أو مجمّدة" });
            // Without a PlanId the renewal reuses the existing membership's plan, which must still
            // be active.
            var plan = await Db.TenantPlans.FirstOrDefaultAsync(p => p.Id == (dto.PlanId ?? existing.PlanId) && p.GymId == gymId && !p.IsDeleted && p.IsActive);
            if (plan == null) return BadRequest(new { error = "الخطة غير موجودة أو غير نشطة" });
            if ((dto.AmountPaid ?? 0) > plan.Price) return BadRequest(new { error = "الدفعة الأولية تتجاوز سعر الباقة" });
            await LockMember(existing.MemberId);
            var now = DateTime.UtcNow;
            // Any other current membership for the member blocks the renewal. The one being
            // renewed is excluded by id.
            if (await Db.TenantMemberships.AnyAsync(m => m.GymId == gymId && m.MemberId == existing.MemberId && m.Id != id && !m.IsDeleted &&
                ((m.Status == "Active" && m.EndDate >= now) || m.Status == "Frozen")))
                return Conflict(new { error = "للعضو اشتراك آخر نشط؛ جدد الاشتراك الحالي" });
            // The status is re-derived with the same now that is used for the carried-over days
            // and the new dates.
            oldStatus = existing.Status == "Active" && existing.EndDate < now ? "Expired" : existing.Status;
            if (oldStatus == "Cancelled" || oldStatus == "Frozen" || existing.IsDeleted) return BadRequest(new { error = "لا يمكن تجديد عضوية ملغاة أو مجمّدة" });
            // Unused time carries over only from a still-running membership. Example: 10.5 days
            // remaining on a 30-day plan gives a new EndDate 40.5 days from now.
            var remainingDays = oldStatus == "Active" ? Math.Max(0, (existing.EndDate - now).TotalDays) : 0;
            // The old membership is closed as Expired, so the member has only one current
            // membership after the save.
            existing.Status = "Expired";
            existing.UpdatedAt = now;
            var startDate = now;
            var renewed = new TenantMembership
            {
        GymId = gymId,
        IdempotencyKey = dto.IdempotencyKey,
        RequestHash = hash,
        MemberId = existing.MemberId,
        AccessHomeBranchId = existing.AccessHomeBranchId,
        AccessMode = existing.AccessMode,
                PlanId = plan.Id,
                ClassCreditLimit = plan.ClassCredits,
                TotalAmount = plan.Price,
                AmountPaid = 0,
                Currency = plan.Currency,
                StartDate = startDate,
                EndDate = startDate.AddDays(plan.DurationDays + remainingDays),
                Status = "Active",
                Notes = dto.Notes
            };
            Db.TenantMemberships.Add(renewed);
            // With Selected access, the old membership's allowed branches are copied as new rows
            // for the renewed membership.
            if (existing.AccessMode=="Selected") Db.TenantMembershipAccessBranches.AddRange((await Db.TenantMembershipAccessBranches.Where(g=>g.GymId==gymId && g.MembershipId==existing.Id).ToListAsync()).Select(g=>new TenantMembershipAccessBranch{GymId=gymId,MembershipId=renewed.Id,BranchId=g.BranchId}));
            var member = await Db.TenantMembers.FirstOrDefaultAsync(m => m.Id == existing.MemberId && m.GymId == gymId && !m.IsDeleted);
            if (member == null) return BadRequest(new { error = "العضو غير موجود" });
            member.Status = "Active";
            member.UpdatedAt = now;
            await Db.SaveChangesAsync();
            await RecordInitialPayment(renewed, dto.AmountPaid ?? 0);
            await _audit.Log("membership.renew", "membership", renewed.Id, null,
                new { previousMembership = id, renewed.MemberId, renewed.PlanId, renewed.AmountPaid, renewed.StartDate, renewed.EndDate }, gymId);
            await tx.CommitAsync();
            return Ok(renewed);
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }

    [HttpPost("{id:guid}/freeze")]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Freeze(Guid id, [FromBody] FreezeMembershipDto dto)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        // The gym lock serializes freeze with renew, unfreeze and cancel for this gym.
        await LockGym();
        var m = await Db.TenantMemberships.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (m == null) return NotFound();
        var now = DateTime.UtcNow;
        // Only a membership that is Active, already started and not yet ended can be frozen.
        if (m.Status != "Active" || m.StartDate > now || m.EndDate <= now) return BadRequest(new { error = "التجميد متاح للاشتراكات السارية فقط" });
        if (dto.Days <= 0 || dto.Days > 60) return BadRequest(new { error = "عدد أيام التجميد يجب أن يكون بين 1 و60" });
        var before = new { m.Status, m.EndDate };
        m.Status = "Frozen";
        m.FrozenAt = now;
        m.FreezeRemainingDays = dto.Days;
        // The full freeze length is added up front. Example: a membership ending in 20 days,
        // frozen for 10, now ends in 30. Unfreeze gives back the unused part.
        m.EndDate = m.EndDate.AddDays(dto.Days);
        m.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("membership.freeze", "membership", id, before, new { m.Status, m.EndDate, m.FrozenAt, m.FreezeRemainingDays }, GymId);
        await tx.CommitAsync();
        return Ok(m);
    }

    [HttpPost("{id:guid}/unfreeze")]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager")]
    public async Task<IActionResult> Unfreeze(Guid id)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await LockGym();
        var m = await Db.TenantMemberships.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (m == null) return NotFound();
        if (m.Status != "Frozen") return BadRequest(new { error = "العضوية غير مجمّدة" });
        var now = DateTime.UtcNow;
        var before = new { m.Status, m.EndDate, m.FrozenAt, m.FreezeRemainingDays };

        if (m.FrozenAt != null && m.FreezeRemainingDays != null)
        {
            // The days used are the time elapsed since the freeze, clamped to 0 through the frozen
            // days. Example: a 10-day freeze lifted after 3.5 days leaves 6.5 unused days, and
            // EndDate moves 6.5 days earlier.
            var usedDays = Math.Clamp((now - m.FrozenAt.Value).TotalDays, 0, m.FreezeRemainingDays.Value);
            var unusedDays = m.FreezeRemainingDays.Value - usedDays;
            if (unusedDays > 0) m.EndDate = m.EndDate.AddDays(-unusedDays);
        }

        // If the corrected EndDate has already passed, the membership becomes Expired instead of
        // Active.
        m.Status = m.EndDate <= now ? "Expired" : "Active";
        m.FrozenAt = null; m.FreezeRemainingDays = null;
        m.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("membership.unfreeze", "membership", id, before, new { m.Status, m.EndDate }, GymId);
        await tx.CommitAsync();
        return Ok(m);
    }

    [HttpPost("{id:guid}/cancel")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public async Task<IActionResult> Cancel(Guid id)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await LockGym();
        var m = await Db.TenantMemberships.FirstOrDefaultAsync(x => x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (m == null) return NotFound();
        // Cancelling twice succeeds with 204 but writes no second audit entry.
        if (m.Status == "Cancelled") return NoContent();
        var before = new { m.Status, m.EndDate, m.AmountPaid };
        // Cancellation leaves EndDate and AmountPaid unchanged and records no refund. Only the
        // freeze fields are cleared.
        m.Status = "Cancelled";
        m.FrozenAt = null;
        m.FreezeRemainingDays = null;
        m.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await _audit.Log("membership.cancel", "membership", id, before, new { m.Status, m.AmountPaid }, GymId);
        await tx.CommitAsync();
        return NoContent();
    }
}
