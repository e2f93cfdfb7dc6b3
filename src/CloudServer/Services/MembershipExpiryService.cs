/*
 * Periodically finds gyms that still have active, undeleted memberships whose end date has passed,
 * and hands each gym to RunGymAsync inside its own transaction while holding that gym's replica
 * lock. The first cycle runs one minute after start and then one runs every hour. Any error other
 * than cancellation is logged, so one bad cycle does not stop the loop. When a DesktopState is
 * registered and reports that it cannot write, the cycle is skipped, or stops between gyms.
 */
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Hosting;

namespace CloudServer.Services;

public sealed partial class MembershipExpiryService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MembershipExpiryService> _logger;

    public MembershipExpiryService(IServiceScopeFactory scopeFactory, ILogger<MembershipExpiryService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during either delay throws OperationCanceledException, which the catch
        // filters let through, so ExecuteAsync ends.
        await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        try { await RunCycleAsync(stoppingToken); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "MembershipExpiryService startup cycle error"); }
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(Interval, stoppingToken);
            try { await RunCycleAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "MembershipExpiryService cycle error"); }
        }
    }

    private async Task RunCycleAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var desktop = scope.ServiceProvider.GetService<DesktopState>();
        if (desktop is not null && !desktop.Status(DateTime.UtcNow).CanWrite) return;
        var db = scope.ServiceProvider.GetRequiredService<CloudDb>();
        var now = DateTime.UtcNow;
        // `now` is taken once, so every gym in the cycle uses the same cutoff. Sorting fixes the
        // order in which gyms, and their locks, are taken.
        var expiringGyms = await db.TenantMemberships.Where(m => !m.IsDeleted && m.Status == "Active" && m.EndDate < now).Select(m => m.GymId).Distinct().OrderBy(g => g).ToListAsync(ct);
        foreach (var gym in expiringGyms)
        {
            await using var replicaLock = await TenantReplicaLock.Acquire(db, gym, ct, allowReconciliation: false);
            // Write status is checked again after waiting for the lock. A break leaves the
            // remaining gyms for the next hourly cycle.
            if (desktop is not null && !desktop.Status(DateTime.UtcNow).CanWrite) break;
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            await RunGymAsync(db, gym, now, ct);
            await tx.CommitAsync(ct);
        }
    }
}
