using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// Authenticated views for a tenant-portal member inside their own gym (Bearer JWT, TenantMember scheme).
/// Every query filters by the gym id + member id from the token, so a member can only ever see their own data.
[ApiController]
[Route("cloud-api/member-portal")]
[Authorize(AuthenticationSchemes = "TenantMember")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class TenantMemberPortalController : ControllerBase
{
    private readonly CloudDb _db;
    private readonly ITenantBookingService _booking;
    private readonly IAuditService _audit;

    public TenantMemberPortalController(CloudDb db, ITenantBookingService booking, IAuditService audit)
    {
        _db = db;
        _booking = booking;
        _audit = audit;
    }

    private Guid Gym => Guid.Parse(User.FindFirstValue("gym_id")!);
    private Guid Member => Guid.Parse(User.FindFirstValue("member_id")!);

    /// A member's own standing: their active plans and class bookings awaiting payment.
    [HttpGet("overview")]
    public async Task<IActionResult> Overview()
    {
        var now = DateTime.UtcNow;
        var plans = await _db.TenantMemberships.AsNoTracking()
            .Where(m => m.GymId == Gym && m.MemberId == Member && m.Status == "Active" && m.StartDate <= now && m.EndDate >= now)
            .ToListAsync();

        var awaitingPayment = await _db.TenantClassBookings.AsNoTracking().CountAsync(b =>
            b.GymId == Gym && b.MemberId == Member && (b.Status == "PendingPayment" || b.Status == "PendingManualPayment"));

        return Ok(new
        {
            plans = plans.Select(TenantMappers.ToPlan),
            hasActivePurchase = plans.Count > 0,
            awaitingPayment
        });
    }

    [HttpGet("visits")]
    public async Task<IActionResult> Visits(int skip = 0)
    {
        var q = _db.TenantVisitLogs.AsNoTracking()
            .Where(v => v.GymId == Gym && v.MemberId == Member);
        var total = await q.CountAsync();
        var items = await q.OrderByDescending(v => v.VisitedAtUtc)
            .Skip(Math.Max(0, skip))
            .Take(50)
            .Select(v => new { v.Id, v.GymId, v.MemberId, v.VisitedAtUtc, v.Method, v.PerformedBy })
            .ToListAsync();
        return Ok(new { total, items });
    }

    /// Receipt history for the member themselves.
    [HttpGet("receipts")]
    public async Task<IActionResult> Receipts(int skip = 0)
    {
        var q = _db.TenantInvoices.AsNoTracking().Where(i => i.GymId == Gym && i.MemberId == Member);
        var total = await q.CountAsync();
        var items = await q.OrderByDescending(i => i.IssuedAtUtc)
            .Skip(Math.Max(0, skip)).Take(50)
            .Select(i => new
            {
                i.Id,
                i.SequenceNumber,
                i.TrxRef,
                i.InvoiceKind,
                i.Amount,
                i.Vat,
                i.Discount,
                i.GrandTotal,
                i.Currency,
                i.InvoicedAtUtc,
                i.IssuedAtUtc,
                i.IsSimplified
            }).ToListAsync();
        return Ok(new { total, items });
    }

    [HttpGet("receipts/{id:guid}")]
    public async Task<IActionResult> Receipt(Guid id)
    {
        var invoice = await _db.TenantInvoices.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == id && i.GymId == Gym && i.MemberId == Member);
        if (invoice is null) return NotFound();
        var items = await _db.TenantInvoiceItems.AsNoTracking()
            .Where(i => i.InvoiceId == id)
            .Select(i => new { i.Description, i.Qty, i.UnitPrice, i.VatRate, i.LineTotal })
            .ToListAsync();
        return Ok(new { invoice, items });
    }

    /// Class sessions this member is booked into (or attended, or cancelled).
    [HttpGet("classes")]
    public async Task<IActionResult> Classes(int skip = 0)
    {
        var sessions = _db.TenantClassBookings.AsNoTracking().Where(b => b.GymId == Gym && b.MemberId == Member)
            .Join(_db.TenantClassSessions.AsNoTracking(), b => b.SessionId, c => c.Id, (b, c) => new { b, c })
            .Where(x => !x.b.IsDeleted && !x.c.IsDeleted);
        var total = await sessions.CountAsync();
        var items = await sessions.OrderByDescending(x => x.c.StartsAt).Skip(Math.Max(0, skip)).Take(50)
            .Select(x => new
            {
                x.b.Id,
                x.b.SessionId,
                x.b.Status,
                x.c.Title,
                x.c.StartsAt,
                x.c.DurationMinutes,
                x.c.IsCancelled,
                x.c.Location
            }).ToListAsync();
        return Ok(new { total, items });
    }

    /// List the member's class bookings (schedule).
    [HttpGet("bookings")]
    public async Task<IActionResult> Bookings(int skip = 0)
    {
        var q = _db.TenantClassBookings.AsNoTracking()
            .Join(_db.TenantClassSessions, b => b.SessionId, c => c.Id, (b, c) => new { b, c })
            .Where(x => x.b.GymId == Gym && x.b.MemberId == Member && !x.b.IsDeleted && x.c.GymId == Gym && !x.c.IsDeleted)
            .Select(x => new
            {
                x.b.Id,
                x.b.SessionId,
                x.b.Status,
                x.c.Title,
                x.c.StartsAt,
                x.c.DurationMinutes,
                x.c.IsCancelled,
                x.c.Location
            });
        var total = await q.CountAsync();
        var items = await q.OrderByDescending(b => b.StartsAt).Skip(Math.Max(0, skip)).Take(50)
            .ToListAsync();
        return Ok(new { total, items });
    }

    /// Self-book a class session (capacity enforced server-side; spends one subscription credit).
    [HttpPost("classes/{sessionId:guid}/book")]
    public async Task<IActionResult> Book(Guid sessionId)
    {
        var result = await _booking.BookAsync(Gym, sessionId, Member, true);
        switch (result.Status)
        {
            case BookingOutcomeStatus.SessionNotFound:
                return NotFound();
            case BookingOutcomeStatus.Booked:
            case BookingOutcomeStatus.AlreadyBooked:
                if (result.Status == BookingOutcomeStatus.Booked)
                    await _audit.Log("member.class-book", "class", sessionId, null, null, Gym);
                return Ok(new { bookingId = result.Booking?.Id, alreadyBooked = result.Status == BookingOutcomeStatus.AlreadyBooked });
            default:
                var reason = result.Status switch
                {
                    BookingOutcomeStatus.CapacityFull => "الحصة مكتملة",
                    BookingOutcomeStatus.TimeConflict => "الموعد يتعارض مع حجز أو تدريب آخر",
                    BookingOutcomeStatus.CreditsExhausted => "نفد رصيد الحصص لهذا الاشتراك",
                    BookingOutcomeStatus.SessionCancelled => "الحصة ملغاة",
                    _ => "يلزم اشتراك ساري وعضو نشط وترخيص صالة صالح وحصة في الفرع المسموح"
                };
                return Conflict(new { error = reason });
        }
    }

    /// Self-cancel own booking (honours the gym's free cancel window).
    [HttpPost("bookings/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id)
    {
        var b = await _db.TenantClassBookings.FirstOrDefaultAsync(x => x.Id == id && x.GymId == Gym && x.MemberId == Member && !x.IsDeleted);
        if (b is null) return NotFound();
        if (b.Status == "Cancelled") return Ok(new { alreadyCancelled = true });

        var settings = await _db.TenantSettings.AsNoTracking().FirstOrDefaultAsync(x => x.GymId == Gym && !x.IsDeleted);
        var session = await _db.TenantClassSessions.AsNoTracking().FirstAsync(x => x.Id == b.SessionId);
        var withinWindow = (session.StartsAt - DateTime.UtcNow).TotalHours >= settings?.CancelWindowHours;
        if (settings is not null && !withinWindow && !settings.AllowLateCancel)
            return Conflict(new { error = "انتهت مهلة الإلغاء المجاني" });

        b.Status = "Cancelled";
        b.AttendedAtUtc = null;
        await _db.SaveChangesAsync();
        await _audit.Log("member.class-cancel", "class_booking", b.Id, null, null, Gym);
        return Ok();
    }

    /// Personal-training sessions of this member, newest first.
    [HttpGet("training")]
    public async Task<IActionResult> Training()
    {
        var sessions = await _db.TenantTrainingSessions.AsNoTracking()
            .Where(s => s.GymId == Gym && s.MemberId == Member)
            .OrderByDescending(s => s.StartsAt).Take(100)
            .Select(s => new { s.Id, s.SeriesId, s.StartsAt, s.Status, s.MinutesDeducted, s.TrainerId })
            .ToListAsync();
        return Ok(new { total = sessions.Count, items = sessions });
    }
}
