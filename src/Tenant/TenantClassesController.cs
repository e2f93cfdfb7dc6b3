/*
 * Serves a gym's class schedule: listing, reading, creating, updating and cancelling sessions,
 * plus listing, adding and cancelling member bookings on them. Every read and every write that
 * looks up a session goes through Sessions, which confines results to the current gym, hides
 * deleted rows, and for trainer-only users narrows them to that trainer's own sessions. The writes
 * run inside a database transaction that first calls TenantBookingService.LockGym for the gym, so
 * that they are serialized per gym. Booking itself is handed to ITenantBookingService, and its
 * outcome is mapped to an HTTP status.
 */
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;
using CloudServer.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>Tenant class schedule.</summary>
[ApiController]
[Route("cloud-api/tenant/classes")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantClassesController : TenantBaseController
{
    private readonly ITenantBookingService _bookings;
    private readonly IAuditService _audit;

    public TenantClassesController(CloudDb db, ITenantBookingService bookings, IAuditService audit) : base(db)
    {
        _bookings = bookings;
        _audit = audit;
    }

    /// <summary>
    /// True for a Trainer who holds none of SuperAdmin, GymOwner or BranchManager; a user who is
    /// both Trainer and Reception therefore still counts as trainer-only.
    /// </summary>
    private bool TrainerOnly =>
        User.IsInRole("Trainer") && !User.IsInRole("SuperAdmin") && !User.IsInRole("GymOwner") && !User.IsInRole("BranchManager");

    /// <summary>
    /// Base query for every endpoint, translated to SQL with the trainer lookup as a subquery. A
    /// trainer-only user matches sessions whose TrainerId equals the Id of the active, non-deleted
    /// trainer row linked to their user id.
    /// </summary>
    private IQueryable<TenantClassSession> Sessions =>
        Db.TenantClassSessions.Where(s =>
            s.GymId == GymId && !s.IsDeleted &&
            (!TrainerOnly || s.TrainerId == Db.TenantTrainers
                .Where(t => t.GymId == GymId && t.UserId == CurrentUser.GetUserId() && t.IsActive && !t.IsDeleted)
                .Select(t => (Guid?)t.Id).FirstOrDefault()));

    /// <summary>
    /// Shapes rows for responses, with correlated subqueries for trainer and branch names; a name
    /// is null when its id is null or no matching row is found.
    /// </summary>
    private IQueryable<object> View(IQueryable<TenantClassSession> q) => q.Select(s => new
    {
        s.Id, s.GymId, s.Title, s.TrainerId, s.BranchId,
        TrainerName = s.TrainerId == null ? null : Db.TenantTrainers.Where(t => t.Id == s.TrainerId).Select(t => t.FullName).FirstOrDefault(),
        BranchName = s.BranchId == null ? null : Db.GymBranches.Where(b => b.Id == s.BranchId).Select(b => b.Name).FirstOrDefault(),
        s.StartsAt, s.DurationMinutes, s.Capacity, s.CurrentBookings, s.Location, s.Notes,
        s.IsCancelled, s.IsDeleted, s.CreatedAt, s.UpdatedAt
    });

    [HttpGet]
    public async Task<IActionResult> List(DateTime? from, DateTime? to, bool? includeCancelled, Guid? trainerId, Guid? branchId, Guid? memberId, int take = 50, int skip = 0)
    {
        // A missing settings row or an unknown zone id (FindSystemTimeZoneById throws) both fall
        // back to UTC.
        var zone = await Db.TenantSettings
            .Where(x => x.GymId == GymId && !x.IsDeleted).Select(x => x.Timezone).FirstOrDefaultAsync();
        TimeZoneInfo tz;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(zone ?? "UTC"); }
        catch { tz = TimeZoneInfo.Utc; }
        // Turns a calendar day in the gym's zone into a UTC bound: the start of that day, or the
        // start of the next day when it is an end bound. In a zone three hours ahead of UTC, a
        // `to` of day D gives local D+1 00:00, which is D 21:00 UTC, so all of day D is included.
        DateTime ToUtc(DateTime d, bool end) =>
            TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(end ? d.Date.AddDays(1) : d.Date, DateTimeKind.Unspecified), tz);
        var sessions = Sessions;
        if (includeCancelled != true) sessions = sessions.Where(s => !s.IsCancelled);
        if (memberId != null)
            sessions = sessions.Where(s => Db.TenantClassBookings.Any(b =>
                b.GymId == GymId && b.SessionId == s.Id && b.MemberId == memberId && b.Status == "Confirmed" && !b.IsDeleted));
        if (trainerId != null) sessions = sessions.Where(s => s.TrainerId == trainerId);
        if (branchId != null) sessions = sessions.Where(s => s.BranchId == branchId);
        if (from != null) { var start = ToUtc(from.Value, false); sessions = sessions.Where(s => s.StartsAt >= start); }
        if (to != null) { var end = ToUtc(to.Value, true); sessions = sessions.Where(s => s.StartsAt < end); }
        // Counted before paging, so total covers every matching session, not just the current
        // page.
        var total = await sessions.CountAsync();
        // Bounds paging: take 500 becomes 200, take 0 becomes 1, and a negative skip becomes 0.
        take = Math.Clamp(take, 1, 200);
        var items = await View(sessions.OrderBy(s => s.StartsAt).Skip(Math.Max(0, skip)).Take(take)).ToListAsync();
        return Ok(new { total, items });
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var row = await View(Sessions.Where(s => s.Id == id)).SingleOrDefaultAsync();
        return row == null ? NotFound() : Ok(row);
    }

    [HttpPost]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> Create(ClassSessionUpsertDto dto) => Save(null, dto);

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public Task<IActionResult> Update(Guid id, ClassSessionUpsertDto dto) => Save(id, dto);

    private async Task<IActionResult> Save(Guid? id, ClassSessionUpsertDto dto)
    {
        // When the context carries an operator branch, a request for another branch is refused,
        // and the session is pinned to that branch even if none was given.
        if (Db.OperatorBranch != null && dto.BranchId != null && dto.BranchId != Db.OperatorBranch) return Forbid();
        if (Db.OperatorBranch != null) dto = dto with { BranchId = Db.OperatorBranch };
        if (string.IsNullOrWhiteSpace(dto.Title) || dto.StartsAt == default)
            return BadRequest(new { message = "عنوان الحصة ووقت البداية مطلوبان" });

        // The transaction holds the gym lock and a Postgres advisory lock keyed on the gym's
        // branches text until commit or rollback, so the branch and trainer checks below cannot
        // race a concurrent save.
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(Db, GymId);
        await Db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtext({"branches:" + GymId}))");
        // Updates load through Sessions, so an id from another gym or a deleted session gives 404.
        var session = id == null
            ? new TenantClassSession { GymId = GymId }
            : await Sessions.SingleOrDefaultAsync(s => s.Id == id);
        if (session == null) return NotFound();
        if (session.IsCancelled) return Conflict(new { message = "الحصة ملغاة؛ أنشئ حصة جديدة" });
        // Capacity cannot drop below the bookings already held.
        if (dto.Capacity < session.CurrentBookings)
            return Conflict(new { message = "الطاقة الاستيعابية أقل من الحجوزات الحالية" });
        if (dto.BranchId != null && !await Db.GymBranches.AnyAsync(b =>
                b.Id == dto.BranchId && b.GymId == GymId && b.IsActive && !b.IsDeleted))
            return BadRequest(new { message = "اختر فرعاً نشطاً تابعاً للصالة" });
        TenantTrainer? trainer = null;
        if (dto.TrainerId != null)
        {
            trainer = await Db.TenantTrainers.SingleOrDefaultAsync(t =>
                t.Id == dto.TrainerId && t.GymId == GymId && t.IsActive && !t.IsDeleted);
            if (trainer == null) return BadRequest(new { message = "اختر مدرباً نشطاً تابعاً للصالة" });
        }
        // DateTime.ToUniversalTime treats an Unspecified kind as server-local time; a Utc value is
        // left unchanged.
        var start = dto.StartsAt.ToUniversalTime();
        var end = start.AddMinutes(dto.DurationMinutes);
        // Half-open overlap test: a new 10:00 start lasting 60 minutes clashes with an existing
        // 10:30 session but not with one starting at 11:00. The s.Id != id clause keeps an updated
        // session from clashing with itself. Query filters are ignored, so gym and deletion are
        // re-checked explicitly.
        if (trainer != null &&
            (await Db.TenantClassSessions.IgnoreQueryFilters().AnyAsync(s => s.GymId == GymId &&
                 s.TrainerId == trainer.Id && s.Id != id && !s.IsDeleted && !s.IsCancelled &&
                 s.StartsAt < end && s.StartsAt.AddMinutes(s.DurationMinutes) > start)
             // Block against PT sessions too.
             || await Db.TenantTrainingSessions.IgnoreQueryFilters().AnyAsync(s => s.GymId == GymId &&
                 s.TrainerId == trainer.Id && !s.IsDeleted && s.Status == "Scheduled" &&
                 s.StartsAt < end && s.EndsAt > start)))
            return Conflict(new { message = "لدى المدرب حصة أو جلسة تتعارض مع هذا الموعد" });

        session.Title = dto.Title.Trim();
        session.TrainerId = dto.TrainerId;
        // A known trainer's stored name takes precedence over the free-text name in the DTO.
        session.TrainerName = trainer?.FullName ?? dto.TrainerName?.Trim();
        session.BranchId = dto.BranchId;
        session.StartsAt = start;
        session.DurationMinutes = dto.DurationMinutes;
        session.Capacity = dto.Capacity;
        session.Location = dto.Location;
        session.Notes = dto.Notes;
        if (id == null) Db.TenantClassSessions.Add(session);
        else session.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync();
        // Logged inside the transaction, before commit.
        await _audit.Log(id == null ? "class.create" : "class.update", "class", session.Id, null,
            new { session.Title, session.TrainerId, session.BranchId, session.Capacity }, GymId);
        await tx.CommitAsync();
        // Re-reads through View so the response carries the resolved trainer and branch names.
        return await Get(session.Id);
    }

    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
    public async Task<IActionResult> Cancel(Guid id)
    {
        // Repeatable: an already-cancelled session is left untouched and still returns 204.
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(Db, GymId);
        var session = await Sessions.SingleOrDefaultAsync(s => s.Id == id);
        if (session == null) return NotFound();
        if (!session.IsCancelled)
        {
            var cancelledAt = DateTime.UtcNow;
            session.IsCancelled = true;
            session.UpdatedAt = cancelledAt;
            // Bookings on a session that will never happen are cancelled too —
            // session-cancelled, not member-cancelled.
            await Db.TenantClassBookings
                .Where(b => b.GymId == GymId && b.SessionId == id && b.Status == "Confirmed" && !b.IsDeleted)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(b => b.Status, "SessionCancelled")
                    .SetProperty(b => b.CancelledAt, cancelledAt)
                    .SetProperty(b => b.UpdatedAt, cancelledAt));
            await Db.SaveChangesAsync();
        }
        await tx.CommitAsync();
        return NoContent();
    }

    [HttpGet("{id:guid}/bookings")]
    public async Task<IActionResult> Bookings(Guid id)
    {
        // The session check goes through Sessions, so trainer-only users see bookings only for
        // their own sessions.
        if (!await Sessions.AnyAsync(s => s.Id == id)) return NotFound();
        // Returns every non-deleted booking whatever its status, including cancelled ones.
        var rows = await Db.TenantClassBookings
            .Where(b => b.GymId == GymId && b.SessionId == id && !b.IsDeleted)
            .Select(b => new
            {
                b.Id, b.GymId, b.SessionId, b.MemberId,
                MemberName = Db.TenantMembers.Where(m => m.Id == b.MemberId).Select(m => m.FullName).FirstOrDefault(),
                b.Status, b.CreatedAt, b.CancelledAt
            }).ToListAsync();
        return Ok(rows);
    }

    [HttpPost("{id:guid}/book")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
    public async Task<IActionResult> Book(Guid id, BookSessionDto dto)
    {
        // The member must belong to this gym before the booking service is called.
        if (!await Db.TenantMembers.AnyAsync(m => m.Id == dto.MemberId && m.GymId == GymId && !m.IsDeleted))
            return BadRequest(new { message = "العضو غير موجود" });
        var outcome = await _bookings.BookAsync(GymId, id, dto.MemberId, false);
        // Any outcome not listed maps to 500.
        return outcome.Status switch
        {
            BookingOutcomeStatus.Success => Ok(outcome.Booking),
            BookingOutcomeStatus.SessionNotFound => NotFound(),
            BookingOutcomeStatus.SessionCancelled => BadRequest(new { message = "الحصة ملغاة" }),
            BookingOutcomeStatus.AlreadyBooked => Conflict(new { message = "العضو محجوز بالفعل في هذه الحصة" }),
            BookingOutcomeStatus.CapacityFull => Conflict(new { message = "الحصة ممتلئة" }),
            BookingOutcomeStatus.CreditsExhausted => Conflict(new { message = "نفد رصيد الحصص لهذا الاشتراك" }),
            _ => StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    [HttpDelete("{id:guid}/book/{memberId:guid}")]
    [Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
    public async Task<IActionResult> CancelBooking(Guid id, Guid memberId)
    {
        await using var tx = await Db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(Db, GymId);
        var session = await Sessions.SingleOrDefaultAsync(s => s.Id == id);
        if (session == null) return NotFound();
        // Assumes at most one non-deleted booking per member and session; SingleOrDefaultAsync
        // throws if more than one is found.
        var booking = await Db.TenantClassBookings.SingleOrDefaultAsync(b => b.GymId == GymId && b.SessionId == id && b.MemberId == memberId && !b.IsDeleted);
        if (booking == null) return NotFound();
        // Only Confirmed bookings change; Cancelled or SessionCancelled ones are left as they are
        // and the call still returns 204.
        if (booking.Status == "Confirmed")
        {
            booking.Status = "Cancelled";
            booking.CancelledAt = DateTime.UtcNow;
            booking.UpdatedAt = DateTime.UtcNow;
            // The counter never goes below zero: a count of 0 stays 0.
            session.CurrentBookings = Math.Max(0, session.CurrentBookings - 1);
            session.UpdatedAt = DateTime.UtcNow;
        }
        await Db.SaveChangesAsync();
        await tx.CommitAsync();
        return NoContent();
    }
}
