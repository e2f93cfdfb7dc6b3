/*
 * Serves a gym's sales-lead endpoints: filtered paged listing, reading, create, update, status
 * change, soft delete, activity notes, and conversion of a lead into a member. Every lookup starts
 * from ScopedLeads, so a lead id that belongs to another gym or was soft-deleted answers NotFound.
 * Create and Update run Validate first, then normalise FollowUpDate through AsUtc, then copy the
 * body onto the entity with Apply. ConvertToMember takes two transaction-scoped advisory locks
 * before its limit and phone checks, so conversions taking the same locks wait for each other. Get
 * and ListActivities share Activities for the activity list.
 */
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// إدارة العملاء المحتملين داخل نطاق الصالة (gym_owner).
/// الجداول تحمل GymId مباشرة؛ والنطاق يضمن ألا يرى مالك الصالة عملاء مالك آخر.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/leads")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
[TenantScope("gym_owner")]
[SwaggerGroup(new[] { "tenant" })]
public class TenantLeadsController(CloudDb db, IAuditService audit) : TenantBaseController(db)
{
    // Used only by ConvertToMember, to record the conversion after saving.
    private readonly IAuditService _audit = audit;

    // The base query for every endpoint, limited to the caller's GymId and to rows not
    // soft-deleted.
    private IQueryable<TenantLead> ScopedLeads() =>
        Db.TenantLeads.Where(l => l.GymId == GymId && !l.IsDeleted);

    // الموظفون الممكنون للإسناد: في نفس الصالة، نشطون، ولهم دور متابعة ⇒ لا مدرب أو موظف لا يملك الوصول.
    // في نطاق الفرع لا يرى المستخدم الفرعي إلا موظفي فرعه ومالكي الصالة.
    private IQueryable<CloudUser> EligibleAssignees()
    {
        // A user qualifies if any one of their role rows names one of these, even when they also
        // hold other roles.
        var roles = new[] { "GymOwner", "BranchManager", "Reception" };
        // The role test is a correlated subquery through UserRoles and Roles, so the whole filter
        // runs in the database.
        var query = Db.Users.Where(
            u => u.GymId == GymId &&
                u.IsActive &&
                u.Scope == "gym_owner" &&
                Db.UserRoles.Any(
                    ur => ur.UserId == u.Id &&
                        Db.Roles.Any(r => r.Id == ur.RoleId && roles.Contains(r.Name))));

        // For a branch-bound operator, keep only staff of that branch plus GymOwner users. For
        // example, an operator on branch B sees B's reception staff and the owners, but not branch
        // C's manager. A non-owner with a null BranchId drops out, because null never equals B.
        if (Db.OperatorBranch.HasValue)
        {
            query = query.Where(u =>
                u.BranchId == Db.OperatorBranch ||
                Db.UserRoles.Any(ur => ur.UserId == u.Id &&
                    Db.Roles.Any(r => r.Id == ur.RoleId && r.Name == "GymOwner")));
        }

        return query;
    }

