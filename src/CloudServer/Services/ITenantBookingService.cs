namespace CloudServer.Services;

/// <summary>
/// Books a member into a session inside one gym's own database.
/// </summary>
public interface ITenantBookingService
{
    /// <summary>
    /// Books the session for the member. <paramref name="selfService"/> indicates whether
    /// this booking originates from a member's own call or from a staff/system booking
    /// on the gym's own behalf. Defaults to false (staff/system booking).
    /// </summary>
    Task<BookingOutcome> BookAsync(
        Guid gymId, Guid sessionId, Guid memberId, bool selfService = false);
}
