/*
 * Runs the cloud side of device licensing and data sync for installations. An activation code
 * becomes an installation with a signed license token, and validation checks that token, records a
 * heartbeat and updates reported devices. The sync endpoints take pushed rows and serve queued
 * changes back. All methods share one CloudDb context and mostly stage changes, then commit with
 * one SaveChangesAsync at the end; RecordFailure and the raw member insert in Push write at once
 * instead. Only a token's SHA-256 hash is stored, so token lookups rehash the presented token.
 * Pull endpoints page through SyncQueueItems using EnqueuedAt as an exclusive cursor.
 */
using System.Data;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CloudServer.Services;

public partial class DeviceService : IDeviceService
{
    private readonly CloudDb _db;
    private readonly LicenseSigner _signer;
    /// <summary>
    /// Used only by the background reward task, which needs its own scope and DbContext because the
    /// request's context may be disposed before the task runs.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DeviceService> _log;
    /// <summary>
    /// Maximum activation attempts per caller IP within the last hour; compared with &gt;= so the
    /// attempt that would reach the limit is refused.
    /// </summary>
    private readonly int _ipLimitPerHour;
    /// <summary>
    /// Maximum activation attempts mentioning one code within the last hour, checked the same way
    /// as the IP limit.
    /// </summary>
    private readonly int _codeLimitPerHour;

    public DeviceService(CloudDb db, LicenseSigner signer, IConfiguration cfg, IServiceScopeFactory scopeFactory, ILogger<DeviceService> log)
    {
        _db = db; _signer = signer;
        _scopeFactory = scopeFactory;
        _log = log;
        // Falls back to 20 when the setting is missing, not an integer, zero or negative; for
        // example "0" or "abc" both give 20.
        _ipLimitPerHour = int.TryParse(cfg["RateLimit:ActivationPerIpPerHour"], out var v1) && v1 > 0 ? v1 : 20;
        // Same fallback rule as the IP limit, with 10 as the default.
        _codeLimitPerHour = int.TryParse(cfg["RateLimit:ActivationPerCodePerHour"], out var v2) && v2 > 0 ? v2 : 10;
    }

    /// <summary>
    /// Exposes the signer's public key in PEM and JWK form so clients can verify issued tokens on
    /// their own; the algorithm label is fixed to RS256.
    /// </summary>
    public PublicKeyDto PublicKey() => new()
    {
        Algorithm = "RS256",
        PublicKeyPem = _signer.PublicKeyPem,
        Jwk = _signer.PublicKeyJwk
    };

    /// <summary>
    /// Turns an activation code into an active installation and returns a freshly signed license
    /// token. Checks run in order (required fields, IP limit, code limit, code state, gym state,
    /// plan cap) and each rejection records an activate.failed event before returning. On success
    /// the installation, code usage, token hash and an activated event are saved together in one
    /// SaveChangesAsync.
    /// </summary>
    public async Task<ApiResponse<DeviceActivateResponse>> Activate(DeviceActivateRequest req, string? ip)
    {
        if (string.IsNullOrWhiteSpace(req.ActivationCode) || string.IsNullOrWhiteSpace(req.MachineFingerprintHash))
            return ApiResponse<DeviceActivateResponse>.Fail("activationCode and machineFingerprintHash are required", 400);

        // One cutoff shared by both rate-limit queries so they count the same window.
        var oneHourAgo = DateTime.UtcNow.AddHours(-1);

        if (!string.IsNullOrWhiteSpace(ip))
        {
            // Successful activations log EventType "activated", which lacks the dot, so only
            // activate.* failure events count here. A refused attempt is itself logged with "ip="
            // in its detail, so blocked callers keep adding to the count while they retry.
            var ipCount = await _db.LicenseEvents.CountAsync(
                e => e.OccurredAt >= oneHourAgo
                  && e.EventType.StartsWith("activate.")
                  && e.Detail != null
                  && e.Detail.Contains("ip=" + ip));
            // Example: with the default limit of 20, the 21st attempt finds 20 matching events and
            // gets 429.
            if (ipCount >= _ipLimitPerHour)
            {
                await RecordFailure(null, null, $"rate_limited_ip ip={ip}");
                return ApiResponse<DeviceActivateResponse>.Fail("Too many activation attempts from this address", 429);
            }
        }

        // Per-code brute-force guard (counted by failure events tied to code)
        var codeCount = await _db.LicenseEvents.CountAsync(
            e => e.OccurredAt >= oneHourAgo
              && e.EventType.StartsWith("activate.")
              && e.Detail != null
              && e.Detail.Contains("code=" + req.ActivationCode));
        if (codeCount >= _codeLimitPerHour)
        {
            await RecordFailure(null, null, $"rate_limited_code code={req.ActivationCode} ip={ip}");
            return ApiResponse<DeviceActivateResponse>.Fail("Too many activation attempts for this code", 429);
        }

        // Appended to later failure details so code-state failures count toward both the per-code
        // and the per-IP limits.
        var ipDetail = "code=" + req.ActivationCode + "; ip=" + ip;

        var code = await _db.ActivationCodes.FirstOrDefaultAsync(c => c.Code == req.ActivationCode);
        // A missing code and a revoked code give the same reply and have no gym to attach to the
        // event.
        if (code is null || code.IsRevoked)
        {
            await RecordFailure(null, null, "code_invalid_or_revoked; " + ipDetail);
            return ApiResponse<DeviceActivateResponse>.Fail("Invalid or revoked activation code", 400);
        }
        // A null ExpiresAt means the code never expires.
        if (code.ExpiresAt != null && code.ExpiresAt < DateTime.UtcNow)
        {
            await RecordFailure(null, code.GymId, "code_expired; " + ipDetail);
            return ApiResponse<DeviceActivateResponse>.Fail("Activation code expired", 400);
        }
        // A used code can be reused only when AllowRebind is set; in that case the existing
        // installation is reactivated further down instead of a new one being created.
        if (code.UsedByInstallationId != null && !code.AllowRebind)
        {
            await RecordFailure(null, code.GymId, "code_already_used; " + ipDetail);
            return ApiResponse<DeviceActivateResponse>.Fail("Activation code already used", 400);
        }

        // ActivePlan is loaded here because the cap check, token claims and response limits all
        // read it.
        var gym = await _db.Gyms.Include(g => g.ActivePlan).FirstOrDefaultAsync(g => g.Id == code.GymId);
        if (gym is null || !gym.IsActive)
        {
            await RecordFailure(null, code.GymId, "gym_inactive; " + ipDetail);
            return ApiResponse<DeviceActivateResponse>.Fail("Gym not active", 403);
        }

        // enforce installation cap
        if (gym.ActivePlan is not null)
        {
            // Counts only Active installations, so suspended or revoked ones free a slot.
            var current = await _db.Installations.CountAsync(i => i.GymId == gym.Id && i.Status == InstallationStatus.Active);
            // Rebind skips the cap because it reuses an existing row and adds no installation.
            // Example: MaxInstallations 3 with 3 active gives 403. The detail has no code= or ip=,
            // so this failure does not count toward either rate limit.
            if (!code.AllowRebind && current >= gym.ActivePlan.MaxInstallations)
            {
                await RecordFailure(null, gym.Id, "max_installations_exceeded");
                return ApiResponse<DeviceActivateResponse>.Fail("Installation limit reached for plan", 403);
            }
        }

        // Picks the gym's active subscription with the latest end date to decide how long the
        // installation and token stay valid.
        var sub = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.GymId == gym.Id && s.Status == SubscriptionStatus.Active)
            .OrderByDescending(s => s.EndsAt)
            .FirstOrDefaultAsync();

