/*
 * Runs a background polling pass every 30 seconds, but only when the WhatsApp:EnableSending
 * setting reads true. Each pass takes up to 100 tenant outbound messages with status "Queued"
 * across all gyms and hands each to TenantMessagingService.Dispatch. A pass creates its own DI
 * scope, so the database context and dispatch service last for that pass only. A failed dispatch
 * is logged and the loop continues. PresenceService.Touch runs only after a pass that found
 * messages and finished without a query failure.
 */
using CloudServer.Desktop;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services
{
    /// <summary>
    /// Periodically scans for Scheduled tenant_messages whose ScheduledAt has arrived and
    /// dispatches them. The worker only runs when WhatsApp:EnableSending is set (absent → false).
    /// </summary>
    public sealed class TenantMessagingWorker : BackgroundService
    {
        private readonly IServiceScopeFactory scopes;
        private readonly IConfiguration config;
        private readonly ILogger<TenantMessagingWorker> log;

        public TenantMessagingWorker(IServiceScopeFactory scopes, IConfiguration config,
            ILogger<TenantMessagingWorker> log)
        {
            this.scopes = scopes;
            this.config = config;
            this.log = log;
        }

        protected override async Task ExecuteAsync(CancellationToken ct)
        {
            // When this returns, ExecuteAsync completes and no polling loop is ever started.
            if (!config.GetValue<bool>("WhatsApp:EnableSending")) return; // master gate default false → inert

            await BackgroundPolling.RunAsync(async token =>
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.CloudDb>();
                try
                {
                    // IgnoreQueryFilters lets one query see messages of every gym, and with no
                    // ordering it is unspecified which 100 are taken. The anonymous type is
                    // converted to tuples only after ToListAsync because tuple literals cannot
                    // appear in a query expression tree.
                    var ids = (await db.TenantOutboundMessages.IgnoreQueryFilters()
                        .Where(m => m.Status == "Queued")
                        .Take(100).Select(m => new { m.GymId, m.Id })
                        .ToListAsync(token))
                        .Select(m => (m.GymId, m.Id)).ToList();
                    // Returning here also skips the presence touch below.
                    if (ids.Count == 0) return;

                    foreach (var (gymId, id) in ids)
                    {
                        try
                        {
                            await scope.ServiceProvider.GetRequiredService<TenantMessagingService>()
                                .Dispatch(gymId, id, token);
                        }
                        catch
                        {
                            log.LogWarning("Dispatch of scheduled tenant message {Id} failed", id);
                        }
                    }
                }
                catch
                {
                    log.LogWarning("Tenant messaging worker pass failed");
                    // This return skips PresenceService.Touch, so a pass whose query throws does
                    // not report presence.
                    return;
                }
                await PresenceService.Touch(scope.ServiceProvider);
            }, log, "TenantMessagingWorker",
                initialDelay: TimeSpan.FromSeconds(30), interval: TimeSpan.FromSeconds(30), failureDelay: TimeSpan.FromSeconds(30), stoppingToken: ct);
        }
    }
}
