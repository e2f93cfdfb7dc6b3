/*
 * Serves retention work for the current gym: a paged list of active members in one of four cohorts
 * (expiring soon, recently expired, absent, or with a follow-up due), each member's follow-up
 * history, recording new follow-ups, and reading and saving WhatsApp consent. Every member lookup
 * is limited to the current gym and to non-deleted rows, and to Db.OperatorBranch when that is
 * set; Visible applies the same filter for the endpoints that take a member id. Both write
 * endpoints open a transaction, take a Postgres advisory lock, save, log an audit entry and only
 * then commit. Follow-ups are made repeatable by a client RequestId, and consent saves are checked
 * against a Version counter.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/retention")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantRetentionController : TenantBaseController
{
    IAuditService audit;
    public TenantRetentionController(CloudDb db, IAuditService audit) : base(db) { this.audit = audit; }

    [HttpGet]
    public async Task<IActionResult> List(string cohort = "expiring", string? search = null, int skip = 0, int take = 50)
    {
        // Anything outside the four cohort names is rejected before any query runs.
        if (cohort is not ("expiring" or "expired" or "absent" or "follow-up")) return BadRequest(new ErrorResponse("اختر قائمة متابعة صالحة"));
        // Captured once so that every window and the response use the same instant.
        var now = DateTime.UtcNow;
        // Windows: no check-in for 14 days counts as absent, expiries within the last 30 days
        // count as recent, and ends within the next 7 days count as expiring.
        var absentBefore = now.AddDays(-14);
        var recentExpiry = now.AddDays(-30);
        var expirySoon = now.AddDays(7);
        // Only members whose Status is Active are ever listed, whatever the cohort.
        var query = Db.TenantMembers.AsNoTracking().Where(m => m.GymId == GymId && !m.IsDeleted && m.Status == "Active" && (Db.OperatorBranch == null || m.BranchId == Db.OperatorBranch));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Matches the name or raw phone against the trimmed term, or the normalized stored
            // phone against the normalized term.
            var term = search.Trim(); var phone = PhoneNumbers.Normalize(term);
            query = query.Where(m => m.FullName.Contains(term) || (m.PhoneNumber != null && (m.PhoneNumber.Contains(term) || PhoneNumbers.Normalize(m.PhoneNumber).Contains(phone))));
        }
        // Query filters are bypassed here, so the gym and soft-delete conditions are applied by
        // hand.
        var memberships = Db.TenantMemberships.IgnoreQueryFilters().Where(s => s.GymId == GymId && !s.IsDeleted);
        // Per member, ActiveEnd is the latest end of an Active membership and PreviousEnd is the
        // latest end already before now; Max skips the nulls, so either can be null.
        var expiryByMember = memberships.Where(s => s.Status == "Active" || s.Status == "Expired").GroupBy(s => s.MemberId).Select(g => new { MemberId = g.Key, ActiveEnd = g.Max(s => s.Status == "Active" ? (DateTime?)s.EndDate : null), PreviousEnd = g.Max(s => s.EndDate < now ? (DateTime?)s.EndDate : null) });
        // Uses the latest active end, so a member whose plan ends in 3 days but who has already
        // renewed to a date past the 7-day window is left out.
        if (cohort == "expiring") query = query.Where(m => expiryByMember.Where(s => s.ActiveEnd >= now && s.ActiveEnd <= expirySoon).Select(s => s.MemberId).Contains(m.Id));
        // Example: a plan that ended 20 days ago with no active plan ending after now qualifies;
        // one that ended 40 days ago does not.
        if (cohort == "expired") query = query.Where(m => expiryByMember.Where(s => s.PreviousEnd >= recentExpiry && (s.ActiveEnd == null || s.ActiveEnd < now)).Select(s => s.MemberId).Contains(m.Id));
        if (cohort == "absent")
        {
            // Current means an Active membership whose dates cover now.
            var currentMembers = memberships.Where(s => s.Status == "Active" && s.StartDate <= now && s.EndDate >= now).Select(s => s.MemberId);
            var recentVisitors = Db.TenantAttendanceLogs.Where(a => a.GymId == GymId && !a.IsDeleted && a.CheckedInAt >= absentBefore).Select(a => a.MemberId);
            // Members created within the last 14 days are excluded, so a new joiner who has not
            // visited yet is not flagged as absent.
            query = query.Where(m => m.CreatedAt <= absentBefore && currentMembers.Contains(m.Id) && !recentVisitors.Contains(m.Id));
        }
        // Only the newest follow-up counts, with Id breaking ties on CreatedAt; it is due when its
        // date has passed and it is neither Resolved nor Dismissed, and a row with no
        // NextFollowUpAt never matches.
        if (cohort == "follow-up") query = query.Where(m => Db.TenantMemberFollowUps.Where(f => f.GymId == GymId && f.MemberId == m.Id).OrderByDescending(f => f.CreatedAt).ThenByDescending(f => f.Id).Take(1).Any(f => f.NextFollowUpAt <= now && f.Outcome != "Resolved" && f.Outcome != "Dismissed"));
        // The total is counted before paging, so it covers the whole cohort.
        var total = await query.CountAsync();
        // Ordering by name and then Id keeps pages stable; each row adds the last check-in, the
        // latest membership end, the newest follow-up, and whether a WhatsApp opt-in exists for
        // the member's current normalized phone.
        var rows = await query.OrderBy(m => m.FullName).ThenBy(m => m.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(m => new RetentionRowResponse(
                m.Id, m.FullName, m.PhoneNumber, m.BranchId,
                Db.TenantAttendanceLogs.Where(a => a.GymId == GymId && a.MemberId == m.Id && !a.IsDeleted).Max(a => (DateTime?)a.CheckedInAt),
                memberships.Where(s => s.MemberId == m.Id && (s.Status == "Active" || s.Status == "Expired")).Max(s => (DateTime?)s.EndDate),
                Db.TenantMemberFollowUps.Where(f => f.GymId == GymId && f.MemberId == m.Id).OrderByDescending(f => f.CreatedAt).ThenByDescending(f => f.Id).Select(f => new FollowUpSummaryResponse(f.Outcome, f.Notes, f.NextFollowUpAt, f.CreatedAt)).FirstOrDefault(),
                Db.TenantCommunicationConsents.Any(c => c.GymId == GymId && c.MemberId == m.Id && c.WhatsAppOptIn && c.PhoneSnapshot != null && c.PhoneSnapshot == PhoneNumbers.Normalize(m.PhoneNumber))))
            .ToListAsync();
        return Ok(new RetentionListResponse(cohort, now, total, rows));
    }
    [HttpGet("members/{memberId:guid}")]
    public async Task<IActionResult> History(Guid memberId, int skip = 0, int take = 50)
    {
        // Members outside the gym or the operator's branch get 404 rather than an empty history.
        if (!await Visible(memberId)) return NotFound();
        return Ok(await Db.TenantMemberFollowUps.Where(f => f.GymId == GymId && f.MemberId == memberId).OrderByDescending(f => f.CreatedAt).ThenByDescending(f => f.Id).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100)).Select(f => new FollowUpRecordResponse(f.Id, f.Cohort, f.Outcome, f.Notes, f.NextFollowUpAt, f.CreatedAt)).ToListAsync());
    }
    [HttpPost("members/{memberId:guid}")]
    public async Task<IActionResult> FollowUp(Guid memberId, FollowUpDto dto)
    {
        // Besides the list cohorts, "profile" is accepted, and notes must not be blank.
        if (dto.RequestId == Guid.Empty || dto.Cohort is not ("expiring" or "expired" or "absent" or "follow-up" or "profile") || dto.Outcome is not ("Planned" or "Contacted" or "NoAnswer" or "Resolved" or "Dismissed") || string.IsNullOrWhiteSpace(dto.Notes))
            return BadRequest(new ErrorResponse("اختر نتيجة واكتب ملاحظة للمتابعة"));
        // A date may be at most one minute in the past and at most one year ahead, and a Resolved
        // or Dismissed outcome cannot carry one.
        if (dto.NextFollowUpAt is not null && (dto.NextFollowUpAt < DateTime.UtcNow.AddMinutes(-1) || dto.NextFollowUpAt > DateTime.UtcNow.AddYears(1) || dto.Outcome is "Resolved" or "Dismissed"))
            return BadRequest(new ErrorResponse("حدد موعدًا قادمًا صالحًا أو أزل الموعد عند إنهاء المتابعة"));
        if (!await Visible(memberId)) return NotFound();
        var operatorId = CurrentUser.GetUserId()!.Value;
        // A retry supplies the same client identifier. Persist only trimmed notes so such
        // retries still produce a stable hash. If the same identifier is reused for a different
        // gym, member, or body, reject it instead of acknowledging the wrong save.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { GymId, memberId, operatorId, dto.Cohort, dto.Outcome, Notes = dto.Notes.Trim(), dto.NextFollowUpAt }))));
        await using var tx = await Db.Database.BeginTransactionAsync();
        // The lock is keyed on the request id and released when the transaction ends, so
        // concurrent retries of one id run one after another; ids that hash alike only wait on
        // each other.
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"follow-up:" + dto.RequestId}))");
        // Filters are ignored so that an id already used under another gym is still found and
        // rejected below.
        var existing = await Db.TenantMemberFollowUps.IgnoreQueryFilters().SingleOrDefaultAsync(f => f.Id == dto.RequestId);
        // A matching replay returns the stored id with the replay flag set to true instead of
        // inserting again.
        if (existing is not null) return existing.GymId == GymId && existing.MemberId == memberId && existing.RequestHash == hash ? Ok(new FollowUpResponse(existing.Id, true)) : Conflict(new ErrorResponse("معرّف المتابعة مستخدم لعملية أخرى"));
        // The row's key is the RequestId itself, which is what the lookup above relies on.
        var row = new TenantMemberFollowUp { Id = dto.RequestId, GymId = GymId, MemberId = memberId, OperatorId = operatorId, Cohort = dto.Cohort, Outcome = dto.Outcome, Notes = dto.Notes.Trim(), NextFollowUpAt = dto.NextFollowUpAt, RequestHash = hash };
        Db.TenantMemberFollowUps.Add(row);
        await Db.SaveChangesAsync();
        // The audit entry records the outcome and next date but not the notes.
        await audit.Log("member.follow-up", "member", memberId, null, new { row.Outcome, row.NextFollowUpAt }, GymId, null);
        await tx.CommitAsync();
        return Ok(new FollowUpResponse(row.Id, false));
    }
    [HttpGet("members/{memberId:guid}/consent")]
    public async Task<IActionResult> Consent(Guid memberId)
    {
        var member = await Db.TenantMembers.AsNoTracking().SingleOrDefaultAsync(m => m.Id == memberId && m.GymId == GymId && !m.IsDeleted && (Db.OperatorBranch == null || m.BranchId == Db.OperatorBranch));
        if (member is null) return NotFound();
        var consent = await Db.TenantCommunicationConsents.AsNoTracking().SingleOrDefaultAsync(c => c.GymId == GymId && c.MemberId == memberId);
        var phone = PhoneNumbers.Normalize(member.PhoneNumber);
        // Consent applies only while the stored snapshot equals the member's current normalized
        // phone.
        var current = consent?.PhoneSnapshot != null && consent.PhoneSnapshot == phone;
        // The first flag is an opt-in valid for the current phone, the second an opt-in recorded
        // for a phone that has since changed; Version is 0 when nothing was saved yet.
        return Ok(new ConsentResponse(
            consent?.WhatsAppOptIn == true && current,
            consent?.WhatsAppOptIn == true && !current,
            phone,
            consent?.Evidence,
            consent?.Version ?? 0,
            consent?.UpdatedAt));
    }
    [HttpPut("members/{memberId:guid}/consent")]
    public async Task<IActionResult> Consent(Guid memberId, ConsentDto dto)
    {
        // Evidence is required both for granting and for withdrawing consent.
        if (string.IsNullOrWhiteSpace(dto.Evidence)) return BadRequest(new ErrorResponse("دوّن مصدر موافقة العضو أو طلب إلغاء الموافقة"));
        if (!await Visible(memberId)) return NotFound();
        await using var tx = await Db.Database.BeginTransactionAsync();
        var tenantLock = GymId.ToByteArray();
        // A gym-wide key made by XORing the two 8-byte halves of the gym id is locked first, and
        // the member-specific lock is taken after it.
        await Db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})",
            BitConverter.ToInt64(tenantLock, 0) ^ BitConverter.ToInt64(tenantLock, 8));
        await Db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtext({"consent:" + GymId + ":" + memberId}))");
        // The member is read again under the locks and with tracking, so the phone checks below
        // use current data.
        var member = await Db.TenantMembers.SingleOrDefaultAsync(m => m.Id == memberId && m.GymId == GymId && !m.IsDeleted && (Db.OperatorBranch == null || m.BranchId == Db.OperatorBranch));
        if (member is null) return NotFound();
        if (dto.WhatsAppOptIn && !PhoneNumbers.MessagingNumber(member.PhoneNumber))
            return BadRequest(new ErrorResponse("أضف رقم هاتف دوليًا صالحًا قبل توثيق موافقة واتساب"));
        // The client must send back the phone it reviewed; if the stored number changed since
        // then, the opt-in is refused with 409.
        if (dto.WhatsAppOptIn && (string.IsNullOrWhiteSpace(dto.PhoneNumber) || PhoneNumbers.Normalize(dto.PhoneNumber) != PhoneNumbers.Normalize(member.PhoneNumber)))
            return Conflict(new ErrorResponse("تغير رقم العضو أو لم يُراجع؛ حدّث الملف ووثّق الموافقة للرقم الحالي"));
        var consent = await Db.TenantCommunicationConsents.SingleOrDefaultAsync(c => c.GymId == GymId && c.MemberId == memberId);
        // The client sends the Version it read, and 0 when no record exists yet. Example: it read
        // 3 while another save made it 4, so 3 is rejected.
        if ((consent?.Version ?? 0) != dto.Version) return Conflict(new ErrorResponse("تغيرت الموافقة؛ حدّث الملف قبل الحفظ"));
        if (consent == null) { consent = new TenantCommunicationConsent { GymId = GymId, MemberId = memberId, Version = 0 }; Db.TenantCommunicationConsents.Add(consent); }
        // A blank phone stores a null snapshot, which never counts as current.
        consent.PhoneSnapshot = string.IsNullOrWhiteSpace(member.PhoneNumber) ? null : PhoneNumbers.Normalize(member.PhoneNumber);
        // Version is incremented on every save, so the first save returns 1.
        consent.WhatsAppOptIn = dto.WhatsAppOptIn; consent.Evidence = dto.Evidence.Trim(); consent.RecordedBy = CurrentUser.GetUserId()!.Value; consent.Version++; consent.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        await audit.Log("member.communication-consent", "member", memberId, null, new { consent.WhatsAppOptIn, consent.Version }, GymId, null);
        await tx.CommitAsync();
        return Ok(new ConsentSaveResponse(consent.Version));
    }
    /// <summary>
    /// The same gym, soft-delete and branch filter as the list query, as a plain existence check.
    /// </summary>
    Task<bool> Visible(Guid id) => Db.TenantMembers.AnyAsync(m => m.GymId == GymId && m.Id == id && !m.IsDeleted && (Db.OperatorBranch == null || m.BranchId == Db.OperatorBranch));
}
