/*
 * Polls through BackgroundPolling, collecting the gyms that have at least one active, undeleted
 * recurring expense due by today. Each such gym is handed to RecurringExpenseService.Generate, and
 * a line is logged when it generates any expenses.
 */
using CloudServer.Data;
using CloudServer.Desktop;

namespace CloudServer.Services;

/// <summary>Hourly catch-up of every gym's due recurring expenses through <see cref="RecurringExpenseService"/>.</summary>
public sealed class RecurringExpenseWorker(IServiceScopeFactory scopes, ILogger<RecurringExpenseWorker> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => BackgroundPolling.RunAsync(async ct =>
    {
        await using var scope = scopes.CreateAsyncScope();
        var desktop = scope.ServiceProvider.GetService<DesktopState>();
        // When a DesktopState is registered and reports it cannot write, the whole pass is
        // skipped; with no DesktopState the pass runs.
        if (desktop is not null && !desktop.Status(DateTime.UtcNow).CanWrite) return;
        var db = scope.ServiceProvider.GetRequiredService<CloudDb>();
        var today = DateTime.UtcNow.Date;
        // Query filters are bypassed so every gym is seen. Distinct leaves one entry per gym, and
        // OrderBy fixes the order in which gyms are processed.
        var gyms = await db.TenantRecurringExpenses.IgnoreQueryFilters()
            .Where(r => r.IsActive && !r.IsDeleted && r.NextDueAt <= today)
            .Select(r => r.GymId).Distinct().OrderBy(g => g).ToListAsync(ct);
        var service = scope.ServiceProvider.GetRequiredService<RecurringExpenseService>();
        foreach (var gym in gyms)
        {
            // Gyms are generated one after another, and no exception is caught here. A throw stops
            // the remaining gyms for this pass.
            var result = await service.Generate(gym, null, ct);
            if (result.Generated > 0) log.LogInformation("Generated {Count} recurring expenses for gym {Gym}", result.Generated, gym);
        }
    }, log, nameof(RecurringExpenseWorker), TimeSpan.FromSeconds(20), TimeSpan.FromHours(1), TimeSpan.FromMinutes(5), stoppingToken);
}
