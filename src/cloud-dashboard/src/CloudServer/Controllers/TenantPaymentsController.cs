/*
 * Serves a gym tenant's payment endpoints: filtered listing with totals, single fetch, a preview
 * of the next receipt number, receipt data, recording and reversal. Every query is limited to the
 * GymId supplied by the base controller. Recording validates and normalizes the request and hashes
 * it. It then takes a per-gym advisory lock inside a transaction and checks the idempotency key,
 * member and membership. Only after that does it call the payment service and the audit log and
 * commit. Deletion wraps the service's reversal in its own transaction.
 */
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models.DTOs;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// دفعات أعضاء الهيكل: العرض والتسجيل والإلغاء وبيانات الإيصال.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/payments")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantPaymentsController : TenantBaseController
{
    private readonly ITenantPaymentService _payments;
    private readonly IAuditService _audit;

    public TenantPaymentsController(CloudDb db, ITenantPaymentService payments, IAuditService audit)
        : base(db)
    {
        _payments = payments;
        _audit = audit;
    }

    /// <summary>
    /// قائمة الدفعات مع التصفية بالعضو والاشتراك والفترة (بتوقيت الهيكل) والطريقة:
    /// العدد الكلي وإجمالي كل عملة، والإجمالي العام عند وجود عملة واحدة فقط.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] Guid? memberId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? method,
        [FromQuery] int take = 50,
        [FromQuery] int skip = 0,
        [FromQuery] Guid? membershipId = null)
    {
        // Base query for the list, limited to this gym and excluding soft-deleted rows; the count,
        // the totals and the page are all built from it.
        var q = Db.TenantPayments.Where(p => p.GymId == GymId && !p.IsDeleted);
        if (memberId.HasValue) q = q.Where(p => p.MemberId == memberId.Value);
        if (membershipId.HasValue) q = q.Where(p => p.MembershipId == membershipId.Value);
        var timeZoneName = await Db.TenantSettings
            .Where(s => s.GymId == GymId && !s.IsDeleted)
            .Select(s => s.Timezone)
            .FirstOrDefaultAsync();
        TimeZoneInfo timeZone;
        // A missing timezone setting or an identifier the system does not recognize both fall back
        // to UTC, so a bad setting never fails the request.
        try { timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneName ?? "UTC"); }
        catch { timeZone = TimeZoneInfo.Utc; }
        if (from.HasValue)
        {
            // The start of the `from` day is local midnight in the gym's zone, converted to UTC.
            // For a gym at UTC+3, local midnight becomes 21:00 UTC on the previous day.
            var start = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Unspecified), timeZone);
            q = q.Where(p => p.PaidAt >= start);
        }
        if (to.HasValue)
        {
            // The end bound is midnight at the start of the day after `to`, and it is exclusive,
            // so every payment on the `to` day itself is included.
            var end = TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Unspecified), timeZone);
            q = q.Where(p => p.PaidAt < end);
        }
        // Method is matched exactly, so the stored casing must match.
        if (!string.IsNullOrWhiteSpace(method)) q = q.Where(p => p.Method == method);

        // Count and per-currency sums run over every filtered row, not just the requested page.
        var totalCount = await q.CountAsync();
        var byCurrency = await q.GroupBy(p => p.Currency)
            .Select(g => new
            {
                Currency = g.Key,
                Amount = g.Sum(p => p.Amount)
            })
            .OrderBy(g => g.Currency)
            .ToListAsync();
        // With several currencies a single sum would mix units, so it is null. With one currency
        // it is that currency's sum, and with no rows the empty sum gives 0.
        decimal? total = byCurrency.Count > 1 ? null : byCurrency.Sum(p => p.Amount);

        // Paging is clamped: a negative skip becomes 0, and take is kept within 1 to 200, so
        // take=0 gives 1 and take=500 gives 200.
        var items = await q.OrderByDescending(p => p.PaidAt)
            .Skip(Math.Max(0, skip))
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync();
        // Member names for the page are loaded in one query. A member that is missing or
        // soft-deleted gets a null MemberName instead of dropping the payment.
        var memberIds = items.Select(p => p.MemberId).Distinct().ToList();
        var members = await Db.TenantMembers
            .Where(m => memberIds.Contains(m.Id) && !m.IsDeleted)
            .Select(m => new { m.Id, m.FullName })
            .ToListAsync();
        var memberMap = members.ToDictionary(m => m.Id, m => m.FullName);
        // The list projection leaves out IsDeleted, IdempotencyKey and RequestHash, unlike Get,
        // which returns the entity as stored.
        var old = items.Select(p => new
        {
            p.Id, p.GymId, p.MemberId,
            MemberName = memberMap.GetValueOrDefault(p.MemberId),
            p.MembershipId,
            p.TrainingPackageId, p.Amount, p.Currency, p.Method, p.Reference, p.ReceiptNumber,
            p.PaidAt, p.Notes, p.CreatedAt, p.UpdatedAt
        });

        return Ok(new { totalCount, total, byCurrency, items = old });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var p = await Db.TenantPayments.FirstOrDefaultAsync(x =>
            x.Id == id && x.GymId == GymId && !x.IsDeleted);
        return p == null ? NotFound() : Ok(p);
    }

    /// <summary>
    /// رقم الإيصال التالي للعرض فقط: من عدّاد الهيكل إن وُجد، وإلا من أكبر رقم
    /// في دفعات الهيكل بما فيها الملغاة. لا يحجز الرقم.
    /// </summary>
    [HttpGet("next-receipt")]
    public async Task<IActionResult> NextReceiptNumber()
    {
        var gymId = GymId;
        // Casting to long? makes a gym with no counter row yield null, which triggers the fallback
        // below.
        var reserved = await Db.TenantReceiptCounters
            .Where(c => c.GymId == gymId)
            .Select(c => (long?)c.LastReceiptNumber)
            .SingleOrDefaultAsync();
        // The fallback ignores query filters so that cancelled payments' numbers still count. With
        // no payments at all, `?? 0` makes the first receipt 1, and a counter at 41 gives 42.
        // Nothing is reserved, so two callers can see the same number.
        var used = reserved ?? await Db.TenantPayments.IgnoreQueryFilters()
            .Where(p => p.GymId == gymId)
            .MaxAsync(p => (long?)p.ReceiptNumber) ?? 0;
        return Ok(new
        {
            nextReceiptNumber = used + 1
        });
    }

    /// <summary>
    /// بيانات إيصال الدفعة: رقمه وتفاصيل الدفعة، اسم العضو، اسم الهيكل وعنوانه
    /// وهاتفه من الإعدادات، وبيان الدفعة (باقة التدريب أو خطة الاشتراك أو دفعة مستقلة).
    /// </summary>
    [HttpGet("{id:guid}/receipt")]
    public async Task<IActionResult> Receipt(Guid id)
    {
        var gym = GymId;
        // Soft-deleted payments are not excluded here, so a cancelled payment still produces
        // receipt data, with IsDeleted and DeletedAt showing its state.
        var payment = await Db.TenantPayments.AsNoTracking().SingleOrDefaultAsync(p =>
            p.Id == id && p.GymId == gym);
        if (payment == null) return NotFound();
        var memberName = await Db.TenantMembers
            .Where(m => m.GymId == gym && m.Id == payment.MemberId)
            .Select(m => (string?)m.FullName).FirstOrDefaultAsync();
        var settings = await Db.TenantSettings
            .Where(s => s.GymId == gym && !s.IsDeleted)
            .FirstOrDefaultAsync();
        // The settings name override wins; the gym's own name is queried only when there is no
        // override.
        var gymName = settings?.NameOverride
            ?? await Db.Gyms.Where(g => g.Id == gym)
                .Select(g => (string?)g.Name).FirstOrDefaultAsync();
        string? description;
        // A training package takes precedence over a membership, and the membership's description
        // is its plan name. A link whose package or plan is not found leaves the description null.
        if (payment.TrainingPackageId.HasValue)
            description = await Db.TenantTrainingPackages
                .Where(p => p.GymId == gym && p.Id == payment.TrainingPackageId)
                .Select(p => (string?)p.Name).FirstOrDefaultAsync();
        else if (payment.MembershipId.HasValue)
            description = await Db.TenantMemberships
                .Join(Db.TenantPlans, m => m.PlanId, p => p.Id, (m, p) => new { m, p })
                .Where(x => x.m.GymId == gym && x.p.GymId == gym && x.m.Id == payment.MembershipId)
                .Select(x => (string?)x.p.Name).FirstOrDefaultAsync();
        else
            description = "دفعة مستقلة";
        return Ok(new
        {
            payment.Id, payment.MemberId, payment.ReceiptNumber, payment.Amount, payment.Currency,
            payment.Method, payment.Reference, payment.Notes, payment.PaidAt, payment.IsDeleted,
            payment.DeletedAt,
            MemberName = memberName,
            GymName = gymName,
            Address = settings?.AddressLine,
            Phone = settings?.PhoneNumber,
            Description = description
        });
    }

    /// <summary>
    /// تسجيل دفعة لعضو مع مفتاح اختياري يمنع التكرار. عند ربطها باشتراك يجب أن
    /// يخص العضو نفسه وبالعملة نفسها، وألا يكون ملغى، وألا يتجاوز المبلغ المتبقي.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,Reception,BranchManager,Accountant")]
    public async Task<IActionResult> Record([FromBody] RecordPaymentDto dto)
    {
        // Amounts must be above zero, at most one billion and have no more than two decimals.
        // 10.50 rounds to itself and passes, while 10.005 rounds to a different value and is
        // rejected.
        if (dto.Amount <= 0 || dto.Amount > 1_000_000_000m ||
            decimal.Round(dto.Amount, 2) != dto.Amount)
            return BadRequest(new { error = "أدخل مبلغاً صالحاً أكبر من الصفر وبدقة لا تتجاوز منزلتين" });
        // Normalization happens before hashing so that requests that differ only by whitespace,
        // currency case or PaidAt offset hash the same.
        dto = dto with
        {
            Method = dto.Method ?? "Cash",
            Currency = dto.Currency?.Trim().ToUpperInvariant(),
            Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim(),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            PaidAt = dto.PaidAt?.ToUniversalTime()
        };
        // The method check is case-sensitive and runs after the Cash default, so an omitted method
        // is accepted.
        if (!new[] { "Cash", "Transfer", "Card", "Other" }.Contains(dto.Method))
            return BadRequest(new { error = "طريقة التسجيل غير صالحة" });
        // PaidAt may be at most five minutes ahead of server time.
        if (dto.PaidAt is { } unverifiedPaidAt && unverifiedPaidAt > DateTime.UtcNow.AddMinutes(5))
            return BadRequest(new { error = "لا يمكن تسجيل دفعة بتاريخ مستقبلي" });
        // The hash covers the normalized fields but not the idempotency key itself. The amount
        // uses invariant G29 formatting so the server culture cannot change the hash.
        var requestHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { dto.MemberId, dto.MembershipId,
                Amount = dto.Amount.ToString("G29", CultureInfo.InvariantCulture),
                dto.Currency, dto.Method, dto.Reference, dto.Notes, dto.PaidAt }))));
        // قفل استشاري لكل هيكل داخل المعاملة يسلسل التسجيلات المتزامنة.
        var gymId = GymId;
        // The gym Guid's two 8-byte halves are XORed into one 64-bit lock key. The lock is held
        // until the transaction ends.
        var gymLockBytes = gymId.ToByteArray();
        await using var tx = await Db.Database.BeginTransactionAsync();
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(gymLockBytes, 0) ^ BitConverter.ToInt64(gymLockBytes, 8));
        // A reused key for a cancelled payment is refused, the same request returns the stored
        // payment without creating a new one, and a different request under the same key is
        // refused. The lock makes a concurrent retry see the first request's committed row.
        if (dto.IdempotencyKey != null)
        {
            var existing = await Db.TenantPayments.SingleOrDefaultAsync(p =>
                p.GymId == gymId && p.IdempotencyKey == dto.IdempotencyKey);
            if (existing != null)
                return existing.IsDeleted
                    ? Conflict(new { error = "الإيصال السابق ملغى؛ ابدأ عملية تسديد جديدة" })
                    : existing.RequestHash == requestHash
                        ? Ok(existing)
                        : Conflict(new { error = "مفتاح العملية مستخدم لدفعة مختلفة؛ حدّث السجل قبل بدء عملية جديدة" });
        }
        // An early return before the commit disposes the transaction without committing it.
        var memberExists = await Db.TenantMembers.AnyAsync(m =>
            m.Id == dto.MemberId && m.GymId == gymId && !m.IsDeleted);
        if (!memberExists) return BadRequest(new { error = "العضو غير موجود" });
        // The membership must belong to this gym and this member and must not be deleted.
        if (dto.MembershipId is { } membershipId)
        {
            // link and status are two server-side facts: never trust the
            // currency that the client displays for the chosen subscription.
            var membership = await Db.TenantMemberships.SingleOrDefaultAsync(m =>
                m.Id == membershipId && m.GymId == gymId && m.MemberId == dto.MemberId && !m.IsDeleted);
            if (membership == null)
                return BadRequest(new { error = "الاشتراك المحدد غير موجود أو لا ينتمي لهذا العضو" });
            // An empty currency is accepted here and replaced by the membership's currency below;
            // a non-empty one must match ignoring case.
            if (!string.IsNullOrEmpty(dto.Currency)
                && !string.Equals(dto.Currency, membership.Currency, StringComparison.OrdinalIgnoreCase))
                return BadRequest(new { error = "عملة الدفعة يجب أن تطابق عملة الاشتراك" });
                if (membership.Status == "Cancelled")
                    return UnprocessableEntity(new { error = "لا يمكن تسجيل دفعة على اشتراك ملغى" });
                // The remaining balance is TotalAmount minus AmountPaid, floored at zero. With a
                // total of 300 and 250 paid, 50 remains, so an amount of 60 gets Conflict.
                if (dto.Amount > Math.Max(0m, membership.TotalAmount - membership.AmountPaid))
                    return Conflict(new { error = "المبلغ يتجاوز مستحقات الاشتراك؛ حدّث الرصيد قبل التسديد" });
            dto = dto with { Currency = membership.Currency };
        }
        // The stored payment carries the request hash so that later retries with the same key can
        // be compared.
        var outcome = await _payments.RecordAsync(gymId,
            new TenantRecordPaymentDto(dto.MemberId, dto.MembershipId, dto.Amount, dto.Currency,
                dto.Method, dto.Reference, dto.Notes, dto.PaidAt,
                IdempotencyKey: dto.IdempotencyKey, RequestHash: requestHash));
        // The audit entry is written before the commit, inside the same transaction and still
        // under the lock.
        await _audit.Log("payment.create", "payment", outcome.Payment.Id, null,
            new { dto.MemberId, dto.MembershipId, dto.Amount, dto.Method, dto.Reference }, gymId);
        await tx.CommitAsync();
        return Ok(outcome.Payment);
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,Accountant")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // The existence check and the reversal share one transaction; a NotFound return leaves
        // without committing.
        await using var tx = await Db.Database.BeginTransactionAsync();
        var p = await Db.TenantPayments.FirstOrDefaultAsync(x =>
            x.Id == id && x.GymId == GymId && !x.IsDeleted);
        if (p == null) return NotFound();
        // The reversal is passed StaffDelete as its source.
        await _payments.ReverseAsync(GymId, id, RevertSource.StaffDelete);
        await tx.CommitAsync();
        return Ok(new { message = "تم إلغاء الدفعة" });
    }
}
