/*
 * Issues, renews, moves and checks signed offline leases for desktop installations of a gym.
 * Activate, Renew and Transfer each open a transaction, take a per-gym advisory lock, reload the
 * row they read, confirm the gym's subscription and plan, and end in Issue. Issue assigns a
 * receipt-number range, signs the lease and saves everything before the caller commits. Leases are
 * recorded only as SHA-256 hashes in LicenseTokens. Renew, Transfer and Authenticate reject a
 * token whose hash is missing or revoked there. Authenticate repeats the read-side checks for sync
 * calls without a transaction or lock.
 */
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
namespace CloudServer.Desktop;
public sealed class OfflineLicensingService
{
    private readonly CloudDb db;
    /// <summary>
    /// Verifies incoming tokens, opens sealed device proof keys and signs new leases; its public
    /// key is also passed to OfflineLeasePolicy in Authenticate.
    /// </summary>
    private readonly LicenseSigner signer;
    public OfflineLicensingService(CloudDb db, LicenseSigner signer)
    { this.db = db; this.signer = signer; }
    /// <summary>
    /// Row shape for raw queries on DesktopDeviceTransfers; Transfer reads it to recognise a
    /// retried request by RequestId.
    /// </summary>
    public sealed class TransferRecord
    {
        public string PreviousTokenHash { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public DateTime CompletedAt { get; set; }
        /// <summary>
        /// Only a record still marked current can be replayed, because Transfer clears this flag on
        /// all earlier records before inserting a new one.
        /// </summary>
        public bool Current { get; set; }
    }
    /// <summary>
    /// Inclusive receipt-number range, read both from DesktopReceiptRanges (the installation's
    /// active range) and DesktopReceiptReservations (ranges handed out so far).
    /// </summary>
    public sealed class ReceiptRange { public long Start { get; set; } public long End { get; set; } }
    public sealed class ProofEnvelope { public string Envelope { get; set; } = ""; }
    /// <summary>
    /// Re-issues the lease for the same device. The presented token must verify, name this
    /// audience, carry the request's fingerprint and still have an unrevoked hash row.
    /// </summary>
    public async Task<OfflineActivationResult> Renew(OfflineRenewRequest request, CancellationToken ct)
    {
        // Only presence and size are checked here; the fingerprint is judged by comparison with
        // the signed claim below.
        if (string.IsNullOrEmpty(request.LicenseToken) || request.LicenseToken.Length > 32768 || request.Fingerprint == null) throw new OfflineRequestException(400, "Invalid offline renewal request", "offline_request_rejected");
        var jwt = signer.VerifyToken(request.LicenseToken);
        // A null result from VerifyToken falls into the 401 through the null-conditional; the sub
        // claim carries the installation id.
        if (jwt?.Value<string>("aud") != "cgym-desktop-v1" || jwt.Value<string>("fingerprint") != request.Fingerprint || !Guid.TryParse(jwt.Value<string>("sub"), out var id)) throw new OfflineRequestException(401, "ترخيص الجهاز غير صالح", "offline_request_rejected");
        var hash = HashHelper.Sha256(request.LicenseToken);
        // The transaction spans the lock, the checks and Issue, so the lock is held until commit
        // and a throw anywhere discards all changes.
        using var tx = await db.Database.BeginTransactionAsync(ct);
        var installation = await db.Installations.SingleOrDefaultAsync(i => i.Id == id && !i.IsDeleted, ct);
        if (installation == null) throw new OfflineRequestException(401, "الجهاز غير مسجل", "offline_request_rejected");
        // The lock is taken after the first read, so the reload is what lets the checks below see
        // a concurrent Transfer or Activate of the same gym.
        await LockGym(installation.GymId, ct); await db.Entry(installation).ReloadAsync(ct);
        if (installation.Status != InstallationStatus.Active || installation.MachineFingerprintHash != request.Fingerprint || !await db.LicenseTokens.AnyAsync(t => t.InstallationId == id && t.TokenHash == hash && !t.Revoked && !t.IsDeleted, ct))
            throw new OfflineRequestException(403, "ترخيص الجهاز ملغى أو موقوف", "installation_inactive");
        var now = DateTime.UtcNow; var (gym, sub, plan) = await Subscription(installation.GymId, now, ct);
        // Expiry follows the current subscription end and the plan may have changed, so both are
        // copied here; Issue's SaveChangesAsync persists them.
        installation.ExpiresAt = sub.EndsAt; installation.PlanId = plan.Id; installation.LastSeenAt = now;
        // The device's last used receipt number lets Issue refuse a counter outside its ranges or
        // hand out a new range when the current one is nearly used.
        var result = await Issue(installation, gym, sub, plan, now, ct, request.LastReceiptNumber);
        await tx.CommitAsync(ct); return result;
    }
    /// <summary>Binds a new desktop installation to the gym of a super-admin activation code and issues its first lease;
    /// the device's request-proof key arrives sealed under the platform key and is kept for <see cref="DesktopDeviceProof"/>.</summary>
    public async Task<OfflineActivationResult> Activate(OfflineActivationRequest request, CancellationToken ct)
    {
        // The fingerprint must be exactly 64 characters; Version may be null but no longer than
        // 64.
        if (string.IsNullOrWhiteSpace(request.ActivationCode) || request.ActivationCode.Length > 200 || request.Fingerprint?.Length != 64
            || string.IsNullOrEmpty(request.ProofKeyEnvelope) || request.ProofKeyEnvelope.Length > 4096 || request.Version?.Length > 64)
            throw new OfflineRequestException(400, "Invalid offline activation request", "offline_request_rejected");
        // The envelope is opened only to prove it holds a 32-byte key; a wrong length gets the
        // same 400 as an envelope that cannot be opened. The sealed envelope, not the key, is what
        // gets stored.
        try { if (signer.OpenDeviceProofKey(request.ProofKeyEnvelope).Length != 32) throw new FormatException(); }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        { throw new OfflineRequestException(400, "Invalid device proof key", "offline_request_rejected"); }
        var now = DateTime.UtcNow; var value = request.ActivationCode.Trim();
        using var tx = await db.Database.BeginTransactionAsync(ct);
        var code = await db.ActivationCodes.SingleOrDefaultAsync(c => c.Code == value && !c.IsDeleted, ct);
        // Missing, revoked and expired codes give the same 403, before any lock is taken.
        if (code == null || code.IsRevoked || code.ExpiresAt <= now) throw new OfflineRequestException(403, "مفتاح التفعيل غير صالح أو منتهي", "offline_request_rejected");
        // A second request with the same code waits here, then sees UsedByInstallationId set after
        // the reload and gets 409.
        await LockGym(code.GymId, ct); await db.Entry(code).ReloadAsync(ct);
        if (code.UsedByInstallationId != null) throw new OfflineRequestException(409, "مفتاح التفعيل مستخدم مسبقًا", "offline_request_rejected");
        var (gym, sub, plan) = await Subscription(code.GymId, now, ct);
        // A limit of zero or less means unlimited; otherwise active installations are counted, so
        // a limit of 2 with 2 active rejects a third.
        if (plan.MaxInstallations > 0 && await db.Installations.CountAsync(i => i.GymId == gym.Id && i.Status == InstallationStatus.Active && !i.IsDeleted, ct) >= plan.MaxInstallations)
            throw new OfflineRequestException(403, "تم الوصول إلى عدد التثبيتات في باقة الصالة", "offline_request_rejected");
        var installation = new Installation { GymId = gym.Id, BranchId = code.BranchId, PlanId = plan.Id, MachineFingerprintHash = request.Fingerprint, AppVersion = request.Version,
            Label = "desktop", Status = InstallationStatus.Active, ActivatedAt = now, ExpiresAt = sub.EndsAt, LastSeenAt = now };
        db.Installations.Add(installation);
        // Marked consumed in the same transaction, so a throw later in Issue leaves the code
        // usable.
        code.UsedByInstallationId = installation.Id; code.UsedAt = now;
        db.LicenseEvents.Add(new LicenseEvent { GymId = gym.Id, InstallationId = installation.Id, EventType = "desktop.activated", Detail = "code=" + code.Id });
        await db.SaveChangesAsync(ct);
        // The interpolated values are sent as parameters by EF Core.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO cloud.\"DesktopInstallationKeys\"(\"InstallationId\",\"Envelope\") VALUES ({installation.Id},{request.ProofKeyEnvelope})", ct);
        // A new installation has no range yet, so Issue allocates a fresh one.
        var result = await Issue(installation, gym, sub, plan, now, ct);
        await tx.CommitAsync(ct); return result;
    }
    /// <summary>Moves the installation to the device a restored copy runs on: the old lease is revoked and a new one
    /// (with a fresh receipt range) is issued for the new fingerprint. A retry of the same request gets a fresh lease.</summary>
    public async Task<OfflineActivationResult> Transfer(OfflineTransferRequest request, CancellationToken ct)
    {
        // RequestId must be non-empty because it is the key for recognising a retry.
        if (string.IsNullOrEmpty(request.LicenseToken) || request.LicenseToken.Length > 32768 || request.Fingerprint?.Length != 64 || request.RequestId == Guid.Empty)
            throw new OfflineRequestException(400, "Invalid offline transfer request", "offline_request_rejected");
        var jwt = signer.VerifyToken(request.LicenseToken);
        // Unlike Renew, the fingerprint claim is not compared to the request: the token carries
        // the old device's fingerprint and the request the new one.
        if (jwt?.Value<string>("aud") != "cgym-desktop-v1" || !Guid.TryParse(jwt.Value<string>("sub"), out var id)) throw new OfflineRequestException(401, "ترخيص الجهاز غير صالح", "offline_request_rejected");
        var previous = jwt.Value<string>("fingerprint") ?? ""; var hash = HashHelper.Sha256(request.LicenseToken);
        using var tx = await db.Database.BeginTransactionAsync(ct);
        var installation = await db.Installations.SingleOrDefaultAsync(i => i.Id == id && !i.IsDeleted, ct);
        if (installation == null) throw new OfflineRequestException(401, "الجهاز غير مسجل", "offline_request_rejected");
        await LockGym(installation.GymId, ct); await db.Entry(installation).ReloadAsync(ct);
        var done = await db.Database.SqlQueryRaw<TransferRecord>("SELECT \"PreviousTokenHash\",\"Fingerprint\",\"CompletedAt\",\"Current\" FROM cloud.\"DesktopDeviceTransfers\" WHERE \"InstallationId\"={0} AND \"RequestId\"={1}", id, request.RequestId).ToListAsync(ct);
        // A retry must match the stored token hash and new fingerprint, still be current, and find
        // the installation already moved. A first request needs the installation on the token's
        // fingerprint and a different new one. Example: a retry after a later transfer finds
        // Current false and gets 409.
        if (done.Count > 0 ? done[0].PreviousTokenHash != hash || done[0].Fingerprint != request.Fingerprint || !done[0].Current || installation.MachineFingerprintHash != request.Fingerprint
            : installation.MachineFingerprintHash != previous || previous == request.Fingerprint)
            throw new OfflineRequestException(409, "طلب النقل لا يطابق التثبيت أو استُخدم لجهاز آخر", "offline_request_rejected");
        // A retry skips the token lookup because its first run revoked that token; status is
        // checked either way.
        if (installation.Status != InstallationStatus.Active || (done.Count == 0 && !await db.LicenseTokens.AnyAsync(t => t.InstallationId == id && t.TokenHash == hash && !t.Revoked && !t.IsDeleted, ct)))
            throw new OfflineRequestException(403, "ترخيص الجهاز ملغى أو موقوف", "installation_inactive");
        var now = DateTime.UtcNow; var (gym, sub, plan) = await Subscription(installation.GymId, now, ct);
        if (done.Count == 0)
        {
            // Revokes every unrevoked token of the installation, not only the presented one, so no
            // older lease passes the hash checks afterwards.
            foreach (var old in await db.LicenseTokens.Where(t => t.InstallationId == id && !t.Revoked).ToListAsync(ct)) { old.Revoked = true; old.RevokedReason = "desktop.transferred"; }
            installation.MachineFingerprintHash = request.Fingerprint;
            // Clears Current on earlier records so only the newest transfer can be replayed; the
            // insert below does not set Current itself.
            await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE cloud.\"DesktopDeviceTransfers\" SET \"Current\"=false WHERE \"InstallationId\"={id}", ct);
            await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO cloud.\"DesktopDeviceTransfers\"(\"InstallationId\",\"RequestId\",\"PreviousTokenHash\",\"Fingerprint\",\"CompletedAt\") VALUES ({id},{request.RequestId},{hash},{request.Fingerprint},{now})", ct);
            db.LicenseEvents.Add(new LicenseEvent { GymId = gym.Id, InstallationId = id, EventType = "desktop.transferred", Detail = "request=" + request.RequestId });
        }
        installation.ExpiresAt = sub.EndsAt; installation.PlanId = plan.Id; installation.LastSeenAt = now;
        // forceNewRange is true only on the first run, giving the new device a range the old copy
        // never held. A retry reuses that range unless it is nearly exhausted.
        var result = await Issue(installation, gym, sub, plan, now, ct, request.LastReceiptNumber, done.Count == 0);
        await tx.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Checks a lease token presented for sync and returns its installation; nothing is written.
    /// </summary>
    public async Task<Installation> Authenticate(string token, CancellationToken ct)
    {
        var jwt = signer.VerifyToken(token); var now = DateTime.UtcNow;
        if (jwt?.Value<string>("aud") != "cgym-desktop-v1" || !Guid.TryParse(jwt.Value<string>("sub"), out var id)) throw new OfflineRequestException(401, "ترخيص المزامنة غير صالح", "license_invalid");
        // The fingerprint passed is the token's own claim, so this validates the lease itself
        // rather than the caller's machine.
        var lease = OfflineLeasePolicy.Verify(token, signer.PublicKeyPem, jwt.Value<string>("fingerprint") ?? "", now);
        // A lease past its verify-by time is refused even before it expires, so the device has to
        // renew online first.
        if (lease == null || now >= lease.VerifyBy || now >= lease.ExpiresAt) throw new OfflineRequestException(401, "تحقق من الترخيص قبل المزامنة", "offline_request_rejected");
        var hash = HashHelper.Sha256(token); var i = await db.Installations.SingleOrDefaultAsync(x=>x.Id==id&&x.Status==InstallationStatus.Active&&!x.IsDeleted,ct);
        // The lease's gym and fingerprint must still match the row, which a Transfer changes, and
        // the token hash must be unrevoked.
        if (i == null || i.GymId!=lease.GymId || i.MachineFingerprintHash!=lease.Fingerprint || !await db.LicenseTokens.AnyAsync(t=>t.InstallationId==id&&t.TokenHash==hash&&!t.Revoked&&!t.IsDeleted,ct)) throw new OfflineRequestException(403,"ترخيص المزامنة موقوف","installation_inactive");
        // Called only for its throws: an inactive gym, subscription or plan fails the sync.
        await Subscription(i.GymId,now,ct); return i;
    }
    /// <summary>
    /// Folds the gym id into one 64-bit key by XOR of its two halves and takes a PostgreSQL
    /// transaction-level advisory lock, released at commit or rollback. Different gyms can share a
    /// key, which only makes them wait on each other.
    /// </summary>
    private async Task LockGym(Guid gym, CancellationToken ct){var b=gym.ToByteArray();long v=BitConverter.ToInt64(b)^BitConverter.ToInt64(b,8);await db.Database.ExecuteSqlInterpolatedAsync(@$"SELECT pg_advisory_xact_lock({v})",ct);}
    private async Task<(Gym,Subscription,SubscriptionPlan)> Subscription(Guid gymId, DateTime now, CancellationToken ct)
    {
        // Only the subscription with the latest EndsAt (newest CreatedAt on ties) is judged. A
        // later-ending one that has not started yet fails even when an older one is active.
        var gym=await db.Gyms.SingleOrDefaultAsync(g=>g.Id==gymId&&g.IsActive&&!g.IsDeleted,ct); var sub=await db.Subscriptions.Where(s=>s.GymId==gymId&&!s.IsDeleted).OrderByDescending(s=>s.EndsAt).ThenByDescending(s=>s.CreatedAt).FirstOrDefaultAsync(ct);
        // Trials are refused; the accepted window is StartsAt <= now < EndsAt.
        if(gym==null||sub==null||sub.IsTrial||sub.Status!=SubscriptionStatus.Active||sub.StartsAt>now||sub.EndsAt<=now) throw new OfflineRequestException(403,"النسخة المرخصة تتطلب اشتراك منصة فعّال وغير تجريبي","subscription_inactive");
        var plan=await db.SubscriptionPlans.SingleOrDefaultAsync(p=>p.Id==sub.PlanId&&p.IsActive&&!p.IsDeleted,ct); if(plan==null) throw new OfflineRequestException(403,"باقة الاشتراك غير متاحة","offline_request_rejected");
        return (gym,sub,plan);
    }
    /// <summary>
    /// Must run inside the caller's transaction and gym lock, since it reads and advances the gym's
    /// receipt counter. Its SaveChangesAsync also writes the caller's tracked changes.
    /// </summary>
    private async Task<OfflineActivationResult> Issue(Installation i, Gym gym, Subscription sub, SubscriptionPlan plan, DateTime now,
        CancellationToken ct, long? lastReceipt = null, bool forceNewRange = false)
    {
        // Picks the earliest-created active user with gym_owner scope and the GymOwner role; a gym
        // without one cannot get a lease.
        var owner = await db.Users.Where(u => u.GymId == gym.Id && u.IsActive && u.Scope == "gym_owner" && db.UserRoles.Any(ur => ur.UserId == u.Id && db.Roles.Any(r => r.Id == ur.RoleId && r.Name == "GymOwner"))).OrderBy(u => u.CreatedAt).Select(u => (Guid?)u.Id).FirstOrDefaultAsync(ct); if (owner == null) throw new OfflineRequestException(409, "الصالة تحتاج حساب مالك فعّال قبل تفعيل النسخة", "offline_request_rejected");
        // At most one row per installation, since the upsert below conflicts on InstallationId.
        var existing = await db.Database.SqlQueryRaw<ReceiptRange>("SELECT \"Start\", \"End\" FROM cloud.\"DesktopReceiptRanges\" WHERE \"InstallationId\"={0}", i.Id).ToListAsync(ct);
        // Valid counters run from Start−1 (nothing used yet) to End: range 1001–1001000 accepts
        // 1000 through 1001000 and flags 999 or 1001001.
        var resetBefore = existing.Count>0 && lastReceipt.HasValue && (lastReceipt<existing[0].Start - 1 || lastReceipt>existing[0].End);
        // A counter outside the current range is still accepted when an earlier reserved range
        // contains it.
        if (resetBefore && await db.Database.SqlQueryRaw<ReceiptRange>("SELECT \"Start\",\"End\" FROM cloud.\"DesktopReceiptReservations\" WHERE \"InstallationId\"={0} AND \"Start\"<={1} AND \"End\">={1}", i.Id, lastReceipt.Value).AnyAsync(ct)) resetBefore = false;
        if (resetBefore) throw new OfflineRequestException(400, "Invalid installation receipt counter", "offline_request_rejected");
        long start, end;
        // Reuses the current range unless a new one is forced, none exists, or the device is
        // within 1000 of its end: with End 1001000, lastReceipt 1000000 gets a new range.
        if (!forceNewRange && existing.Count>0 && !(lastReceipt.HasValue && lastReceipt.Value>=existing[0].End - 1000)) { start = existing[0].Start; end=existing[0].End; }
        else
        {
            var counter = await db.TenantReceiptCounters.SingleOrDefaultAsync(c => c.GymId == gym.Id, ct);
            // The first allocation seeds the counter from the gym's highest payment receipt
            // number, query filters ignored, or 0 if none.
            if (counter == null) { counter = new TenantReceiptCounter { GymId = gym.Id, LastReceiptNumber = await db.TenantPayments.IgnoreQueryFilters().Where(p => p.GymId == gym.Id).MaxAsync(p => (long?)p.ReceiptNumber, ct) ?? 0 }; db.TenantReceiptCounters.Add(counter); }
            // Each range holds one million numbers: counter 5000 gives 5001–1005000 and moves the
            // counter to 1005000. checked makes overflow throw instead of wrapping.
            start = checked(counter.LastReceiptNumber + 1);
            end = checked(start + 999999);
            counter.LastReceiptNumber = end;
            // The upsert replaces the installation's range, so an earlier one remains only as a
            // reservation.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO cloud.\"DesktopReceiptRanges\" (\"InstallationId\",\"GymId\",\"Start\",\"End\") VALUES ({i.Id},{gym.Id},{start},{end}) ON CONFLICT(\"InstallationId\") DO UPDATE SET \"Start\"=EXCLUDED.\"Start\",\"End\"=EXCLUDED.\"End\"",
                ct);
        }
        // Records each range once, keyed by start, so reusing a range on renewal adds no
        // duplicate.
        if (!await db.Database.SqlQueryRaw<ReceiptRange>("SELECT \"Start\",\"End\" FROM cloud.\"DesktopReceiptReservations\" WHERE \"InstallationId\"={0} AND \"Start\"={1}", i.Id, start).AnyAsync(ct))
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO cloud.\"DesktopReceiptReservations\"(\"Id\",\"InstallationId\",\"GymId\",\"Start\",\"End\") VALUES ({Guid.NewGuid()},{i.Id},{gym.Id},{start},{end})",
                ct);
        var verifyBy = OfflineLeasePolicy.VerificationDeadline(now, sub.EndsAt);
        // The lease expires with the subscription, carries the receipt range and plan limits, and
        // binds the installation to its current fingerprint.
        var token = signer.SignToken(new Dictionary<string, object>{["iss"]="cgym-cloud",["aud"]="cgym-desktop-v1",["sub"]=i.Id,["gym_id"]=gym.Id,["owner_id"]=(object)owner,["gym_name"]=gym.Name,["fingerprint"]=i.MachineFingerprintHash,
            ["iat"]=new DateTimeOffset(now).ToUnixTimeSeconds(),["exp"]=new DateTimeOffset(sub.EndsAt).ToUnixTimeSeconds(),["verify_by"]=new DateTimeOffset(verifyBy).ToUnixTimeSeconds(),
            ["receipt_start"]=start,["receipt_end"]=end,["max_devices"]=plan.MaxDevices,["max_members"]=plan.MaxMembers,["max_branches"]=plan.MaxBranches,["max_users"]=plan.MaxOwnerUsers});
        var tokenHash = HashHelper.Sha256(token);
        // The hash is added only if no row has it yet, so an identical re-issued token adds no
        // duplicate.
        if (!await db.LicenseTokens.AnyAsync(t => t.TokenHash == tokenHash, ct)) db.LicenseTokens.Add(new LicenseToken{InstallationId=i.Id,TokenHash=tokenHash,IssuedAt=now,ExpiresAt=sub.EndsAt});
        // The caller still has to commit after this save.
        db.LicenseEvents.Add(new LicenseEvent{GymId=gym.Id,InstallationId=i.Id,EventType="desktop.lease-issued",Detail=$"verify-by={verifyBy:O}"}); await db.SaveChangesAsync(ct);
        return new OfflineActivationResult(token, now, sub.EndsAt, verifyBy);
    }
}
