/*
 * Periodically estimates how many people are in each gym from recent attendance logs and switches
 * a peak pricing override on or off. ExecuteAsync waits one interval, then calls RunCycleAsync,
 * which opens a fresh scope and database context, loads every non-deleted config and passes each
 * to EvaluateGym. EvaluateGym compares occupancy with the config's threshold, then adds or closes
 * an override row and saves at once.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>
/// Background service that runs every 2 minutes and evaluates each gym's attendance
/// occupancy against its configured threshold. Activates or deactivates peak pricing
/// overrides automatically.
/// </summary>
public sealed class OccupancyMonitorService : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OccupancyMonitorService> _logger;

    private static readonly TimeSpan Interval      = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Only logs from the last 12 hours count, so a check-in with no matching check-out stops
    /// adding to occupancy once it leaves the window.
    /// </summary>
    private static readonly TimeSpan SessionWindow = TimeSpan.FromHours(12);

    public OccupancyMonitorService(
        IServiceScopeFactory scopeFactory,
        ILogger<OccupancyMonitorService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger       = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("OccupancyMonitorService started");

        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the cycle, so the first evaluation runs one interval after
            // start. Cancellation during the delay throws OperationCanceledException, which is not
            // caught here and ends the loop.
            await Task.Delay(Interval, stoppingToken);

            try
            {
                await RunCycleAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "OccupancyMonitorService cycle error");
            }
        }
    }

    private async Task RunCycleAsync(CancellationToken ct)
    {
        // Each cycle gets its own scope and database context, because the hosted service outlives
        // any scoped service.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CloudDb>();

        var configs = await db.AutoPeakPricingConfigs
            .AsNoTracking()
            .Where(c => !c.IsDeleted)
            .ToListAsync(ct);

        if (configs.Count == 0) return;

        foreach (var config in configs)
        {
            // Errors are caught per gym, so one failing gym does not stop the remaining configs in
            // this cycle.
            try
            {
                await EvaluateGym(db, config, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "OccupancyMonitorService error for gym {GymId}", config.GymId);
            }
        }
    }

    private async Task EvaluateGym(CloudDb db, AutoPeakPricingConfig config, CancellationToken ct)
    {
        var windowStart = DateTime.UtcNow - SessionWindow;

        var checkIns = await db.CloudAttendanceLogs
            .Where(l => l.GymId == config.GymId
                     && l.Direction == "in"
                     && l.CreatedAt >= windowStart)
            .CountAsync(ct);

        var checkOuts = await db.CloudAttendanceLogs
            .Where(l => l.GymId == config.GymId
                     && l.Direction == "out"
                     && l.CreatedAt >= windowStart)
            .CountAsync(ct);

        // Occupancy is check-ins minus check-outs, floored at zero. For example, 30 ins and 12
        // outs give 18, while 5 ins and 8 outs give 0.
        var occupancy   = Math.Max(0, checkIns - checkOuts);
        // A disabled config never counts as over threshold, so any active override for it is
        // closed on the next cycle. With a threshold of 18, an occupancy of 18 already counts as
        // over.
        var overThreshold = config.IsEnabled && occupancy >= config.OccupancyThreshold;

        // The query is tracked, so the changes to the returned override below are saved by
        // SaveChangesAsync. Only the most recently activated active override is considered.
        var existingOverride = await db.PeakPricingOverrides
            .Where(o => o.GymId == config.GymId && o.IsActive && !o.IsDeleted)
            .OrderByDescending(o => o.ActivatedAt)
            .FirstOrDefaultAsync(ct);

        // An override is only added when none is active, so repeated cycles above threshold do not
        // stack rows.
        if (overThreshold && existingOverride is null)
        {
            // Activate peak override
            db.PeakPricingOverrides.Add(new PeakPricingOverride
            {
                GymId                  = config.GymId,
                IsActive               = true,
                OccupancyAtActivation  = occupancy,
                ThresholdSnapshot      = config.OccupancyThreshold,
                Multiplier             = config.PriceMultiplier,
                ActivatedAt            = DateTime.UtcNow,
            });
            await db.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Peak override ACTIVATED for gym {GymId}: occupancy={Occ} >= threshold={Thr}",
                config.GymId, occupancy, config.OccupancyThreshold);
        }
        else if (!overThreshold && existingOverride is not null)
        {
            // Deactivate peak override
            existingOverride.IsActive      = false;
            existingOverride.DeactivatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Peak override DEACTIVATED for gym {GymId}: occupancy={Occ} < threshold={Thr}",
                config.GymId, occupancy, config.OccupancyThreshold);
        }
    }
}
