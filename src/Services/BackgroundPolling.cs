/*
 * Runs a polling callback in a loop: first it waits the initial delay, then it polls and waits
 * between passes until the stopping token is cancelled.
 */
using Microsoft.Extensions.Logging;

namespace CloudServer.Services;

public static class BackgroundPolling
{
    /// <summary>Runs one-at-a-time polling with bounded failure delay and no concurrent overlaps.</summary>
    public static async Task RunAsync(
        Func<CancellationToken, Task> poll,
        ILogger logger,
        string service,
        TimeSpan initialDelay,
        TimeSpan interval,
        TimeSpan failureDelay,
        CancellationToken stoppingToken,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The delay function can be supplied by the caller; Task.Delay is the default.
        delay ??= Task.Delay;
        try
        {
            await delay(initialDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // The wait is reset to the normal interval on each pass. With a 60s interval and a
                // 10s failure delay, a throw is followed by a 10s wait, and the next success
                // returns to 60s.
                var next = interval;
                try { await poll(stoppingToken); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // Only the exception's type name is logged, not its message or stack.
                    logger.LogWarning("{Service} polling failed ({ExceptionType}); retrying in {RetrySeconds}s",
                        service, ex.GetType().Name, failureDelay.TotalSeconds);
                    next = failureDelay;
                }
                await delay(next, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
