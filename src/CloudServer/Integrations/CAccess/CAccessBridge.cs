/*
 * Holds the settings for a cAccess bridge and the shared, lock-guarded state of its sync runs:
 * each member's latest attempt with an exponential backoff, totals for the run, and a one-slot
 * retry signal. A caller reports each member's outcome through RecordMember, asks ShouldAttempt
 * before trying a failed member again, and reports run totals through Record. RequestRetry
 * releases the semaphore that TakeRetry or WaitForNext consume, so a manual retry can end a poll
 * delay early. Both snapshot methods return anonymous objects with snake_case fields for
 * reporting.
 */
namespace CloudServer.Integrations.CAccess;

public sealed class CAccessSettings
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public string Token { get; set; } = "";
    public Guid GymId { get; set; }
    public Guid? BranchId { get; set; }
    public string SiteCode { get; set; } = "";
    public int PollSeconds { get; set; } = 60;
}

public sealed class CAccessBridgeState
{
    private DateTime? _lastRunAt;
    private DateTime? _lastSuccessAt;
    private int _synced;
    private int _failed;
    private string? _lastError;
    private DateTime? _retryRequestedAt;
    private readonly object _lock = new();
    /// <summary>
    /// Maximum count 1, so several retry requests collapse into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _retry = new(0, 1);
    private readonly Dictionary<Guid, MemberSync> _members = new();

    private sealed record MemberSync(DateTime Attempt, DateTime? Success, string? Fingerprint, string? Error,
        string AttemptFingerprint, int Failures, DateTime? NextAttempt, string? ErrorCode, bool RemoteAccessAbsent);

    /// <summary>
    /// Compares the content of an entitlement only; ProviderEventAt and ProviderRevision are left
    /// out, so the same access with a newer event time produces the same fingerprint.
    /// </summary>
    private static string Fingerprint(CAccessEntitlement e) =>
        $"{e.Status}|{e.ValidFrom:o}|{e.ValidUntil:o}|{string.Join(",", e.AllowedSiteCodes)}";

    public bool RequestRetry()
    {
        lock (_lock)
        {
            // Requests made within 30 seconds of the last accepted one return false and release
            // nothing.
            if (_retryRequestedAt is { } requested && requested > DateTime.UtcNow.AddSeconds(-30))
                return false;
            _retryRequestedAt = DateTime.UtcNow;
            // The count check is needed because releasing a full semaphore with maximum 1 throws.
            if (_retry.CurrentCount == 0) _retry.Release();
            return true;
        }
    }
    public bool TakeRetry() => _retry.Wait(0);
    public Task<bool> WaitForNext(TimeSpan delay, CancellationToken ct) => _retry.WaitAsync(delay, ct);
    public void RecordMember(Guid id, CAccessEntitlement e, DateTime at, string? error, string? errorCode = null, bool remoteAccessAbsent = false)
    {
        lock (_lock)
        {
            _members.TryGetValue(id, out var previous);
            var fp = Fingerprint(e);
            // Backoff is a function of VALVOVIO HANDLER attempts for the same entitlement.
            // Unrelated members/store operations and this member's sync passes must not
            // inflate its next_attempt, or every sync pass advances the member's backoff.
            var failures = error is null ? 0
                : previous?.AttemptFingerprint == fp ? (previous?.Failures ?? 0) + 1 : 1;
            // The delay doubles from 60 seconds and is capped at 900. For example, failures 1, 2,
            // 3 and 4 give 60, 120, 240 and 480 seconds, and 5 or more gives min(900, 960) = 900.
            // A failure keeps the earlier success time and the last successful fingerprint. A
            // remote-absent result does not count as a success time.
            _members[id] = new(at, error is null && !remoteAccessAbsent ? at : previous?.Success,
                error is null ? fp : previous?.Fingerprint, error, fp, failures,
                error is null ? null : at.AddSeconds(Math.Min(900, 60 * Math.Pow(2, Math.Min(failures - 1, 4)))),
                error is null ? null : errorCode, error is null && remoteAccessAbsent);
        }
    }
    public bool ShouldAttempt(Guid id, CAccessEntitlement entitlement, DateTime now)
    {
        lock (_lock)
        {
            if (!_members.TryGetValue(id, out var p) || p.Error is null)
                return true;
            // Retries when the backoff has passed, when the entitlement has changed since the
            // failed attempt, or when a retry was requested after that attempt. If no retry was
            // ever requested, the null comparison is false.
            return p.NextAttempt <= now || p.AttemptFingerprint != Fingerprint(entitlement)
                || _retryRequestedAt > p.Attempt;
        }
    }
    public bool MemberHasError(Guid id)
    {
        lock (_lock) return _members.TryGetValue(id, out var p) && p.Error is not null;
    }
    public object MemberSnapshot(Guid id, CAccessEntitlement? e)
    {
        lock (_lock)
        {
            _members.TryGetValue(id, out var m);
            // Aligned only when the last attempt succeeded for exactly this entitlement. A null
            // entitlement or a stored error makes both flags false.
            var aligned = m is not null && e is not null && m.Error is null && m.Fingerprint == Fingerprint(e);
            return new
            {
                last_sync_attempt = m?.Attempt,
                last_successful_sync = m?.Success,
                last_error = m?.Error,
                last_error_code = m?.ErrorCode,
                next_retry = m?.NextAttempt,
                in_sync = aligned && !m!.RemoteAccessAbsent,
                remote_access_absent = aligned && m!.RemoteAccessAbsent
            };
        }
    }
    public object Snapshot(CAccessSettings settings)
    {
        lock (_lock) return new
        {
            enabled = settings.Enabled,
            gym_id = settings.Enabled ? settings.GymId : (Guid?)null,
            site_code = settings.Enabled ? settings.SiteCode : null,
            branch_id = settings.BranchId,
            last_run_at = _lastRunAt,
            last_success_at = _lastSuccessAt,
            members_synced = _synced,
            members_failed = _failed,
            members_pending_enrollment = _members.Values.Count(x => x.ErrorCode == "enrollment_required"),
            members_remote_access_absent = _members.Values.Count(x => x.RemoteAccessAbsent && x.Error is null),
            last_error = _lastError,
            retry_requested_at = _retryRequestedAt,
            poll_seconds = settings.PollSeconds
        };
    }
    public void Record(DateTime at, int synced, int failed, string? error)
    {
        lock (_lock)
        {
            _lastRunAt = at;
            _synced = synced;
            // Keeps the reported failures at no fewer than the members currently in error, even
            // when the run itself counted fewer.
            _failed = Math.Max(failed, _members.Values.Count(x => x.Error is not null));
            _lastError = error;
            // The success time advances only on a run with no failures and no error.
            if (_failed == 0 && error is null) _lastSuccessAt = at;
        }
    }
}
