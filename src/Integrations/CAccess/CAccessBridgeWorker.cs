/*
 * Runs a background loop that turns each gym member's memberships into a cAccess entitlement,
 * sends the changed ones through CAccessApiClient and then imports attendance. Each pass checks
 * cAccess health first, loads the configured gym's memberships and members, and decides whether
 * the gym is licensed. When a local desktop license exists, it caps validity at that license's
 * deadline. Per-member results go to CAccessBridgeState, and an in-memory snapshot map holds back
 * resends of unchanged state for six hours. Only a failure of the whole pass lengthens the next
 * delay.
 */
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace CloudServer.Integrations.CAccess;

public sealed class CAccessBridgeWorker : BackgroundService
{
    private static readonly TimeSpan RefreshPeriod = TimeSpan.FromHours(6);
    private readonly IServiceScopeFactory _scopes;
    private readonly CAccessApiClient _client;
    private readonly CAccessSettings _settings;
    private readonly CAccessBridgeState _state;
    private readonly ILogger<CAccessBridgeWorker> _logger;
    /// <summary>
    /// Holds the last snapshot and send time per member id in memory only, so after a restart the
    /// first pass resends every member.
    /// </summary>
    private readonly Dictionary<Guid, (string Snapshot, DateTime SentAt)> _sent = [];
    private int _consecutivePollFailures;
    /// <summary>
    /// Doubles the poll interval for each consecutive failed pass but never past max(900 s,
    /// PollSeconds). With PollSeconds 60, zero failures give 60 s and 3 give 480 s, while 4 would
    /// give 960 s and is capped at 900 s. With PollSeconds 1200 the cap is 1200, so failures never
    /// lengthen the delay.
    /// </summary>
    public TimeSpan NextPollDelay => TimeSpan.FromSeconds(Math.Min(Math.Max(900, _settings.PollSeconds), _settings.PollSeconds * Math.Pow(2, _consecutivePollFailures)));

    public CAccessBridgeWorker(IServiceScopeFactory scopes, CAccessApiClient client, CAccessSettings settings, CAccessBridgeState state, ILogger<CAccessBridgeWorker> logger)
    { _scopes = scopes; _client = client; _settings = settings; _state = state; _logger = logger; }
    /// <summary>
    /// Disposing the worker also disposes the API client and, through it, its HttpClient.
    /// </summary>
    public override void Dispose()
    {
        _client.Dispose();
        base.Dispose();
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_settings.Enabled) return;
        // The first pass waits 45 seconds after start.
        await _state.WaitForNext(TimeSpan.FromSeconds(45), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunOnce(stoppingToken);
            // Cancellation during the wait ends the loop without throwing.
            try { await _state.WaitForNext(NextPollDelay, stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }

    public async Task RunOnce(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        int synced = 0, failed = 0;
        string? lastError = null;
        bool pollFailed = false;
        try
        {
            // The health check runs before any database work, so a wrong account or site fails the
            // whole pass as a poll failure.
            await _client.CheckHealth(ct);
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<CloudDb>();
            var memberships = await db.TenantMemberships.AsNoTracking().Where(m => m.GymId == _settings.GymId).ToListAsync(ct);
            var members = await db.TenantMembers.AsNoTracking().Where(m => m.GymId == _settings.GymId).ToDictionaryAsync(m => m.Id, ct);
            var gymEnabled = _settings.Enabled && await TenantBranchAccessService.Licensed(db, _settings.GymId, now, ct);
            var desktop = scope.ServiceProvider.GetService<DesktopState>();
            var localLicense = desktop?.Status(now);
            // The gym counts as enabled only when the bridge is on, the tenant is licensed now
            // and, if desktop state is registered, its license allows writes.
            if (localLicense is not null) gymEnabled &= localLicense.CanWrite;
            // With no BranchId the permitted set is empty.
            var permitted = _settings.BranchId is null ? [] : await TenantBranchAccessService.AllowedMemberships(db, _settings.GymId, _settings.BranchId.Value, memberships, ct);
            foreach (var group in memberships.GroupBy(m => m.MemberId))
            {
                var entitlement = CAccessMembershipProjection.Project(group, members.GetValueOrDefault(group.Key), _settings.SiteCode, now, gymEnabled, permitted);
                if (entitlement is null) continue;
                if (localLicense is not null)
                {
                    // cAccess must not retain an independent grant after the installed branch lease lapsed.
                    var verifyBy = localLicense.VerifyBy ?? localLicense.TrialEndsAt;
                    if (localLicense.LicenseEndsAt is { } licenseEnd && licenseEnd < verifyBy) verifyBy = licenseEnd;
                    var bounded = entitlement.ValidUntil is { } membershipEnd && membershipEnd < verifyBy ? membershipEnd : verifyBy;
                    entitlement = entitlement with { ValidUntil = bounded, GraceUntil = bounded };
                }
                // Compare stable complete-state snapshot ignoring the provider event timestamp.
                var snapshot = JsonSerializer.Serialize(entitlement with { ProviderEventAt = DateTime.UnixEpoch });
                // A member is skipped only when the snapshot is identical, it was sent under six
                // hours ago and the state shows no error for the member. If any of these fails,
                // the member is sent again.
                if (_sent.TryGetValue(group.Key, out var sent) && sent.Snapshot == snapshot && now - sent.SentAt < RefreshPeriod && !_state.MemberHasError(group.Key)) continue;
                if (!_state.ShouldAttempt(group.Key, entitlement, now)) continue;
                try
                {
                    var disposition = await _client.Synchronize(entitlement, ct);
                    _sent[group.Key] = (snapshot, now);
                    // Both outcomes clear the member's error, but only Sent counts toward synced.
                    _state.RecordMember(group.Key, entitlement, now, null, null, disposition == CAccessSyncDisposition.VerifiedWithoutRemoteAccess);
                    if (disposition == CAccessSyncDisposition.Sent)
                        synced++;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Enrollment problems get their own status code so they are reported apart
                    // from other sync failures.
                    _state.RecordMember(group.Key, entitlement, now, ex.Message, ex is CAccessEnrollmentRequiredException ? "enrollment_required" : "sync_failed");
                    failed++; lastError = ex.Message;
                    // Log only tenant/member identifiers and exception identity, never authorization headers.
                    _logger.LogWarning(ex, "cAccess sync failed for member {MemberId}", group.Key);
                }
                // Waits 300 ms after every member that is attempted, whether it failed or not,
                // which paces calls to cAccess.
                await Task.Delay(300, ct);
            }
            // Attendance import runs only when the health check and the database reads succeeded.
            await new CAccessAttendanceImporter(_client, _settings, desktop).Import(db, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any exception outside the per-member catch, including one from the health check or
            // the attendance import, marks the whole poll as failed.
            pollFailed = true; failed++;
            // System.Net.Http exceptions can embed the complete request URI. Log only bounded metadata.
            lastError = ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
                ? "رفض cAccess اعتماد الربط؛ راجع صلاحية حساب الخدمة ورمز الربط"
                : ex.Message;
            _logger.LogWarning("cAccess bridge check failed ({ExceptionType}, HTTP {StatusCode}); retry will be delayed", ex.GetType().Name, (ex as HttpRequestException)?.StatusCode);
        }
        // The count is capped at 6, so the multiplier tops out at 64 before the NextPollDelay cap
        // applies, and one clean pass resets it to 0.
        _consecutivePollFailures = pollFailed ? Math.Min(6, _consecutivePollFailures + 1) : 0;
        _state.Record(now, synced, failed, lastError);
    }
}
