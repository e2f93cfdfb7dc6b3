/*
 * Cancels the current member's class booking before its session starts. After taking the gym lock
 * inside a transaction, it loads the booking and session, scoped to this gym and member. It then
 * marks the booking cancelled, lowers the session's booking count, saves, writes an audit entry
 * and commits.
 */
using CloudServer.Models.DTOs;
using CloudServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

public sealed partial class TenantMemberPortalController : ControllerBase
{
    /// <summary>إلغاء حجز الحصة من قبل العضو قبل بدء الجلسة.</summary>
    [HttpPost("class-bookings/{id:guid}/cancel")]
    public async Task<IActionResult> CancelClassBooking(Guid id)
    {
        await using var tx = await _db.Database.BeginTransactionAsync();
        await TenantBookingService.LockGym(_db, Gym);

        var booking = await _db.TenantClassBookings
            .SingleOrDefaultAsync(b => b.Id == id && b.GymId == Gym && b.MemberId == Member && !b.IsDeleted);
        if (booking == null)
            return NotFound();

        var session = await _db.TenantClassSessions
            .SingleOrDefaultAsync(c => c.Id == booking.SessionId && c.GymId == Gym && !c.IsDeleted);
        if (session == null)
            return NotFound();

        // A repeat cancel returns true and skips the decrement, so the count drops only once. A
        // fresh cancel returns false.
        if (booking.Status == "Cancelled")
            return Ok(new FlagResponse<bool>(true));

        if (session.StartsAt <= DateTime.UtcNow)
            return Conflict(new MessageResponse<string>("انتهى وقت الإلغاء؛ راجع الاستقبال"));

        booking.Status = "Cancelled";
        booking.CancelledAt = DateTime.UtcNow;
        booking.UpdatedAt = DateTime.UtcNow;
        // Clamped so a count of 0 stays 0 instead of becoming -1.
        session.CurrentBookings = Math.Max(0, session.CurrentBookings - 1);
        session.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // If this throws, tx is disposed uncommitted and the saved cancellation rolls back.
        await _audit.Log("member.class-cancel", "booking", id, null, null, Gym, null);
        await tx.CommitAsync();
        return Ok(new FlagResponse<bool>(false));
    }
}