    // قائمة موظفي الصالة المؤهّلين لاستلام العملاء.
    [HttpGet("assignees")]
    public async Task<IActionResult> Assignees()
    {
        // ThenBy on Id keeps the order stable when two users share a FullName. Only the id and the
        // name leave the server.
        var list = await EligibleAssignees()
            .OrderBy(u => u.FullName)
            .ThenBy(u => u.Id) // ترتيب حتمي
            .Select(u => new { u.Id, Name = u.FullName })
            .ToListAsync();
        return Ok(list);
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int? status, [FromQuery] int? source, [FromQuery] Guid? assignedToId,
        [FromQuery] string? search,
        [FromQuery] DateTime? followUpFrom, [FromQuery] DateTime? followUpTo,
        [FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 50)
    {
        // Out-of-range paging is corrected rather than rejected. A pageNumber of 0 becomes 1, a
        // pageSize of 500 becomes 200, and a pageSize of 0 becomes 1, so Skip is never negative
        // and totalPages never divides by zero.
        pageNumber = Math.Max(1, pageNumber);
        pageSize = Math.Clamp(pageSize, 1, 200);

        var query = ScopedLeads();
        if (status.HasValue) query = query.Where(l => l.Status == status.Value);
        if (source.HasValue) query = query.Where(l => l.Source == source.Value);
        if (assignedToId.HasValue) query = query.Where(l => l.AssignedToId == assignedToId.Value);
        // Both bounds are inclusive and used as received. When either bound is set, leads with no
        // FollowUpDate drop out.
        if (followUpFrom.HasValue) query = query.Where(l => l.FollowUpDate >= followUpFrom.Value);
        if (followUpTo.HasValue) query = query.Where(l => l.FollowUpDate <= followUpTo.Value);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is lowercased so that name and email matching ignores case. A second,
            // normalised form is built for phone matching.
            var term = search.Trim().ToLower();
            var phone = PhoneNumbers.Normalize(term);
            // A lead matches if its name, its raw phone, its normalised phone or its email
            // contains the term. This lets a term typed in a different phone format still match.
            query = query.Where(l =>
                l.FullName.ToLower().Contains(term) ||
                (l.PhoneNumber != null && (l.PhoneNumber.Contains(term) ||
                    PhoneNumbers.Normalize(l.PhoneNumber).Contains(phone))) ||
                (l.Email != null && l.Email.ToLower().Contains(term)));
        }

        // The count runs before paging, so totalCount covers every filtered row and not just the
        // current page.
        var totalCount = await query.CountAsync();
        var gymId = GymId;
        // Newest leads come first. Page 3 with size 50 skips 100 rows and takes the next 50.
        var leads = await query
            .OrderByDescending(l => l.CreatedAt)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize)
            .Select(l => new
            {
                l.Id, l.FullName, l.PhoneNumber, l.Email,
                l.Source, l.Status, l.AssignedToId,
                AssignedToName = Db.Users.Where(u => u.Id == l.AssignedToId && u.GymId == gymId)
                    .Select(u => u.FullName).FirstOrDefault(),
                l.Notes, l.FollowUpDate,
                l.ConvertedMemberId, l.ConvertedAt,
                l.CreatedAt,
                ActivityCount = Db.TenantLeadActivities.Count(a => a.GymId == gymId && a.LeadId == l.Id && !a.IsDeleted)
            })
            .ToListAsync();

        // totalPages rounds up: 101 rows at size 50 give 3 pages, and 0 rows give 0.
        return Ok(new
        {
            data = leads,
            totalCount,
            pageNumber,
            pageSize,
            totalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
        });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // Returns the full lead together with its activities.
        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        var activities = await Activities(id);
        // The name query is skipped when the lead is unassigned. It also returns null when the
        // assignee is not in this gym.
        var assignedName = lead.AssignedToId == null ? null :
            await Db.Users.Where(u => u.Id == lead.AssignedToId && u.GymId == GymId)
                .Select(u => u.FullName).FirstOrDefaultAsync();

