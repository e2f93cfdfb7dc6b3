/*
 * Serves a gym member's own portal views and class self-booking, scoping each query by the gym and
 * member ids read from the TenantMember token's claims. The list endpoints count the filtered
 * query, then page it newest first in windows of 50 from a clamped skip, returning the total
 * alongside the page. Booking hands off to the booking service and maps its outcome to 404, 200 or
 * 409, with an audit entry written only for a new booking. Responses are marked no-store, so they
 * are not cached.
 */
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
public sealed partial class TenantMemberPortalController : ControllerBase
{
    private readonly CloudDb _db;
    private readonly ITenantBookingService _booking;
    private readonly IAuditService _audit;
    private readonly MemberRenewalService _gymService;
    private readonly ILogger<TenantMemberPortalController> _logger;
    private readonly IConfiguration _cfg;

    public TenantMemberPortalController(CloudDb db, ITenantBookingService booking, IAuditService audit,
        MemberRenewalService gymService, ILogger<TenantMemberPortalController> logger, IConfiguration cfg)
    {
        _db = db;
        _booking = booking;
        _audit = audit;
        _gymService = gymService;
        _logger = logger;
        _cfg = cfg;
    }

    /// <summary>
    /// Guid.Parse with the null-forgiving operator throws if the claim is missing or is not a GUID,
    /// so these properties assume the authentication scheme always issued both claims.
    /// </summary>
    private Guid Gym => Guid.Parse(User.FindFirstValue("gym_id")!);
    private Guid Member => Guid.Parse(User.FindFirstValue("member_id")!);

    /// The platform's Stripe key (as StripeService reads it) with the gym and member of the portal session.
    private bool TryGetTenantMemberContext(out (string? stripeKey, Guid tenantId, Guid memberId) ctx)
    {
        // The environment variable wins over the Stripe:SecretKey setting. If either claim is
        // absent or malformed, the method returns false with ctx left at its default.
        ctx = default;
        if (!Guid.TryParse(User.FindFirstValue("gym_id"), out var gym) || !Guid.TryParse(User.FindFirstValue("member_id"), out var member))
            return false;
        ctx = (Environment.GetEnvironmentVariable("STRIPE_SECRET_KEY") ?? _cfg["Stripe:SecretKey"], gym, member);
        return true;
    }

    // GET overview: the fuller copy is in backend/CloudServer/Controllers/TenantMemberPortal.cs.

    [HttpGet("visits")]
    public async Task<IActionResult> Visits(int skip = 0)
    {
        // The count runs over the whole filtered set before paging, so total is the member's full
        // visit count rather than the page size. The projection renames CheckedInAt to
        // VisitedAtUtc and Source to Method.
        var q = _db.TenantAttendanceLogs.AsNoTracking()
            .Where(v => v.GymId == Gym && v.MemberId == Member);
        var total = await q.CountAsync();
        // A negative skip is clamped to 0. For example, skip=-5 returns rows 1–50, and skip=100
        // returns rows 101–150.
        var items = await q.OrderByDescending(v => v.CheckedInAt)
            .Skip(Math.Max(0, skip))
            .Take(50)
            .Select(v => new { v.Id, v.GymId, v.MemberId, VisitedAtUtc = v.CheckedInAt, Method = v.Source, v.VisitBranchId })
            .ToListAsync();
        return Ok(new { total, items });
    }

    /// Receipt history for the member themselves.
    [HttpGet("receipts")]
    public async Task<IActionResult> Receipts(int skip = 0)
    {
        // Only the listed payment columns leave the server, ordered by PaidAt with the most recent
        // first.
        var q = _db.TenantPayments.AsNoTracking().Where(i => i.GymId == Gym && i.MemberId == Member);
        var total = await q.CountAsync();
        var items = await q.OrderByDescending(i => i.PaidAt)
            .Skip(Math.Max(0, skip)).Take(50)
            .Select(i => new
            {
                i.Id,
                i.ReceiptNumber,
                i.Reference,
                i.Method,
                i.Amount,
                i.Currency,
                i.PaidAt,
                i.MembershipId,
                i.TrainingPackageId
            }).ToListAsync();
        return Ok(new { total, items });
    }

    [HttpGet("receipts/{id:guid}")]
    public async Task<IActionResult> Receipt(Guid id)
    {
        // Matching gym and member as well as id means another member's receipt id returns 404,
        // exactly like an id that does not exist.
        var invoice = await _db.TenantPayments.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == id && i.GymId == Gym && i.MemberId == Member);
        if (invoice is null) return NotFound();
        // Unlike the list, this returns the whole payment entity, wrapped under the invoice key.
        return Ok(new { invoice });
    }

    // GET classes: the fuller copy (upcoming sessions) is in cloud/src/CloudServer/Controllers/TenantMemberPortalController.cs.

    /// List the member's class bookings (schedule).
    [HttpGet("bookings")]
    public async Task<IActionResult> Bookings(int skip = 0)
    {
        // The inner join drops bookings whose session row is missing. Soft-deleted bookings and
        // sessions are excluded, but cancelled sessions stay in the list with IsCancelled set.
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
        // Ordering is by the session's start time, not by when the booking was made.
        var items = await q.OrderByDescending(b => b.StartsAt).Skip(Math.Max(0, skip)).Take(50)
            .ToListAsync();
        return Ok(new { total, items });
    }

    /// Self-book a class session (capacity enforced server-side; spends one subscription credit).
    [HttpPost("classes/{sessionId:guid}/book")]
    public async Task<IActionResult> Book(Guid sessionId)
    {
        // The gym and member come from the token, so a member cannot book on someone else's
        // behalf.
        var result = await _booking.BookAsync(Gym, sessionId, Member, true);
        switch (result.Status)
        {
            case BookingOutcomeStatus.SessionNotFound:
                return NotFound();
            case BookingOutcomeStatus.Booked:
            case BookingOutcomeStatus.AlreadyBooked:
                // AlreadyBooked shares the 200 response but skips the audit call, so repeating a
                // request does not log a second booking. bookingId is null if the service returns
                // no booking.
                if (result.Status == BookingOutcomeStatus.Booked)
                    await _audit.Log("member.class-book", "class", sessionId, null, null, Gym);
                return Ok(new { bookingId = result.Booking?.Id, alreadyBooked = result.Status == BookingOutcomeStatus.AlreadyBooked });
            default:
                // Any status not listed here, including ones added later, falls to the generic
                // eligibility message. Every non-success outcome except SessionNotFound becomes a
                // 409.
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

    // Cancelling a booking: the fuller copy is class-bookings/{id}/cancel in CloudServer/Controllers/TenantMemberPortalController.cs.

    /// Personal-training sessions of this member, newest first.
    [HttpGet("training")]
    public async Task<IActionResult> Training()
    {
        // There is no skip and the result is capped at 100 rows. As a result, total counts only
        // the returned rows, unlike the other lists, which count every matching row.
        var sessions = await _db.TenantTrainingSessions.AsNoTracking()
            .Where(s => s.GymId == Gym && s.MemberId == Member)
            .OrderByDescending(s => s.StartsAt).Take(100)
            .Select(s => new { s.Id, s.SeriesId, s.StartsAt, s.Status, s.MinutesDeducted, s.TrainerId })
            .ToListAsync();
        return Ok(new { total = sessions.Count, items = sessions });
    }
}