        // Without an active subscription the installation still gets 30 days from now.
        var subscriptionEnd = sub?.EndsAt ?? DateTime.UtcNow.AddDays(30);

        Installation install;
        // Rebind case: reuse installation row instead of creating a new one
        if (code.UsedByInstallationId != null && code.AllowRebind)
        {
            // FirstAsync throws if the previously bound installation row no longer exists.
            install = await _db.Installations.FirstAsync(i => i.Id == code.UsedByInstallationId.Value);
            install.MachineFingerprintHash = req.MachineFingerprintHash;
            install.AppVersion = req.AppVersion;
            install.OsInfo = req.OsInfo;
            install.Hostname = req.Hostname;
            // Label and branch keep their old values when the request omits them, while the device
            // details are always overwritten.
            install.Label = req.Label ?? install.Label;
            install.BranchId = req.BranchId ?? install.BranchId;
            install.PlanId = gym.ActivePlanId;
            install.ExpiresAt = subscriptionEnd;
            // Reactivates a suspended or revoked installation and clears any suspension reason.
            install.Status = InstallationStatus.Active;
            install.SuspensionReason = null;
            install.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // A new installation takes its branch from the request first and from the activation
            // code second.
            install = new Installation
            {
                GymId = gym.Id,
                BranchId = req.BranchId ?? code.BranchId,
                PlanId = gym.ActivePlanId,
                MachineFingerprintHash = req.MachineFingerprintHash,
                AppVersion = req.AppVersion,
                OsInfo = req.OsInfo,
                Hostname = req.Hostname,
                Label = req.Label,
                ExpiresAt = subscriptionEnd,
                Status = InstallationStatus.Active
            };
            _db.Installations.Add(install);
            // Binds the code to this installation so later uses are refused unless AllowRebind is
            // set.
            code.UsedByInstallationId = install.Id;
        }
        // Usage time and IP are refreshed on every successful activation, including rebinds.
        code.UsedAt = DateTime.UtcNow;
        code.UsedFromIp = ip;

        // The token's exp claim comes from install.ExpiresAt, so it must be set before this call.
        var (token, tokenHash) = IssueToken(install, gym.ActivePlan);
        // Only the hash is stored; the raw token is returned once in the response.
        _db.LicenseTokens.Add(new LicenseToken { InstallationId = install.Id, TokenHash = tokenHash, ExpiresAt = install.ExpiresAt });
        _db.LicenseEvents.Add(new LicenseEvent
        {
            InstallationId = install.Id,
            GymId = gym.Id,
            EventType = "activated",
            Detail = "ip=" + ip + "; fp=" + Trunc(req.MachineFingerprintHash)
        });
        // Single commit for the installation, code usage, token row and event, so none of them are
        // saved alone.
        await _db.SaveChangesAsync();