        return Ok(new
        {
            success = true,
            data = new
            {
                id = lead.Id, fullName = lead.FullName, phoneNumber = lead.PhoneNumber,
                email = lead.Email, source = lead.Source, status = lead.Status,
                assignedToId = lead.AssignedToId, assignedToName = assignedName,
                notes = lead.Notes, followUpDate = lead.FollowUpDate,
                convertedMemberId = lead.ConvertedMemberId, convertedAt = lead.ConvertedAt,
                createdAt = lead.CreatedAt,
                activityCount = activities.Count, activities
            }
        });
    }

    // التاريخ بلا Kind يُفسَّر بالمنطقة الزمنية المحفوظة في إعدادات الصالة.
    private async Task<DateTime?> AsUtc(DateTime? value)
    {
        // Utc values are returned unchanged, and Local values are converted with the server's own
        // zone. Only Unspecified values reach the gym's stored timezone.
        if (value is null) return null;
        if (value.Value.Kind == DateTimeKind.Utc) return value;
        if (value.Value.Kind == DateTimeKind.Local) return value.Value.ToUniversalTime();
        var zone = await Db.TenantSettings.Where(x => x.GymId == GymId && !x.IsDeleted)
            .Select(x => x.Timezone).FirstOrDefaultAsync();
        // Falls back to UTC when the gym has no settings row, a blank zone, or an id the system
        // cannot resolve. Lookup exceptions are swallowed so that tz simply stays UTC. Example: an
        // Unspecified 18:00 in a zone at UTC+3 becomes 15:00 UTC.
        var tz = TimeZoneInfo.Utc;
        try { if (!string.IsNullOrWhiteSpace(zone)) tz = TimeZoneInfo.FindSystemTimeZoneById(zone); }
        catch (TimeZoneNotFoundException) { } catch (InvalidTimeZoneException) { }
        return TimeZoneInfo.ConvertTimeToUtc(value.Value, tz);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] TenantLeadDto dto)
    {
        // Validation comes before any entity is built. The first failing rule's message goes back
        // in the body.
        if (await Validate(dto) is { } error) return BadRequest(new { success = false, message = error });

        // GymId comes from the server-side scope and never from the request body.
        var lead = new TenantLead { GymId = GymId };
        // The record copy replaces FollowUpDate with its UTC form before Apply copies it onto the
        // entity.
        dto = dto with { FollowUpDate = await AsUtc(dto.FollowUpDate) };
        Apply(lead, dto);
        Db.TenantLeads.Add(lead);
        await Db.SaveChangesAsync();

        return Ok(new { success = true, id = lead.Id });
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] TenantLeadDto dto)
    {
        // The lookup comes before validation, so an unknown id answers 404 even when the body is
        // invalid.
        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        if (await Validate(dto) is { } error) return BadRequest(new { success = false, message = error });

        dto = dto with { FollowUpDate = await AsUtc(dto.FollowUpDate) };
        // Apply overwrites every field, Status included, so fields omitted from the body become
        // null. This is a full replacement, not a patch.
        Apply(lead, dto);
        lead.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();

        return Ok(new { success = true });
    }

    // تغيير حالة العميل فقط
    [HttpPatch("{id:guid}/status")]
    public async Task<IActionResult> SetStatus(Guid id, [FromBody] TenantLeadStatusDto dto)
    {
        // The range check comes before the lookup, so a status of 6 answers 400 even for an
        // unknown id. ConvertedMemberId is left untouched.
        if (dto.Status is < 0 or > 5) return BadRequest();

        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        lead.Status = dto.Status;
        lead.UpdatedAt = DateTime.UtcNow;

        await Db.SaveChangesAsync();
        return Ok(new { success = true });
    }

    // حذف ناعم (IsDeleted)
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        // After this, ScopedLeads hides the lead and later calls on it answer 404. Its activity
        // rows are not marked.
        lead.IsDeleted = true;
        lead.DeletedAt = DateTime.UtcNow;
        lead.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        return Ok(new { success = true });
    }

    [HttpGet("{id:guid}/activities")]
    public async Task<IActionResult> ListActivities(Guid id)
    {
        // نفس ملكية العميل كما في Get لكن للنشاطات فقط.
        var exists = await ScopedLeads().AnyAsync(l => l.Id == id);
        // Without this check, a caller could read the activities of another gym's lead by its id.
        if (!exists) return NotFound();

        var activities = await Activities(id);
        return Ok(new { success = true, data = activities });
    }

    [HttpPost("{id:guid}/activities")]
    public async Task<IActionResult> AddActivity(Guid id, [FromBody] TenantLeadActivityDto dto)
    {
        // The lead lookup runs first, so an unknown lead answers 404 before the body is checked.
        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        // ActivityType must be 0–5, and Notes must be non-blank and at most 4000 characters.
        // UpdateLeadStatus is optional, but when present it must also be 0–5.
        if (dto.ActivityType is < 0 or > 5 ||
            string.IsNullOrWhiteSpace(dto.Notes) || dto.Notes.Length > 4000 ||
            dto.UpdateLeadStatus is { } bad && (bad is < 0 or > 5))
            return BadRequest();

        // An omitted ActivityDate defaults to now. The author comes from the current user and
        // never from the body.
        var activity = new TenantLeadActivity
        {
            GymId = GymId,
            LeadId = id,
            ActivityType = dto.ActivityType,
            Notes = dto.Notes.Trim(),
            ActivityDate = await AsUtc(dto.ActivityDate) ?? DateTime.UtcNow,
            CreatedById = CurrentUser.GetUserId()
        };
        Db.TenantLeadActivities.Add(activity);

        // The status change shares one SaveChanges with the new activity.
        if (dto.UpdateLeadStatus is { } status)
        {
            lead.Status = status;
            lead.UpdatedAt = DateTime.UtcNow;
        }

        await Db.SaveChangesAsync();
        return Ok(new { success = true, id = activity.Id });
    }

    [HttpDelete("{id:guid}/activities/{activityId:guid}")]
    public async Task<IActionResult> DeleteActivity(Guid id, Guid activityId)
    {
        // يتأكد من ملكية العميل أولاً ثم من ملكية النشاط.
        var ownsLead = await ScopedLeads().AnyAsync(l => l.Id == id);
        if (!ownsLead) return NotFound();

        // The activity must match the gym, this lead id and not be deleted. Pairing a valid lead
        // with another lead's activity id answers 404.
        var activity = await Db.TenantLeadActivities.FirstOrDefaultAsync(
            a => a.Id == activityId && a.GymId == GymId && a.LeadId == id && !a.IsDeleted);
        if (activity is null) return NotFound();

        activity.IsDeleted = true;
        activity.DeletedAt = DateTime.UtcNow;
        activity.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        return Ok(new { success = true });
    }

    // التحويل إلى عضو هو مفتاح: ينشئ عضوًا في TenantMembers ويسجّل العميل كـ Converted
    [HttpPost("{id:guid}/convert")]
    public async Task<IActionResult> ConvertToMember(Guid id, [FromBody] TenantLeadConvertDto dto)
    {
        // Every early return below disposes the transaction without committing, which rolls it
        // back and releases the advisory locks.
        await using var transaction = await Db.Database.BeginTransactionAsync();
        // تسلسل التحويل بقفل الصالة وقفل الفروع؛ الحدّ والهاتف لا يُفحصان قبل هذا القفل.
        await TenantBookingService.LockGym(Db, GymId);
        // pg_advisory_xact_lock holds until commit or rollback. The key is the hash of "branches:"
        // plus the gym id, passed as a query parameter.
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");

        // The lead is read only after the locks are taken, so a concurrent conversion of the same
        // lead is seen as already converted.
        var lead = await ScopedLeads().FirstOrDefaultAsync(l => l.Id == id);
        if (lead is null) return NotFound();

        // Repeating a conversion is idempotent and returns the existing member. It answers
        // Conflict if a different member is named, or if the linked member is gone. In neither
        // case is a new member created.
        if (lead.ConvertedMemberId is { } existing)
        {
            if (dto.ExistingMemberId is { } chosen && chosen != existing)
                return Conflict(new { message = "العميل محوّل إلى عضو آخر بالفعل" });

            // العضو المحوّل سابقًا يجب أن يبقى موجودًا في هذه الصالة.
            var convertedExists = await Db.TenantMembers
                .AnyAsync(m => m.Id == lead.ConvertedMemberId && m.GymId == GymId && !m.IsDeleted);
            if (!convertedExists)
                return Conflict(new { message = "راجع العضو المحوّل سابقًا وصلاحية الفرع؛ لن يُنشأ عضو إضافي" });

            return Ok(new { success = true, memberId = existing, alreadyConverted = true });
        }

        // A lead can reach status 4 without a linked member, through Update or SetStatus. Such a
        // lead is refused here.
        if (lead.Status == 4)
            return BadRequest(new { success = false, message = "راجع سجل التحويل؛ لا يوجد عضو مرتبط" });

        Guid memberId;
        // Linking to an existing member only checks that the member belongs to this gym and is not
        // deleted. The plan limit and phone checks below are not applied on this path.
        if (dto.ExistingMemberId is { } existingId) // ربط عميل بعضو قائم
        {
            var memberExists = await Db.TenantMembers
                .AnyAsync(m => m.Id == existingId && m.GymId == GymId && !m.IsDeleted);
            if (!memberExists)
                return BadRequest(new { success = false, message = "العضو غير موجود" });
            memberId = existingId;
        }
        else
        {
            // Values in the body override the lead's own values. The phone is normalised once here
            // and used in that form for the length check, the duplicate check and storage.
            var name = dto.FullName ?? lead.FullName;
            var phone = PhoneNumbers.Normalize(dto.PhoneNumber ?? lead.PhoneNumber);
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(phone))
                return BadRequest(new { success = false, message = "الاسم ورقم الهاتف مطلوبان" });
            if (name.Trim().Length > 200 || phone.Length > 32 || dto.Email?.Length > 256)
                return BadRequest(new { message = "راجع طول الاسم ورقم الهاتف والبريد" });

            // A gym with no active plan, or with no matching row, yields 0, and 0 means no limit.
            var maxMembers = await Db.Gyms.Where(g => g.Id == GymId && !g.IsDeleted)
                .Select(g => g.ActivePlan == null ? 0 : g.ActivePlan.MaxMembers)
                .SingleOrDefaultAsync();
            // The count is skipped when there is no limit. IgnoreQueryFilters lifts the global
            // filters, but the explicit GymId and IsDeleted conditions still apply. Example: a
            // limit of 100 with 100 live members answers Conflict.
            var memberCount = maxMembers > 0
                ? await Db.TenantMembers.IgnoreQueryFilters().CountAsync(m => m.GymId == GymId && !m.IsDeleted)
                : 0;
            if (maxMembers > 0 && memberCount >= maxMembers)
                return Conflict(new { message = "تم الوصول إلى عدد أعضاء الترخيص" });

            // العضو يُنسَب لفرع المستخدم، فيجب أن يكون هذا الفرع نشطًا.
            if (Db.OperatorBranch.HasValue &&
                !await Db.GymBranches.AnyAsync(b => b.Id == Db.OperatorBranch && b.GymId == GymId && b.IsActive && !b.IsDeleted))
                return BadRequest(new { message = "الفرع غير نشط" });

            // الأمان الأساسي هنا هو القفل أعلاه؛ الفحص يقارن الأرقام بعد توحيد صيغتها.
            if (await Db.TenantMembers.IgnoreQueryFilters()
                .AnyAsync(m => m.GymId == GymId && m.PhoneNumber != null &&
                               PhoneNumbers.Normalize(m.PhoneNumber) == phone && !m.IsDeleted))
                return Conflict(new { success = false, message = "رقم الهاتف مسجّل مسبقاً في هذه الصالة" });

            var member = new TenantGymMember
            {
                GymId = GymId,
                BranchId = Db.OperatorBranch,
                FullName = name.Trim(),
                PhoneNumber = phone,
                Email = dto.Email ?? lead.Email,
                Status = "Active"
            };
            Db.TenantMembers.Add(member);
            memberId = member.Id;
        }

        // التحويل = الاكتمال التشغيلي: العميل يبقى في قائمة العملاء ويفارق pipeline النشط فقط
        lead.Status = 4;
        lead.ConvertedMemberId = memberId;
        lead.ConvertedAt = DateTime.UtcNow;
        lead.UpdatedAt = DateTime.UtcNow;

        // An automatic activity with type 4 records the conversion and the member id.
        Db.TenantLeadActivities.Add(new TenantLeadActivity
        {
            GymId = GymId,
            LeadId = id,
            ActivityType = 4,
            Notes = $"تم تحويل العميل إلى عضو (ID: {memberId})",
            CreatedById = CurrentUser.GetUserId()
        });

        // The audit entry is written before the commit. If it throws, the commit never runs and
        // the transaction rolls back on disposal.
        await Db.SaveChangesAsync();
        await _audit.Log("lead.convert", "lead", lead.Id, null, new { memberId }, GymId);
        await transaction.CommitAsync();
        return Ok(new { success = true, memberId, alreadyConverted = false });
    }

    private async Task<List<object>> Activities(Guid leadId)
    {
        var gymId = GymId;
        // Activities are ordered newest first by ActivityDate. Creator names are limited to users
        // of this gym.
        var activities = await Db.TenantLeadActivities
            .Where(a => a.GymId == gymId && a.LeadId == leadId && !a.IsDeleted)
            .OrderByDescending(a => a.ActivityDate)
            .Select(a => new
            {
                a.Id, a.LeadId, a.ActivityType, a.Notes,
                a.ActivityDate, a.CreatedById,
                CreatedByName = Db.Users.Where(u => u.Id == a.CreatedById && u.GymId == gymId)
                    .Select(u => u.FullName).FirstOrDefault(),
                a.CreatedAt
            })
            .ToListAsync();
        // Casting to object lets the anonymous projection be returned as a List<object>.
        return activities.Cast<object>().ToList();
    }

    private async Task<string?> Validate(TenantLeadDto dto)
    {
        // The rules run in order and return the first failure's message. Null means the dto is
        // valid.
        if (string.IsNullOrWhiteSpace(dto.FullName) || dto.FullName.Length > 256)
            return "الاسم مطلوب ويجب ألا يتجاوز 256 حرفاً";
        if (dto.Source is < 0 or > 5 ||
            dto.Status is < 0 or > 5)
            return "المصدر أو الحالة غير صحيحة";
        if (dto.PhoneNumber?.Length > 32 || dto.Email?.Length > 256 || dto.Notes?.Length > 4000)
            return "أحد الحقول طويل جداً";
        // The assignee must pass EligibleAssignees, so a branch-bound operator can only assign
        // staff of their own branch or the owners.
        if (dto.AssignedToId.HasValue &&
            !await EligibleAssignees().AnyAsync(u => u.Id == dto.AssignedToId))
            return "اختر مسؤولًا نشطًا يملك صلاحية متابعة العملاء في هذا النطاق";
        return null;
    }

    private static void Apply(TenantLead lead, TenantLeadDto dto)
    {
        // Validate has already rejected a blank FullName, so trimming it is safe here. Optional
        // strings stay null when absent, but a whitespace-only phone or email becomes an empty
        // string.
        lead.FullName = dto.FullName.Trim();
        lead.PhoneNumber = dto.PhoneNumber?.Trim();
        lead.Email = dto.Email?.Trim();
        lead.Source = dto.Source;
        lead.Status = dto.Status;
        lead.AssignedToId = dto.AssignedToId;
        lead.Notes = dto.Notes?.Trim();
        lead.FollowUpDate = dto.FollowUpDate;
    }
}
