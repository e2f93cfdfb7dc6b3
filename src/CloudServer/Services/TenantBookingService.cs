using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>What booking a member into a class session came to (staff callers read Success, the member portal Booked).</summary>
public enum BookingOutcomeStatus
{
    Success,
    Booked = Success,
    SessionNotFound,
    SessionCancelled,
    AlreadyBooked,
    CapacityFull,
    TimeConflict,
    CreditsExhausted,
    NotEligible,
}

/// <summary>
/// Books members into a gym's class sessions under the gym lock: capacity and the class credits of the membership that
/// covers the session are enforced for every booking; a member's own booking also needs a licensed gym, an active member,
/// a membership valid at the session's time and branch, and no other class or training session at that time.
/// A staff booking of a member whose membership does not cover the session takes no credit.
/// </summary>
public class TenantBookingService(CloudDb db) : ITenantBookingService
{
    /// <summary>The gym-wide transaction lock the class, training and membership writers share.</summary>
    public static Task LockGym(CloudDb db, Guid gymId)
    {
        var b = gymId.ToByteArray();
        return db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8));
    }

    public async Task<BookingOutcome> BookAsync(Guid gymId, Guid sessionId, Guid memberId, bool selfService = false)
    {
        await using var tx = db.Database.CurrentTransaction == null ? await db.Database.BeginTransactionAsync() : null;
        await LockGym(db, gymId);
        var session = await db.TenantClassSessions.SingleOrDefaultAsync(s => s.Id == sessionId && s.GymId == gymId && !s.IsDeleted);
        if (session == null) return new BookingOutcome { Status = BookingOutcomeStatus.SessionNotFound };
        if (session.IsCancelled) return new BookingOutcome { Status = BookingOutcomeStatus.SessionCancelled };
        var booking = await db.TenantClassBookings.IgnoreQueryFilters().SingleOrDefaultAsync(b => b.SessionId == sessionId && b.MemberId == memberId);
        if (booking is { IsDeleted: false } && booking.Status != "Cancelled")
            return new BookingOutcome { Status = BookingOutcomeStatus.AlreadyBooked, Booking = booking };

        var start = session.StartsAt;
        var end = start.AddMinutes(session.DurationMinutes);
        var memberships = await db.TenantMemberships
            .Where(m => m.GymId == gymId && m.MemberId == memberId && !m.IsDeleted && m.Status == "Active" && m.StartDate <= start && m.EndDate >= start)
            .OrderByDescending(m => m.EndDate).ToListAsync();
        if (selfService)
        {
            if (!await TenantBranchAccessService.Licensed(db, gymId, DateTime.UtcNow)
                || !await db.TenantMembers.AnyAsync(m => m.Id == memberId && m.GymId == gymId && !m.IsDeleted && m.Status == "Active"))
                return new BookingOutcome { Status = BookingOutcomeStatus.NotEligible };
            if (session.BranchId is Guid branch)
            {
                var allowed = await TenantBranchAccessService.AllowedMemberships(db, gymId, branch, memberships);
                memberships = memberships.Where(m => allowed.Contains(m.Id)).ToList();
            }
            if (memberships.Count == 0) return new BookingOutcome { Status = BookingOutcomeStatus.NotEligible };
            if (await db.TenantClassBookings.AnyAsync(b => b.GymId == gymId && b.MemberId == memberId && b.SessionId != sessionId && !b.IsDeleted && b.Status == "Confirmed"
                    && db.TenantClassSessions.Any(s => s.Id == b.SessionId && !s.IsDeleted && !s.IsCancelled && s.StartsAt < end && s.StartsAt.AddMinutes(s.DurationMinutes) > start))
                || await db.TenantTrainingSessions.AnyAsync(s => s.GymId == gymId && s.MemberId == memberId && !s.IsDeleted && s.Status == "Scheduled" && s.StartsAt < end && s.EndsAt > start))
                return new BookingOutcome { Status = BookingOutcomeStatus.TimeConflict };
        }
        if (session.CurrentBookings >= session.Capacity) return new BookingOutcome { Status = BookingOutcomeStatus.CapacityFull };

        // A class spends one credit of the covering membership; cancelled bookings give it back.
        TenantMembership? membership = null;
        foreach (var m in memberships)
        {
            var used = m.ClassCreditLimit == null ? 0 : await db.TenantClassBookings.IgnoreQueryFilters()
                .CountAsync(b => b.MembershipId == m.Id && !b.IsDeleted && b.Status != "Cancelled" && b.Status != "SessionCancelled");
            if (m.ClassCreditLimit == null || used < m.ClassCreditLimit) { membership = m; break; }
        }
        if (memberships.Count > 0 && membership == null) return new BookingOutcome { Status = BookingOutcomeStatus.CreditsExhausted };

        var now = DateTime.UtcNow;
        if (booking == null)
        {
            booking = new TenantClassBooking { GymId = gymId, SessionId = sessionId, MemberId = memberId };
            db.TenantClassBookings.Add(booking);
        }
        else { booking.IsDeleted = false; booking.DeletedAt = null; booking.UpdatedAt = now; }
        booking.Status = "Confirmed";
        booking.CancelledAt = null;
        booking.MembershipId = membership?.Id;
        session.CurrentBookings++;
        session.UpdatedAt = now;
        await db.SaveChangesAsync();
        if (tx != null) await tx.CommitAsync();
        return new BookingOutcome { Status = BookingOutcomeStatus.Success, Booking = booking };
    }
}
