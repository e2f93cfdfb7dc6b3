using CloudServer.Data;

namespace CloudServer.Services;

public partial class TenantBookingService
{
    /// <summary>
    /// Takes the gym's transaction lock (the same key as the front desk's gym lock), so that work which counts or
    /// numbers a gym's rows runs one at a time. Call it inside the caller's transaction.
    /// </summary>
    public static Task LockGym(CloudDb db, Guid gymId)
    {
        var b = gymId.ToByteArray();
        return db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock({0})", BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8));
    }
}
