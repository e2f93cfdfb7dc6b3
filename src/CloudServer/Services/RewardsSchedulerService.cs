using Microsoft.Extensions.Hosting;

namespace CloudServer.Services;

/// <summary>
/// Runs the member rewards jobs once a day, the first pass a minute after the start: challenge progress and the
/// rewards of ended challenges, last week's activity rewards, and the monthly leaderboard prizes (which check the date).
/// </summary>
public sealed class RewardsSchedulerService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromDays(1);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RewardsSchedulerService> _logger;

    public RewardsSchedulerService(IServiceScopeFactory scopeFactory, ILogger<RewardsSchedulerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RunCycleAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "RewardsSchedulerService cycle error"); }
            await Task.Delay(Interval, stoppingToken);
        }
    }

    private async Task RunCycleAsync(CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var rewards = scope.ServiceProvider.GetRequiredService<IRewardsService>();
        await rewards.RunDailyChallengeEvaluationAsync(ct);
        await rewards.RunWeeklyActivityRewardsAsync(ct);
        await rewards.RunMonthlyLeaderboardRewardsAsync(ct);
    }
}
