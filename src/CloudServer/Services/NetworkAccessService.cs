/*
 * Decides whether a member who presents a phone or email credential may enter a host gym. Missing
 * fields fail with 400, while business refusals come back through Deny as successful responses
 * with Allowed false. The checks run in this order: idempotent replay, member lookup, free home
 * entry, network pricing, an active day pass (logged, no charge), the daily visitor cap, then a
 * peak-aware price that is debited from the wallet before attendance is written. The request's
 * idempotency key is stored on both the attendance log and the wallet transaction, and a replayed
 * request uses it to rebuild the earlier answer. Rewards processing runs in the background after
 * the day-pass and network entries.
 */
using CloudServer.Data;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CloudServer.Services;

public class NetworkAccessService : INetworkAccessService
{
    private readonly CloudDb _db;
    private readonly IWalletService _wallet;
    private readonly ILogger<NetworkAccessService> _log;
    /// <summary>
    /// Used only by FireRewards: that background work gets its own scope so it never touches _db,
    /// since a DbContext is not safe for concurrent use.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public NetworkAccessService(
        CloudDb db,
        IWalletService wallet,
        ILogger<NetworkAccessService> log,
        IServiceScopeFactory scopeFactory)
    {
        _db = db;
        _wallet = wallet;
        _log = log;
        _scopeFactory = scopeFactory;
    }

    public async Task<ApiResponse<NetworkAccessResponse>> Decide(
        Guid? installationId,
        NetworkAccessRequest req,
        CancellationToken ct = default)
    {
        if (req.HostGymId == Guid.Empty)
            return ApiResponse<NetworkAccessResponse>.Fail("HostGymId is required", 400);
        if (string.IsNullOrWhiteSpace(req.CredentialValue))
            return ApiResponse<NetworkAccessResponse>.Fail("CredentialValue is required", 400);
        if (string.IsNullOrWhiteSpace(req.IdempotencyKey))
            return ApiResponse<NetworkAccessResponse>.Fail("IdempotencyKey is required", 400);

        // An attendance log with this key means an earlier call already allowed this entry.
        // Home-member entries write no log, so they are simply decided again.
        var priorAtt = await _db.CloudAttendanceLogs
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.IdempotencyKey == req.IdempotencyKey, ct);
        if (priorAtt is not null)
        {
            var priorMemberId = priorAtt.MemberId;
            // The key counts as the same request only if the gym matches and the credential still
            // resolves to the logged member. Credential type 1 means phone, 2 means email, and any
            // other type matches either. For example, the same key sent for another gym returns
            // idempotency_conflict.
            var sameRequest = priorAtt.GymId == req.HostGymId
                && await _db.CloudMembers
                    .AsNoTracking()
                    .Where(m => m.Id == priorMemberId)
                    .Where(m => req.CredentialType == 1 ? m.PhoneNumber == req.CredentialValue
                        : req.CredentialType == 2 ? m.Email == req.CredentialValue
                        : (m.PhoneNumber == req.CredentialValue || m.Email == req.CredentialValue))
                    .AnyAsync(ct);
            if (!sameRequest)
                return Deny("idempotency key already used for a different request", "idempotency_conflict");

            // Day-pass entries have no wallet transaction, so their replay reports 0 credits and a
            // null balance. HomeGymId is always null on replay.
            var priorTxn = await _db.WalletTransactions
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.IdempotencyKey == req.IdempotencyKey && t.MemberId == priorMemberId, ct);
            return ApiResponse<NetworkAccessResponse>.Success(new NetworkAccessResponse
            {
                Allowed = true,
                DecisionType = priorAtt.Source == "daypass" ? "daypass" : "network",
                Reason = "idempotent replay",
                MemberId = priorAtt.MemberId,
                HomeGymId = null,
                CreditsCharged = priorTxn?.Credits ?? 0,
                BalanceAfter = priorTxn?.BalanceAfter,
                WalletTransactionId = priorTxn?.Id
            }, "idempotent replay");
        }

        // A null Status counts as active. If several members match the credential, the query has
        // no ordering, so which one is returned is not fixed.
        var member = await _db.CloudMembers
            .AsNoTracking()
            .Where(m => m.Status == null || m.Status == "active")
            .Where(m => req.CredentialType == 1 ? m.PhoneNumber == req.CredentialValue
                : req.CredentialType == 2 ? m.Email == req.CredentialValue
                : (m.PhoneNumber == req.CredentialValue || m.Email == req.CredentialValue))
            .FirstOrDefaultAsync(ct);
        if (member is null)
            return Deny("member not found in cloud", "member_not_found");

        // Home members get in free, and no attendance log or rewards call is made on this path.
        if (member.GymId == req.HostGymId)
        {
            return ApiResponse<NetworkAccessResponse>.Success(new NetworkAccessResponse
            {
                Allowed = true,
                DecisionType = "home",
                Reason = "home member",
                MemberId = member.Id,
                MemberFullName = member.FullName,
                HomeGymId = member.GymId
            }, null);
        }

        var pricing = await _db.GymAccessPricings
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.GymId == req.HostGymId, ct);
        // A missing pricing row and network access turned off both give the same denial code.
        if (pricing is null || !pricing.AllowsNetworkAccess)
            return Deny("host gym is not on the cGym network", "network_not_allowed", member);

        var nowUtc = DateTime.UtcNow;

        // ValidFrom is inclusive and ValidUntil is exclusive. The latest-expiring pass wins. The
        // query is tracked, so the EntryCount change below is saved.
        var pass = await _db.DayPasses
            .Where(d => d.MemberId == member.Id
                     && d.GymId == req.HostGymId
                     && d.Status == DayPassStatus.Active
                     && d.ValidFromUtc <= nowUtc
                     && d.ValidUntilUtc > nowUtc)
            .OrderByDescending(d => d.ValidUntilUtc)
            .FirstOrDefaultAsync(ct);

        if (pass is not null)
        {
            // Providers that are not relational run without a transaction. The catch filter is
            // then false, so a DbUpdateException propagates.
            var supportsTxn = _db.Database.IsRelational();
            IDbContextTransaction? txn = supportsTxn
                ? await _db.Database.BeginTransactionAsync(ct)
                : null;
            try
            {
                try
                {
                    _db.CloudAttendanceLogs.Add(new CloudAttendanceLog
                    {
                        GymId = req.HostGymId,
                        InstallationId = installationId ?? Guid.Empty,
                        MemberId = member.Id,
                        At = nowUtc,
                        Direction = "in",
                        Source = "daypass",
                        IdempotencyKey = req.IdempotencyKey
                    });
                    pass.EntryCount += 1;
                    pass.LastUsedAt = nowUtc;
                    await _db.SaveChangesAsync(ct);
                    if (txn is not null) await txn.CommitAsync(ct);
                }
                catch (DbUpdateException) when (supportsTxn)
                {
                    // A concurrent request with the same key may have saved first. After rolling
                    // back, every tracked entry is detached so the context can query again. If a
                    // log with this key now exists, the entry counts as done; otherwise the
                    // exception is rethrown.
                    if (txn is not null) await txn.RollbackAsync(ct);
                    foreach (var entry in _db.ChangeTracker.Entries().ToList())
                        entry.State = EntityState.Detached;
                    var existing = await _db.CloudAttendanceLogs
                        .AsNoTracking()
                        .FirstOrDefaultAsync(a => a.IdempotencyKey == req.IdempotencyKey, ct);
                    if (existing is null) throw;
                }
                // Runs both when this call saved the entry and when a concurrent call did.
                FireRewards(member.Id, member.GymId);

                return ApiResponse<NetworkAccessResponse>.Success(new NetworkAccessResponse
                {
                    Allowed = true,
                    DecisionType = "daypass",
                    Reason = "active day pass",
                    MemberId = member.Id,
                    MemberFullName = member.FullName,
                    HomeGymId = member.GymId,
                    DayPassId = pass.Id,
                    DayPassValidUntilUtc = pass.ValidUntilUtc,
                    CreditsCharged = 0
                }, null);
            }
            finally
            {
                if (txn is not null) await txn.DisposeAsync();
            }
        }

        // The cap applies only when it is set and positive. It counts distinct members charged for
        // network access here in the last 24 hours, a rolling window. The current member is not
        // excluded: with cap 2 and members A and B already charged, A is denied too.
        if (pricing.MaxNetworkVisitorsPerDay is int cap && cap > 0)
        {
            var since = nowUtc.AddDays(-1);
            var distinctVisitorsToday = await _db.WalletTransactions
                .Where(t => t.GymId == req.HostGymId
                         && t.Type == WalletTxnType.NetworkAccess
                         && t.CreatedAt >= since)
                .Select(t => t.MemberId)
                .Distinct()
                .CountAsync(ct);
            if (distinctVisitorsToday >= cap)
                return Deny("daily visitor cap reached at host gym", "visitor_cap", member);
        }

        var price = ComputePrice(pricing, nowUtc);
        // A zero or negative price denies entry rather than making it free.
        if (price <= 0)
            return Deny("invalid pricing at host gym", "invalid_pricing", member);

        // The debit carries the request's idempotency key, which the replay branch uses to find
        // this transaction.
        var debit = await _wallet.ApplyTransaction(
            memberId: member.Id,
            homeGymId: member.GymId,
            type: WalletTxnType.NetworkAccess,
            direction: WalletTxnDirection.Debit,
            credits: price,
            idempotencyKey: req.IdempotencyKey,
            gymId: req.HostGymId,
            reference: $"netaccess:{installationId}:{req.HostGymId}",
            noteAr: "دخول شبكة cGym",
            noteEn: "cGym network entry",
            ct: ct);

        if (!debit.IsSuccess)
        {
            // A 402 from the wallet maps to insufficient_credits, and any other failure maps to
            // wallet_error.
            var code = debit.StatusCode == 402 ? "insufficient_credits" : "wallet_error";
            return Deny(debit.Message ?? "wallet debit failed", code, member);
        }

        // Written only after a successful debit. WriteAttendance logs its own failures instead of
        // throwing, so the entry stays granted and charged even if no log row is saved.
        await WriteAttendance(member.Id, req.HostGymId, installationId, "network", req.IdempotencyKey, ct);
        FireRewards(member.Id, member.GymId);

        return ApiResponse<NetworkAccessResponse>.Success(new NetworkAccessResponse
        {
            Allowed = true,
            DecisionType = "network",
            Reason = "network access granted",
            MemberId = member.Id,
            MemberFullName = member.FullName,
            HomeGymId = member.GymId,
            CreditsCharged = price,
            BalanceAfter = debit.Data!.BalanceAfter,
            WalletTransactionId = debit.Data!.Id
        }, null);
    }

    /// <summary>
    /// Stamps its own DateTime.UtcNow, not the time Decide captured.
    /// </summary>
    private async Task WriteAttendance(
        Guid memberId,
        Guid hostGymId,
        Guid? installationId,
        string source,
        string idempotencyKey,
        CancellationToken ct)
    {
        try
        {
            _db.CloudAttendanceLogs.Add(new CloudAttendanceLog
            {
                GymId = hostGymId,
                InstallationId = installationId ?? Guid.Empty,
                MemberId = memberId,
                At = DateTime.UtcNow,
                Direction = "in",
                Source = source,
                IdempotencyKey = idempotencyKey
            });
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "NetworkAccessService: failed to write CloudAttendanceLog for member {MemberId} at gym {GymId}", memberId, hostGymId);
        }
    }

    private void FireRewards(Guid memberId, Guid homeGymId)
    {
        // Not awaited and given no cancellation token, so rewards never delay or fail the access
        // response, and their errors only reach the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                var rewards = scope.ServiceProvider.GetRequiredService<IRewardsService>();
                await rewards.ProcessFirstVisitReferralsAsync(memberId, homeGymId);
                await rewards.EvaluateAchievementsAsync(memberId, homeGymId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "FireRewards failed for member {MemberId}", memberId);
            }
        });
    }

    private static long ComputePrice(CloudGymAccessPricing pricing, DateTime nowUtc)
    {
        // The peak price applies only when it is positive, both window bounds parse, and
        // IsPeakTime puts now inside the window in the gym's timezone. For example, peak 15 with
        // "17:00"–"21:00" at a local 18:30 gives 15, while an empty PeakEndLocal always gives
        // CreditsPerEntry.
        if (pricing.PeakCreditsPerEntry is long peakPrice
            && peakPrice > 0
            && TryParseHm(pricing.PeakStartLocal, out _)
            && TryParseHm(pricing.PeakEndLocal, out _))
        {
            var inPeak = CreditEngineService.IsPeakTime(nowUtc, pricing.PeakStartLocal!, pricing.PeakEndLocal!, pricing.Timezone);
            if (inPeak) return peakPrice;
        }
        return pricing.CreditsPerEntry;
    }

    private static bool TryParseHm(string? s, out TimeSpan ts)
    {
        // Callers discard the parsed value and use only the success flag.
        ts = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        return TimeSpan.TryParse(s, out ts);
    }

    /// <summary>
    /// Reason joins code and text, e.g. "visitor_cap: daily visitor cap reached at host gym".
    /// Member fields stay null when no member was resolved.
    /// </summary>
    private static ApiResponse<NetworkAccessResponse> Deny(string reason, string code, CloudMember? m = null) =>
        ApiResponse<NetworkAccessResponse>.Success(new NetworkAccessResponse
        {
            Allowed = false,
            DecisionType = "deny",
            Reason = code + ": " + reason,
            MemberId = m?.Id,
            MemberFullName = m?.FullName,
            HomeGymId = m?.GymId
        }, null);
}
