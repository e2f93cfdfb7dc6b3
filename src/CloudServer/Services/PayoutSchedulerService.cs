/*
 * Runs as a hosted background loop that wakes hourly and, only on a UTC 1st of the month, totals
 * the previous month's debit wallet transactions of the NetworkAccess and DayPass types per gym.
 * Each total is split into host and commission shares using the gym's pricing percentage, and the
 * results are saved as pending payout rows. Any existing payout row for the period stops the run,
 * so the repeated checks during that day create rows only once.
 */
using CloudServer.Data;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>
/// Background service that runs once per hour and checks whether it is time to
/// compute the previous month's host payouts. Payouts are created for any debit
/// charge transaction (type=Charge, direction=Debit, GymId != null) recorded
/// in the previous calendar month.
///
/// Fires on the 1st of each month. Idempotent — skips if payouts for the period
/// already exist.
/// </summary>
public sealed class PayoutSchedulerService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PayoutSchedulerService> _logger;

    public PayoutSchedulerService(
        IServiceScopeFactory scopeFactory,
        ILogger<PayoutSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PayoutSchedulerService started");

        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the first check, so nothing runs until an hour after start.
            // Cancellation here throws outside the try and ends the loop.
            await Task.Delay(CheckInterval, stoppingToken);

            try
            {
                // The filter lets cancellation during computation propagate and stop the service.
                // Any other error is logged and retried on the next hourly tick.
                await TryComputeMonthlyPayoutsAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "PayoutSchedulerService error during payout computation");
            }
        }
    }

    private async Task TryComputeMonthlyPayoutsAsync(CancellationToken ct)
    {
        var utcNow = DateTime.UtcNow;

        // Only run on the 1st of the month
        if (utcNow.Day != 1)
            return;

        // If now falls on the 1st of month M, the window is the half-open range from the 1st of
        // M−1 up to the 1st of M. For January, AddMonths(-1) rolls back to December of the prior
        // year.
        var prevMonthEnd   = new DateTime(utcNow.Year, utcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var prevMonthStart = prevMonthEnd.AddMonths(-1);

        // A new scope is created per run because the database context is scoped while the hosted
        // service lives for the whole app.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<CloudDb>();

        // Matching on PeriodStart alone means any single saved row for the month marks the whole
        // period as done.
        var alreadyComputed = await db.GymPayouts
            .AsNoTracking()
            .AnyAsync(p => p.PeriodStart == prevMonthStart, ct);

        if (alreadyComputed)
        {
            _logger.LogDebug(
                "PayoutSchedulerService: payouts for {Period} already exist — skipping",
                prevMonthStart.ToString("yyyy-MM"));
            return;
        }

        _logger.LogInformation(
            "PayoutSchedulerService: computing payouts for {Period}",
            prevMonthStart.ToString("yyyy-MM"));

        // Aggregate debit credits by gym for the previous month
        var gymCreditTotals = await db.WalletTransactions
            .AsNoTracking()
            .Where(t =>
                t.GymId != null &&
                (t.Type == WalletTxnType.NetworkAccess || t.Type == WalletTxnType.DayPass) &&
                t.Direction == WalletTxnDirection.Debit &&
                t.CreatedAt >= prevMonthStart &&
                t.CreatedAt < prevMonthEnd)
            .GroupBy(t => t.GymId!.Value)
            .Select(g => new
            {
                GymId   = g.Key,
                Credits = g.Sum(t => (long)t.Credits),
                Entries = g.Count()
            })
            .ToListAsync(ct);

        // Nothing is written here, so every later hourly check on the same day runs this query
        // again.
        if (gymCreditTotals.Count == 0)
        {
            _logger.LogInformation(
                "PayoutSchedulerService: no debit transactions for {Period}",
                prevMonthStart.ToString("yyyy-MM"));
            return;
        }

        // Load current payout percentages for gyms
        var pricings = await db.GymAccessPricings
            .AsNoTracking()
            .Select(p => new { p.GymId, p.HostPayoutPercent })
            .ToListAsync(ct);

        // Two pricing rows with the same GymId make ToDictionary throw, and the loop logs that as
        // an error.
        var pricingMap = pricings.ToDictionary(p => p.GymId, p => p.HostPayoutPercent);

        var rows = new List<GymPayout>();
        foreach (var gym in gymCreditTotals)
        {
            // Gyms without a pricing row get 80 percent. For example, 1,003 credits at 80 gives
            // 802.4, which rounds to 802 net and leaves 201 commission. Midpoints round to even,
            // so 5 credits at 50 gives 2.
            var hostPercent = pricingMap.GetValueOrDefault(gym.GymId, 80);
            var netCredits = (long)Math.Round(gym.Credits * hostPercent / 100.0);
            var commissionCredits = gym.Credits - netCredits;

            rows.Add(new GymPayout
            {
                GymId               = gym.GymId,
                PeriodStart         = prevMonthStart,
                PeriodEnd           = prevMonthEnd,
                CreditsConsumed     = gym.Credits,
                EntryCount          = gym.Entries,
                HostPayoutPercent   = hostPercent,
                GrossCredits        = gym.Credits,
                CommissionCredits   = commissionCredits,
                NetCredits          = netCredits,
                Status              = PayoutStatus.Pending
            });
        }

        // All rows are inserted in one SaveChanges call.
        db.GymPayouts.AddRange(rows);
        await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "PayoutSchedulerService: created {Count} payout row(s) for {Period}",
            rows.Count, prevMonthStart.ToString("yyyy-MM"));
    }
}