        var (limits, flags) = ResolvePlan(gym.ActivePlan);
        return ApiResponse<DeviceActivateResponse>.Success(new DeviceActivateResponse
        {
            InstallationId = install.Id,
            GymId = gym.Id,
            PlanId = gym.ActivePlanId,
            PlanCode = gym.ActivePlan?.Code,
            LicenseToken = token,
            IssuedAt = DateTime.UtcNow,
            ExpiresAt = install.ExpiresAt,
            FeatureFlags = flags,
            Limits = limits
        }, "Activated");
    }

    /// <summary>
    /// Checks a presented license token and reports whether the installation may run, while
    /// recording a heartbeat, device states, a validation row and an event. A bad signature,
    /// unknown hash or missing installation returns an error without recording anything. All other
    /// outcomes return success with Valid and Status describing the result.
    /// </summary>
    public async Task<ApiResponse<DeviceValidateResponse>> Validate(DeviceValidateRequest req, string? ip)
    {
        // 1) Verify signature
        var claims = _signer.VerifyToken(req.LicenseToken);
        if (claims is null)
            return ApiResponse<DeviceValidateResponse>.Fail("License token signature invalid", 401);

        // Tokens are looked up by the same SHA-256 hash that Activate stored.
        var hash = HashHelper.Sha256(req.LicenseToken);
        var lt = await _db.LicenseTokens.AsNoTracking().FirstOrDefaultAsync(t => t.TokenHash == hash);
        if (lt is null)
            return ApiResponse<DeviceValidateResponse>.Fail("Unknown license token", 401);

        var inst = await _db.Installations.Include(i => i.Plan).FirstOrDefaultAsync(i => i.Id == lt.InstallationId);
        if (inst is null)
            return ApiResponse<DeviceValidateResponse>.Fail("Installation missing", 404);

        // Outcome doubles as the event suffix (validated.valid, validated.grace and so on) and as
        // the Status returned to the client.
        var outcome = "valid";
        bool valid = true;
        string? reason = null;
        bool inGrace = false;
        DateTime? graceEnds = null;

        // Revocation and suspension are checked first, so those installations never get the expiry
        // or grace handling below.
        if (lt.Revoked)
        {
            valid = false; outcome = "revoked"; reason = lt.RevokedReason ?? "Token revoked";
        }
        else if (inst.Status == InstallationStatus.Suspended)
        {
            valid = false; outcome = "suspended"; reason = inst.SuspensionReason;
        }
        else if (inst.Status == InstallationStatus.Revoked)
        {
            valid = false; outcome = "revoked"; reason = "Installation revoked";
        }
        else if (!string.Equals(inst.MachineFingerprintHash, req.MachineFingerprintHash, StringComparison.OrdinalIgnoreCase))
        {
            // Fingerprint mismatch — record an event and rebind to the new fingerprint.
            var rebind = await _db.Installations.FirstAsync(i => i.Id == inst.Id);
            // Rather than being rejected, the installation is bound to whatever fingerprint the
            // client now sends, and a fingerprint_rebind event is logged.
            rebind.MachineFingerprintHash = req.MachineFingerprintHash;
            _db.LicenseEvents.Add(new LicenseEvent
            {
                InstallationId = inst.Id,
                GymId = inst.GymId,
                EventType = "fingerprint_rebind",
                Detail = $"old={Trunc(inst.MachineFingerprintHash)}; new={Trunc(req.MachineFingerprintHash)}"
            });
            // The token stays valid after a rebind, so the expiry check below still applies.
            outcome = "valid";
        }
        // Only installations that passed the checks above reach the expiry check.
        if (outcome == "valid" && inst.ExpiresAt < DateTime.UtcNow)
        {
            // Grace lasts 14 days after expiry. Example: 10 days past ExpiresAt gives grace with
            // Valid true; 15 days past gives expired with Valid false.
            var graceEnd = inst.ExpiresAt.AddDays(14);
            graceEnds = graceEnd;
            if (DateTime.UtcNow <= graceEnd)
            {
                valid = true; inGrace = true; outcome = "grace";
            }
            else
            {
                valid = false; outcome = "expired"; reason = "Subscription expired";
            }
        }

        // update last seen
        var update = await _db.Installations.FirstAsync(i => i.Id == inst.Id);
        update.LastSeenAt = DateTime.UtcNow;
        // Sync time and app version are only overwritten when the client reports them.
        if (req.LastSyncAt != null) update.LastSyncAt = req.LastSyncAt;
        if (!string.IsNullOrWhiteSpace(req.AppVersion)) update.AppVersion = req.AppVersion;

        if (req.Devices != null)
        {
            foreach (var d in req.Devices)
            {
                // Devices are matched by installation and DeviceId, so a device reported again
                // updates its existing row instead of adding a second one.
                var existing = await _db.InstallationDevices.FirstOrDefaultAsync(x => x.InstallationId == inst.Id && x.DeviceId == d.DeviceId);
                if (existing is null)
                {
                    _db.InstallationDevices.Add(new InstallationDevice
                    {
                        InstallationId = inst.Id,
                        DeviceType = d.DeviceType,
                        DeviceId = d.DeviceId,
                        Label = d.Label,
                        FirmwareVersion = d.FirmwareVersion,
                        IsOnline = d.IsOnline,
                        Status = d.Status,
                        LastHeartbeatAt = DateTime.UtcNow
                    });
                }
                else
                {
                    existing.DeviceType = d.DeviceType;
                    // A null label or firmware keeps the stored value, while online state and
                    // status always take the reported value.
                    existing.Label = d.Label ?? existing.Label;
                    existing.FirmwareVersion = d.FirmwareVersion ?? existing.FirmwareVersion;
                    existing.IsOnline = d.IsOnline;
                    existing.Status = d.Status;
                    existing.LastHeartbeatAt = DateTime.UtcNow;
                    existing.UpdatedAt = DateTime.UtcNow;
                }
            }
        }

        // One validation row per call, storing the outcome, client clock and IP, with the app
        // version and last sync time as JSON.
        _db.InstallationValidations.Add(new InstallationValidation
        {
            InstallationId = inst.Id,
            ClientClock = req.ClientClock?.ToString("o"),
            ClientIp = ip,
            Outcome = outcome,
            PayloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(new { req.AppVersion, req.LastSyncAt })
        });

        _db.LicenseEvents.Add(new LicenseEvent
        {
            InstallationId = inst.Id,
            GymId = inst.GymId,
            EventType = "validated." + outcome,
            Detail = reason
        });

        // Commits the heartbeat, device changes, possible rebind, validation row and event
        // together.
        await _db.SaveChangesAsync();

        // Limits and flags come from the installation's own plan, not the gym's current active
        // plan.
        var (limits, flags) = ResolvePlan(inst.Plan);
        return ApiResponse<DeviceValidateResponse>.Success(new DeviceValidateResponse
        {
            Valid = valid,
            Status = outcome,
            Reason = reason,
            ExpiresAt = inst.ExpiresAt,
            InGracePeriod = inGrace,
            GraceEndsAt = graceEnds,
            FeatureFlags = flags,
            Limits = limits
        });
    }

    /// <summary>
    /// Takes a mixed batch of members, attendance, access and device logs from one installation and
    /// adds the new ones under that installation's gym. Each record counts as received and then as
    /// inserted, ignored (already present) or errored. Check-ins with a member are collected and
    /// handed to the background reward pass after the save.
    /// </summary>
    public async Task<ApiResponse<DeviceSyncPushResponse>> Push(Guid installationId, DeviceSyncPushRequest req)
    {
        var inst = await _db.Installations.FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<DeviceSyncPushResponse>.Fail("Installation not found", 404);

        // Counters are shared across all four record kinds and end up in one SyncBatch row and the
        // response.
        int received = 0, inserted = 0, ignored = 0, errors = 0;

        // Track members checked in during this batch so we can fire the
        // referral + achievement evaluation once per person after the push lands.
        var visitedMembers = new List<(Guid memberId, Guid gymId)>();

        if (req.Members is not null)
        {
            foreach (var m in req.Members)
            {
                received++;
                try
                {
                    // Insert into CloudMembers — DO NOTHING on conflict for idempotency (PK = m.Id)
                    var rows = await _db.Database.ExecuteSqlInterpolatedAsync($@"
                    INSERT INTO cloud.""CloudMembers""
                        (""Id"", ""GymId"", ""BranchId"", ""InstallationId"", ""FullName"", ""PhoneNumber"", ""Email"", ""Status"", ""BirthDay"", ""LastSyncAt"", ""CreatedAt"", ""IsDeleted"")
                    VALUES ({m.Id}, {inst.GymId}, {m.BranchId}, {installationId},
                            {m.FullName}, {m.PhoneNumber}, {m.Email}, {m.Status ?? "active"},
                            {m.BirthDay}, {DateTime.UtcNow}, {DateTime.UtcNow}, false)
                    ON CONFLICT (""Id"") DO NOTHING");
                    if (rows > 0) inserted++; else ignored++;
                }
                catch { errors++; }
            }
        }

        if (req.Attendance is not null)
        {
            foreach (var a in req.Attendance)
            {
                received++;
                try
                {
                    // Existence is checked against the database by Id so a resent record is
                    // counted as ignored.
                    if (await _db.CloudAttendanceLogs.AnyAsync(x => x.Id == a.Id)) { ignored++; continue; }

                    _db.CloudAttendanceLogs.Add(new CloudAttendanceLog
                    {
                        Id = a.Id,
                        GymId = inst.GymId,
                        BranchId = a.BranchId,
                        InstallationId = installationId,
                        MemberId = a.MemberId,
                        At = a.At,
                        Direction = a.Direction,
                        Source = a.Source
                    });

                    // Remember (memberId, gymId) for the referral/achievement
                    // pass. We only count check-ins, not check-outs.
                    if (a.MemberId.HasValue && a.Direction == "in")
                        visitedMembers.Add((a.MemberId.Value, inst.GymId));

                    inserted++;
                }
                catch { errors++; }
            }
        }

        if (req.Access is not null)
        {
            foreach (var a in req.Access)
            {
                received++;
                try
                {
                    // Same Id-based skip as attendance.
                    if (await _db.CloudAccessLogs.AnyAsync(x => x.Id == a.Id)) { ignored++; continue; }

                    _db.CloudAccessLogs.Add(new CloudAccessLog
                    {
                        Id = a.Id, GymId = inst.GymId, BranchId = a.BranchId, InstallationId = installationId,
                        MemberId = a.MemberId, GateId = a.GateId, At = a.At,
                        Outcome = a.Outcome, Reason = a.Reason
                    });
                    inserted++;
                }
                catch { errors++; }
            }
        }

        if (req.DeviceLogs is not null)
        {
            foreach (var d in req.DeviceLogs)
            {
                received++;
                try
                {
                    // Same Id-based skip as attendance.
                    if (await _db.CloudDeviceLogs.AnyAsync(x => x.Id == d.Id)) { ignored++; continue; }

                    _db.CloudDeviceLogs.Add(new CloudDeviceLog
                    {
                        Id = d.Id, GymId = inst.GymId, InstallationId = installationId,
                        DeviceId = d.DeviceId, At = d.At, Level = d.Level, Message = d.Message
                    });
                    inserted++;
                }
                catch { errors++; }
            }
        }

        // Resource is "mixed" because one batch can hold all four record kinds.
        var batch = new SyncBatch
        {
            InstallationId = installationId,
            Direction = "push",
            Resource = "mixed",
            ReceivedCount = received,
            InsertedCount = inserted,
            IgnoredCount = ignored,
            ErrorCount = errors
        };
        _db.SyncBatches.Add(batch);

        inst.LastSyncAt = DateTime.UtcNow;
        inst.LastSeenAt = DateTime.UtcNow;
        inst.UpdatedAt = DateTime.UtcNow;

        // Commits the staged attendance, access and device rows, the batch row and installation
        // timestamps; member rows were already written above.
        await _db.SaveChangesAsync();

        // Fire-and-forget: evaluate referrals and achievements for every member
        // who just checked in. Runs in its own scope with its own DbContext so
        // the HTTP request isn't blocked by potentially slow DB work.
        if (visitedMembers.Count > 0)
            FireRewardsForMembers(visitedMembers);

        // BatchId is read after the save so it reflects what was stored.
        return ApiResponse<DeviceSyncPushResponse>.Success(new DeviceSyncPushResponse
        {
            BatchId = batch.Id,
            Received = received,
            Inserted = inserted,
            Ignored = ignored,
            Errors = errors
        });
    }

    /// <summary>
    /// Runs first-visit referral processing and achievement evaluation in the background, one
    /// member at a time, without making the caller wait.
    /// </summary>
    private void FireRewardsForMembers(List<(Guid memberId, Guid gymId)> members)
    {
        // The task is discarded, so the response returns before rewards finish and nothing here
        // waits on the result.
        _ = Task.Run(async () =>
        {
            // Repeated check-ins by one member in a batch trigger one evaluation; the first
            // entry's gym is used.
            foreach (var (memberId, gymId) in members.DistinctBy(x => x.memberId))
            {
                try
                {
                    // A new scope per member gives each evaluation its own services and DbContext,
                    // separate from the request's.
                    await using var scope = _scopeFactory.CreateAsyncScope();
                    var rewards = scope.ServiceProvider.GetRequiredService<IRewardsService>();
                    await rewards.ProcessFirstVisitReferralsAsync(memberId, gymId);
                    await rewards.EvaluateAchievementsAsync(memberId, gymId);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop moves on to the next member.
                    _log.LogError(ex, "FireRewards failed for member {MemberId}", memberId);
                }
            }
        });
    }

    /// <summary>
    /// Returns up to 500 queued changes for the installation's gym that were enqueued after the
    /// cursor, oldest first. Items targeted at another installation are left out, while items with
    /// no installation go to all. A null since starts from DateTime.MinValue, returning the oldest
    /// items.
    /// </summary>
    public async Task<ApiResponse<DeviceSyncPullResponse>> Pull(Guid installationId, DateTime? since)
    {
        var inst = await _db.Installations.AsNoTracking().FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<DeviceSyncPullResponse>.Fail("Installation not found", 404);

        var cursor = since ?? DateTime.MinValue;
        var items = await _db.SyncQueueItems.AsNoTracking()
            .Where(q => q.GymId == inst.GymId && q.EnqueuedAt > cursor &&
                        (q.InstallationId == null || q.InstallationId == installationId))
            .OrderBy(q => q.EnqueuedAt)
            .Take(500)
            .Select(q => new DeviceSyncPullItemDto
            {
                Id = q.Id,
                Resource = q.Resource,
                Operation = q.Operation,
                TargetId = q.TargetId,
                PayloadJson = q.PayloadJson,
                EnqueuedAt = q.EnqueuedAt
            })
            .ToListAsync();

        // The cursor is the newest EnqueuedAt returned, so the next call with it as since
        // continues after that item. With no items it becomes the current time.
        return ApiResponse<DeviceSyncPullResponse>.Success(new DeviceSyncPullResponse
        {
            Items = items,
            ServerCursor = items.Count > 0 ? items.Max(r => r.EnqueuedAt) : DateTime.UtcNow
        });
    }

    /// <summary>
    /// Generic sync push: resolves installation &rarr; gym, routes each item to the
    /// appropriate table based on entityType, upserts so the same UUID is idempotent.
    /// </summary>
    public async Task<ApiResponse<CloudSyncPushResponse>> GenericPush(Guid installationId, CloudSyncPushRequest req)
    {
        var inst = await _db.Installations.FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<CloudSyncPushResponse>.Fail("Installation not found", 404);

        var now = DateTime.UtcNow;
        // One result per incoming item, in request order.
        var results = new List<CloudSyncItemResult>(req.Items.Count);

        // ClockEvent items are stored as LicenseEvent rows with their UUID as the row Id instead
        // of going through ApplyOutboxItem.
        if (string.Equals(req.EntityType, "ClockEvent", StringComparison.OrdinalIgnoreCase))
        {
            // Batched dedup: fetch existing UUIDs in a single query instead of
            // one round trip per item.
            var incomingUuids = req.Items.Select(i => i.EntityUuid).ToList();
            var existingIds = await _db.LicenseEvents
                .Where(e => e.InstallationId == installationId
                         && e.EventType == "clock_event"
                         && incomingUuids.Contains(e.Id))
                .Select(e => e.Id)
                .ToListAsync();
            // Items whose UUID is already stored are reported Ok without being added again, so
            // resending a batch is harmless.
            var existing = existingIds.ToHashSet();

            foreach (var item in req.Items)
            {
                if (existing.Contains(item.EntityUuid))
                {
                    results.Add(new CloudSyncItemResult { EntityUuid = item.EntityUuid, Ok = true });
                    continue;
                }
                _db.LicenseEvents.Add(new LicenseEvent
                {
                    Id = item.EntityUuid,
                    InstallationId = installationId,
                    GymId = inst.GymId,
                    EventType = "clock_event",
                    Detail = $"clientUpdatedAt={item.ClientUpdatedAt:O}; payload={item.PayloadJson}"
                });
                results.Add(new CloudSyncItemResult { EntityUuid = item.EntityUuid, Ok = true });
            }

            // InsertedCount is results.Count, which includes already-present items, so it equals
            // the number of items received.
            _db.SyncBatches.Add(new SyncBatch
            {
                InstallationId = installationId,
                Direction = "push",
                Resource = "ClockEvent",
                ReceivedCount = req.Items.Count,
                InsertedCount = results.Count,
                ErrorCount = 0
            });
            // This branch updates LastSeenAt and UpdatedAt only; LastSyncAt stays as it was.
            inst.LastSeenAt = now;
            inst.UpdatedAt = now;
            await _db.SaveChangesAsync();
            return ApiResponse<CloudSyncPushResponse>.Success(new CloudSyncPushResponse
            {
                Accepted = results.Count, Rejected = 0, Results = results
            });
        }

        foreach (var item in req.Items)
        {
            try
            {
                // Wraps the item in the outbox shape so it takes the same ApplyOutboxItem path as
                // OutboxPush.
                var asOutbox = new OutboxSyncItem
                {
                    EntityUuid = item.EntityUuid,
                    Op = item.Op,
                    ClientUpdatedAt = item.ClientUpdatedAt,
                    PayloadJson = item.PayloadJson
                };
                await ApplyOutboxItem(inst.GymId, installationId, req.EntityType, asOutbox, now);
                results.Add(new CloudSyncItemResult { EntityUuid = item.EntityUuid, Ok = true });
            }
            catch (Exception ex)
            {
                // A failing item is reported with its message cut to 200 characters and does not
                // stop the remaining items.
                var msg = ex.Message;
                results.Add(new CloudSyncItemResult
                {
                    EntityUuid = item.EntityUuid,
                    Ok = false,
                    Error = msg.Length > 200 ? msg[..200] : msg
                });
            }
        }

        // Accepted and rejected counts are both derived from the Ok flags, so they always add up
        // to the number of items.
        _db.SyncBatches.Add(new SyncBatch
        {
            InstallationId = installationId,
            Direction = "push",
            Resource = req.EntityType,
            ReceivedCount = req.Items.Count,
            InsertedCount = results.Count(r => r.Ok),
            ErrorCount = results.Count(r => !r.Ok)
        });
        inst.LastSyncAt = now;
        inst.LastSeenAt = now;
        inst.UpdatedAt = now;
        // Saves the batch row and timestamps together with whatever the ApplyOutboxItem calls
        // staged.
        await _db.SaveChangesAsync();

        return ApiResponse<CloudSyncPushResponse>.Success(new CloudSyncPushResponse
        {
            Accepted = results.Count(r => r.Ok),
            Rejected = results.Count(r => !r.Ok),
            Results = results
        });
    }

    /// <summary>
    /// Generic sync pull: serves back changes since `since`, ordered by EnqueuedAt, up to 200.
    /// </summary>
    public async Task<ApiResponse<CloudSyncPullResponse>> GenericPull(Guid installationId, string? entityType, DateTime? since)
    {
        var inst = await _db.Installations.AsNoTracking().FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<CloudSyncPullResponse>.Fail("Installation not found", 404);

        var cursor = since ?? DateTime.MinValue;
        // Same gym, cursor and installation filters as Pull, with an optional Resource filter, and
        // at most 200 rows.
        var rows = await _db.SyncQueueItems.AsNoTracking()
            .Where(q => q.GymId == inst.GymId
                     && q.EnqueuedAt > cursor
                     && (q.InstallationId == null || q.InstallationId == installationId)
                     && (entityType == null || q.Resource == entityType))
            .OrderBy(q => q.EnqueuedAt)
            .Take(200)
            .ToListAsync();

        // Queue rows are mapped to sync items: TargetId becomes the UUID, the operation is
        // lowercased and EnqueuedAt stands in for the update time.
        var items = rows.Select(q => new CloudSyncItem
        {
            EntityUuid = q.TargetId,
            Op = q.Operation.ToLowerInvariant(),
            ClientUpdatedAt = q.EnqueuedAt,
            PayloadJson = q.PayloadJson
        }).ToList();

        return ApiResponse<CloudSyncPullResponse>.Success(new CloudSyncPullResponse
        {
            ServerCursor = rows.Count > 0 ? rows.Max(r => r.EnqueuedAt) : DateTime.UtcNow,
            Items = items
        });
    }

    /// <summary>
    /// Generic outbox push. Each item carries the full local row as JSON under
    /// PayloadJson; we upsert it into the corresponding cloud table based on EntityType.
    /// </summary>
    public async Task<ApiResponse<OutboxSyncPushResponse>> OutboxPush(Guid installationId, OutboxSyncPushRequest req)
    {
        var inst = await _db.Installations.FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<OutboxSyncPushResponse>.Fail("Installation not found", 404);

        var now = DateTime.UtcNow;
        var results = new List<OutboxSyncItemResult>(req.Items.Count);

        // Items are applied one by one so a failure only marks that item as rejected.
        foreach (var item in req.Items)
        {
            try
            {
                await ApplyOutboxItem(inst.GymId, installationId, req.EntityType, item, now);
                results.Add(new OutboxSyncItemResult { EntityUuid = item.EntityUuid, Ok = true });
            }
            catch (Exception ex)
            {
                // Error text is capped at 200 characters.
                var msg = ex.Message;
                results.Add(new OutboxSyncItemResult
                {
                    EntityUuid = item.EntityUuid,
                    Ok = false,
                    Error = msg.Length > 200 ? msg[..200] : msg
                });
            }
        }

        _db.SyncBatches.Add(new SyncBatch
        {
            InstallationId = installationId,
            Direction = "push",
            Resource = req.EntityType,
            ReceivedCount = req.Items.Count,
            InsertedCount = results.Count(r => r.Ok),
            ErrorCount = results.Count(r => !r.Ok)
        });
        // The installation is stamped as synced even when every item was rejected.
        inst.LastSyncAt = now;
        inst.LastSeenAt = now;
        inst.UpdatedAt = now;
        await _db.SaveChangesAsync();

        return ApiResponse<OutboxSyncPushResponse>.Success(new OutboxSyncPushResponse
        {
            Accepted = results.Count(r => r.Ok),
            Rejected = results.Count(r => !r.Ok),
            Results = results
        });
    }

    /// <summary>
    /// Generic outbox pull — serves change feed entries for the requested entity types.
    /// </summary>
    public async Task<ApiResponse<OutboxSyncPullResponse>> OutboxPull(Guid installationId, string? entityType, DateTime? since)
    {
        var inst = await _db.Installations.AsNoTracking().FirstOrDefaultAsync(i => i.Id == installationId);
        if (inst is null) return ApiResponse<OutboxSyncPullResponse>.Fail("Installation not found", 404);

        var cursor = since ?? DateTime.MinValue;
        // Same query as GenericPull, returned in the outbox item shape.
        var rows = await _db.SyncQueueItems.AsNoTracking()
            .Where(q => q.GymId == inst.GymId
                     && q.EnqueuedAt > cursor
                     && (q.InstallationId == null || q.InstallationId == installationId)
                     && (entityType == null || q.Resource == entityType))
            .OrderBy(q => q.EnqueuedAt)
            .Take(200)
            .ToListAsync();

        var items = rows.Select(q => new OutboxSyncItem
        {
            EntityUuid = q.TargetId,
            Op = q.Operation.ToLowerInvariant(),
            ClientUpdatedAt = q.EnqueuedAt,
            PayloadJson = q.PayloadJson
        }).ToList();

        return ApiResponse<OutboxSyncPullResponse>.Success(new OutboxSyncPullResponse
        {
            Items = items,
            ServerCursor = rows.Count > 0 ? rows.Max(r => r.EnqueuedAt) : DateTime.UtcNow
        });
    }

    /// <summary>
    /// Checks whether a phone number or email belongs to an active member of the given gym and
    /// whether that gym has a current subscription. Every outcome, including refusals, comes back
    /// as Success with Allowed set.
    /// </summary>
    public async Task<ApiResponse<VerifyCredentialResponse>> VerifyCredential(VerifyCredentialRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.CredentialValue))
            return ApiResponse<VerifyCredentialResponse>.Success(
                new VerifyCredentialResponse { Allowed = false, Reason = "Empty credential" });

        // Find the member
        var member = await _db.CloudMembers.AsNoTracking()
            .FirstOrDefaultAsync(m => m.GymId == req.GymId
                && (m.PhoneNumber == req.CredentialValue || m.Email == req.CredentialValue)
                && m.Status == "active");

        if (member == null)
            return ApiResponse<VerifyCredentialResponse>.Success(
                new VerifyCredentialResponse { Allowed = false, Reason = "Member not found in cloud" });

        // Find active subscription
        var activeSub = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.GymId == req.GymId && s.Status == SubscriptionStatus.Active)
            .OrderByDescending(s => s.EndsAt)
            .FirstOrDefaultAsync();

        if (activeSub == null || activeSub.EndsAt < DateTime.UtcNow)
            return ApiResponse<VerifyCredentialResponse>.Success(
                new VerifyCredentialResponse { Allowed = false, Reason = "Gym subscription expired or inactive" });

        // Whole days left, rounded down and never negative. Example: 2.9 days left gives 2.
        var remaining = (int)Math.Max(0, (activeSub.EndsAt - DateTime.UtcNow).TotalDays);
        return ApiResponse<VerifyCredentialResponse>.Success(new VerifyCredentialResponse
        {
            Allowed = true,
            Reason = "cloud allowed",
            UserId = member.Id,
            UserFullName = member.FullName,
            MembershipEndDate = activeSub.EndsAt,
            RemainingDays = remaining,
        });
    }

    /// <summary>
    /// Resolves an installationId from the caller's Bearer license token, or returns null
    /// when the token is missing/invalid.
    /// </summary>
    public Guid? ResolveInstallationFromToken(string? token)
    {
        // Returns the installation Id behind a token only if the signature verifies, the audience
        // is not the desktop one, exp (when present) is in the future, and an unrevoked stored
        // token has the same hash; otherwise null.
        if (string.IsNullOrWhiteSpace(token)) return null;

        var claims = _signer.VerifyToken(token);
        if (claims is null) return null;

        // Defensive: a desktop JWT must never pass as a device license token.
        if (claims.Value<string>("aud") == "cgym-desktop-v1") return null;

        var exp = claims.Value<long?>("exp");
        if (exp != null)
        {
            // exp is Unix seconds; a token without exp skips this check and is judged by the
            // stored row alone.
            var expUtc = DateTimeOffset.FromUnixTimeSeconds(exp.Value).UtcDateTime;
            if (expUtc < DateTime.UtcNow) return null;
        }

        var hash = HashHelper.Sha256(token);
        // Uses the synchronous query because the method is not async.
        var lt = _db.LicenseTokens.AsNoTracking().FirstOrDefault(t => t.TokenHash == hash && !t.Revoked);
        return lt?.InstallationId;
    }

    /// <summary>
    /// Builds the claim set from the installation and its plan, signs it, and returns the token
    /// with its SHA-256 hash for storage.
    /// </summary>
    private (string token, string hash) IssueToken(Installation install, SubscriptionPlan? plan)
    {
        var (limits, flags) = ResolvePlan(plan);
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = "cgym-cloud",
            ["sub"] = install.Id.ToString(),
            ["gym_id"] = install.GymId.ToString(),
            ["plan_id"] = install.PlanId?.ToString(),
            ["plan_code"] = plan?.Code,
            ["fingerprint"] = install.MachineFingerprintHash,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = new DateTimeOffset(install.ExpiresAt, TimeSpan.Zero).ToUnixTimeSeconds(),
            ["limits"] = limits,
            ["flags"] = flags
        };

        var token = _signer.SignToken(claims);
        var hash = HashHelper.Sha256(token);
        return (token, hash);
    }

    /// <summary>
    /// Turns a plan into the limits DTO and feature-flag list used in tokens and responses. A null
    /// plan gives default limits and no flags.
    /// </summary>
    private static (PlanLimitsDto limits, List<string> flags) ResolvePlan(SubscriptionPlan? p)
    {
        if (p is null) return (new PlanLimitsDto(), new List<string>());
        // FeatureFlagsJson is expected to be a JSON string array; a JSON null gives an empty list.
        var flags = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(p.FeatureFlagsJson) ?? new List<string>();
        var limits = new PlanLimitsDto
        {
            MaxBranches = p.MaxBranches,
            MaxInstallations = p.MaxInstallations,
            MaxMembers = p.MaxMembers,
            MaxDevices = p.MaxDevices,
            MaxOwnerUsers = p.MaxOwnerUsers
        };
        return (limits, flags);
    }

    /// <summary>
    /// Logs a failed activation as activate.failed and commits at once, so the rate-limit counts in
    /// Activate see it on the next attempt.
    /// </summary>
    private async Task RecordFailure(Guid? installationId, Guid? gymId, string reason)
    {
        _db.LicenseEvents.Add(new LicenseEvent
        {
            InstallationId = installationId,
            GymId = gymId,
            EventType = "activate.failed",
            Detail = reason
        });
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Keeps the first 12 characters for log details; for example a 64-character hash becomes 12
    /// characters, and shorter strings are returned unchanged.
    /// </summary>
    private static string Trunc(string s) => s.Length > 12 ? s[..12] : s;
}
