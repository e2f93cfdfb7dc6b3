/*
 * Runs the server as a local desktop install when Desktop:Enabled is set. Register wires up the
 * licence state, the sync services and the HTTP clients. Guard has the shape of inline middleware:
 * it admits only loopback callers that present the shared key, hides cloud-only routes and refuses
 * most writes when the licence forbids them. DesktopController serves the local endpoints under
 * cloud-api/desktop, passing activation, transfer and sync to DesktopSyncService and turning its
 * exceptions into HTTP codes. Each entry point checks Enabled first, so a disabled install
 * registers nothing and answers 404 on these endpoints.
 */
namespace CloudServer.Desktop;

using System.Net;
using System.Text;
using System.Text.Json;
using CloudServer.Models.Entities;
using CloudServer.Data;
using Npgsql;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public static class DesktopRuntime
{
    /// <summary>
    /// Reports the assembly version as major.minor.build, or "unknown" when the assembly carries no
    /// version.
    /// </summary>
    public static string Version => typeof(DesktopRuntime).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    /// <summary>
    /// A missing key reads as false, so desktop mode stays off unless it is explicitly enabled.
    /// </summary>
    public static bool Enabled(IConfiguration cfg) => cfg.GetValue<bool>("Desktop:Enabled");
    public static void Register(IServiceCollection services, IConfiguration cfg)
    {
        // When desktop mode is off, none of the services below are registered, so DesktopState
        // cannot be resolved.
        if (!Enabled(cfg)) return;
        var secret = cfg["Desktop:Secret"] ?? "";
        var fingerprint = cfg["Desktop:Fingerprint"] ?? "";
        var configuredDirectory = cfg["Desktop:StateDirectory"] ?? throw new InvalidOperationException("Desktop state directory missing");
        var piPath = cfg["Desktop:PublicKeyPath"] ?? throw new InvalidOperationException("Platform public key missing");
        // Fails startup unless both paths are absolute and the secret is exactly 64 characters.
        // The fingerprint is not checked and may be empty.
        if (!Path.IsPathFullyQualified(configuredDirectory) || !Path.IsPathFullyQualified(piPath) || secret.Length != 64) throw new InvalidOperationException("Invalid desktop private runtime configuration");
        // The public key file is read once, here, so a missing file stops startup. The creation
        // time passed in is the moment of registration, and the state file always sits in the
        // configured directory under a fixed name.
        services.AddSingleton(new DesktopState(Path.Combine(configuredDirectory, "licence.state"), secret, fingerprint, File.ReadAllText(piPath), DateTime.UtcNow, cfg.GetValue<bool>("Desktop:ExistingInstallation")));
        services.AddScoped<DesktopSyncService>();
        services.AddScoped<DesktopConflictReview>();
        services.AddScoped<DesktopBatchReview>();
        services.AddScoped<DesktopReconciliation>();
        services.AddHostedService<DesktopSyncWorker>();
        // Both clients refuse redirects, so a 3xx reply comes back to the caller instead of being
        // followed. Transfers get five minutes and ordinary cloud calls get thirty seconds.
        services.AddHttpClient("desktop-transfer", c => c.Timeout = TimeSpan.FromMinutes(5)).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddHttpClient("desktop-cloud", c => c.Timeout = TimeSpan.FromSeconds(30)).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
    }
    public static async Task Guard(HttpContext context, RequestDelegate next)
    {
        var cfg = context.RequestServices.GetRequiredService<IConfiguration>();
        if (!Enabled(cfg)) { await next(context); return; }
        var presented = context.Request.Headers["X-CGYM-Desktop-Key"].ToString();
        var configured = cfg["Desktop:Secret"] ?? "";
        var remote = context.Connection.RemoteIpAddress;
        // Rejects with 403 unless the caller is on loopback and the key header matches the secret.
        // The lengths are compared before the constant-time byte comparison, which is only reached
        // when the character counts are equal.
        if (remote is null || !IPAddress.IsLoopback(remote) || presented.Length != configured.Length || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(configured))) { context.Response.StatusCode = 403; return; }
        var path = context.Request.Path.Value ?? "";
        // Owner administration is always the cloud super-admin. This instance is isolated to its local tenant.
        if (path.StartsWith("/cloud-api/super-admin", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/cloud-api/device", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/cloud-api/offline", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/cloud-api/public/register", StringComparison.OrdinalIgnoreCase))
        { context.Response.StatusCode = 404; return; }
        // These owner finance routes answer 501 with an explanation instead of 404. They are
        // checked before the licence gate, so they give 501 even when writes are frozen.
        if (new[] { "/cloud-api/owner/billing/", "/cloud-api/owner/payment-requests", "/cloud-api/owner/credits/", "/cloud-api/owner/network/" }
            .Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            context.Response.StatusCode = StatusCodes.Status501NotImplemented;
            await context.Response.WriteAsJsonAsync(new { error = "هذه الخدمة تديرها المنصة عبر الإنترنت. لا تُنشأ معاملات المنصة المالية داخل النسخة المحلية." });
            return;
        }
        // The write freeze applies only to methods other than GET, HEAD and OPTIONS, outside the
        // desktop, auth and browser-session prefixes. Login and the desktop endpoints therefore
        // stay reachable when the licence has expired, which lets the owner activate or sync.
        if (!path.StartsWith("/cloud-api/desktop/", StringComparison.OrdinalIgnoreCase)
            && !HttpMethods.IsGet(context.Request.Method)
            && !HttpMethods.IsHead(context.Request.Method)
            && !HttpMethods.IsOptions(context.Request.Method)
            && !path.StartsWith("/cloud-api/auth/", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/cloud-api/browser-session", StringComparison.OrdinalIgnoreCase))
        {
            // Expiry only freezes desktop writes.
            var licence = context.RequestServices.GetRequiredService<DesktopState>().Status(DateTime.UtcNow);
            if (!licence.CanWrite)
            {
                // Responds 423 with the licence reason and mode "desktop-license" so the client
                // can tell a licence lock apart from other errors.
                context.Response.StatusCode = StatusCodes.Status423Locked;
                await context.Response.WriteAsJsonAsync(new { error = licence.Reason, mode = "desktop-license" });
                return;
            }
        }
        await next(context);
    }
}
/// <summary>
/// Setup input. Its lengths and the email format are validated in Setup, not by attributes.
/// </summary>
public sealed record DesktopSetupRequest(string GymName, string FullName, string Email, string Password);

[ApiController]
[Route("cloud-api/desktop")]
public sealed class DesktopController : ControllerBase
{
    /// <summary>
    /// The database context and configuration are injected per request. The other services are
    /// resolved from RequestServices inside each action.
    /// </summary>
    readonly CloudDb db; readonly IConfiguration cfg;
    public DesktopController(CloudDb db, IConfiguration cfg) { this.db = db; this.cfg = cfg; }
    [HttpGet("status")]
    public async Task<IActionResult> Status()
    {
        if (!DesktopRuntime.Enabled(cfg)) return NotFound();
        // Stays null for anonymous callers. For signed-in callers it is the highest journal
        // sequence, or 0 when the journal is empty.
        var dataRevision = (long?)null;
        if (User.Identity?.IsAuthenticated == true)
        {
            var connection = await HttpContext.RequestServices.GetRequiredService<OfflineReplication>().Connection();
            await using var revision = new NpgsqlCommand(@"SELECT COALESCE(max(""Sequence""),0) FROM cloud.""DesktopJournal""", connection);
            var value = await revision.ExecuteScalarAsync();
            dataRevision = (long)value!;
        }
        object? sync = null;
        var licence = HttpContext.RequestServices.GetRequiredService<DesktopState>().Status(DateTime.UtcNow);
        if (User.IsInRole("GymOwner"))
        {
            var connection = await HttpContext.RequestServices.GetRequiredService<OfflineReplication>().Connection();
            // Reads five counters in one round trip. The third is the latest of the last push and
            // the last applied incoming batch; GREATEST skips nulls, so it is null only when
            // neither has happened.
            await using var revision = new NpgsqlCommand(@"SELECT (SELECT count(*) FROM cloud.""DesktopJournal"" WHERE ""Origin""='local' AND ""PushedAt"" IS NULL AND ""DiscardedAt"" IS NULL),(SELECT count(*) FROM cloud.""DesktopConflicts"" WHERE ""ResolvedAt"" IS NULL),GREATEST((SELECT max(""PushedAt"") FROM cloud.""DesktopJournal""),(SELECT max(""AppliedAt"") FROM cloud.""DesktopIncomingBatches"")),(SELECT count(*) FROM cloud.""DesktopIncomingBatches"" WHERE ""AppliedAt"" IS NULL),(SELECT count(*) FROM cloud.""DesktopReconciliationIntents"" WHERE ""CompletedAt"" IS NULL)", connection);
            await using var r = await revision.ExecuteReaderAsync();
            await r.ReadAsync();
            sync = new { pending = r.GetInt64(0), conflicts = r.GetInt64(1), lastOplogSyncUtc = r.IsDBNull(2) ? (DateTime?)null : r.GetDateTime(2), pendingBatches = r.GetInt64(3), pendingReconciliations = r.GetInt64(4) };
            // Never surface a new write while pending reconciliation work is still resuming.
            if (r.GetInt64(4) > 0) licence = licence with { CanWrite = false, Mode = "recovery-required", Reason = "تسوية مالية معتمدة تنتظر الاستكمال. شغّل المزامنة؛ لا تُنشئ قرارًا بديلًا." };
        }
        // existingInstallation is true exactly when the Gyms table is empty.
        return Ok(new { licence, existingInstallation = !await db.Gyms.AnyAsync(), version = DesktopRuntime.Version, sync, dataRevision });
    }
    [HttpPost("setup")]
    public async Task<IActionResult> Setup(DesktopSetupRequest request, [FromServices] UserManager<CloudUser> users)
    {
        if (!DesktopRuntime.Enabled(cfg)) return NotFound();
        var state = HttpContext.RequestServices.GetRequiredService<DesktopState>();
        var status = state.Status(DateTime.UtcNow);
        // Unlike most desktop routes, which the middleware lets through, setup checks the licence
        // itself and is refused with 423 when writes are not allowed.
        if (!status.CanWrite) return StatusCode(StatusCodes.Status423Locked, new { error = status.Reason });
        // Names are measured after trimming, so "  A " counts as 1 character and is rejected. The
        // email length and the password are checked untrimmed.
        if (request.GymName.Trim().Length is < 2 or > 200 || request.FullName.Trim().Length is < 2 or > 200 || request.Email.Length > 200 || !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(request.Email) || request.Password.Length is < 8 or > 128) return BadRequest(new { error = "أدخل اسم الصالة والمدير وبريدًا صالحًا وكلمة مرور من 8 أحرف على الأقل" });
        await using var tx = await db.Database.BeginTransactionAsync();
        // This install-wide lock keeps setup atomic.
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(724913605)");
        // This check runs after the lock is taken, so a second concurrent setup waits and then
        // gets 409. Returning here disposes tx without a commit, which rolls it back and releases
        // the lock.
        if (await db.Gyms.AnyAsync()) return Conflict(new { error = "تم إعداد النسخة مسبقًا" });
        // A lease means the install was activated before setup: the gym and owner reuse its ids
        // and the licensed plan. Without a lease, new ids and a trial are used.
        var lease = state.Lease(DateTime.UtcNow);
        SubscriptionPlan plan;
        if (lease is null)
        {
            // The trial uses the largest active, non-deleted plan.
            plan = await db.SubscriptionPlans.Where(p => p.IsActive && !p.IsDeleted)
                .OrderByDescending(p => p.MaxMembers).FirstAsync();
        }
        else
        {
            // SingleAsync throws unless exactly one plan has this code.
            plan = await db.SubscriptionPlans.SingleAsync(p => p.Code == "desktop-licensed");
        }
        var gym = new Gym { Id = lease?.GymId ?? Guid.NewGuid(), Name = request.GymName.Trim(), ContactEmail = request.Email.Trim(), IsPubliclyListed = false, RegistrationSource = "desktop", ActivePlanId = plan.Id };
        var owner = new CloudUser { Id = lease?.OwnerId ?? Guid.NewGuid(), GymId = gym.Id, Email = request.Email.Trim(), UserName = request.Email.Trim(), FullName = request.FullName.Trim(), EmailConfirmed = true, Scope = "gym_owner", LockoutEnabled = true };
        db.Gyms.Add(gym);
        // The gym is saved before the raw insert, so its row exists within the transaction when
        // DesktopReplicaConfig references its id.
        await db.SaveChangesAsync();
        await db.Database.ExecuteSqlInterpolatedAsync($@"INSERT INTO cloud.""DesktopReplicaConfig"" (""GymId"") VALUES ({gym.Id})");
        // Returning a validation error here leaves tx uncommitted, so the gym and replica rows
        // written through this context are rolled back.
        var result = await users.CreateAsync(owner, request.Password); if (!result.Succeeded) return BadRequest(new { error = string.Join("; ", result.Errors.Select(e => e.Description)) });
        var role = await users.AddToRoleAsync(owner, "GymOwner");
        if (!role.Succeeded)
        {
            // Never finish setup with an unusable login account.
            throw new InvalidOperationException("Desktop owner role could not be created");
        }
        // For a licensed install the subscription runs from the trial start to the lease expiry;
        // otherwise it spans the trial window. The amount is always zero.
        db.Subscriptions.Add(new Subscription { GymId = gym.Id, PlanId = plan.Id, Status = SubscriptionStatus.Active, StartsAt = status.TrialStartedAt, EndsAt = lease?.ExpiresAt ?? status.TrialEndsAt, IsTrial = lease is null, Amount = 0, Currency = "IQD" });
        db.TenantSettings.Add(new TenantSettings { GymId = gym.Id, NameOverride = gym.Name, Timezone = "Asia/Baghdad" });
        await db.SaveChangesAsync(); await tx.CommitAsync();
        return Ok(new { gymId = gym.Id, userId = owner.Id });
    }
    [HttpPost("activate")]
    public async Task<IActionResult> Activate([FromBody] DesktopActivateRequest request, CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(cfg)) return NotFound();
        var exists = await db.Gyms.AnyAsync(ct);
        // Before any gym exists, any caller the middleware admitted may activate. After setup,
        // only a gym owner may.
        if (exists && !User.IsInRole("GymOwner")) return Unauthorized();
        try { await HttpContext.RequestServices.GetRequiredService<DesktopSyncService>().Activate(request.ActivationCode, ct); return Ok(new { accepted = true, activated = true }); }
        catch (OfflineRequestException ex) { return StatusCode(ex.Status, new { error = ex.Message }); }
        catch (HttpRequestException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "التفعيل يحتاج اتصالًا بالإنترنت. يمكنك استخدام التجربة المحلية خلال مدتها." }); }
    }
    [HttpPost("transfer")]
    public async Task<IActionResult> Transfer(CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(cfg)) return NotFound();
        if (!User.IsInRole("GymOwner")) return Unauthorized();
        try { await HttpContext.RequestServices.GetRequiredService<DesktopSyncService>().TransferDevice(ct); return Ok(new { moved = true }); }
        catch (OfflineRequestException ex) { return StatusCode(ex.Status, new { error = ex.Message }); }
        catch (ReplicaConflictException ex) { return Conflict(new { error = ex.Message, conflict = ex.Conflict }); }
        catch (PostgresException ex) when (ex.SqlState == "55P03") { return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "البيانات تُحفظ الآن. تبقى النسخة محفوظة وستُعاد المزامنة تلقائيًا." }); }
        catch (HttpRequestException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "نقل الجهاز يحتاج اتصالًا بالمنصة. بياناتك المستردة محفوظة للقراءة." }); }
    }

    [HttpPost("sync")]
    public async Task<IActionResult> Sync(CancellationToken ct)
    {
        if (!DesktopRuntime.Enabled(cfg)) return NotFound();
        if (!User.IsInRole("GymOwner")) return Unauthorized();
        try
        {
            var outcome = await HttpContext.RequestServices.GetRequiredService<DesktopSyncService>().Sync(ct);
            if (outcome == DesktopSyncOutcome.Success) return Ok(new { synced = true });
            // Owner controls show an intermediate page as a wait, not as a completed cycle.
            var code = outcome switch { DesktopSyncOutcome.Continuing => "sync_continuing", DesktopSyncOutcome.InProgress => "sync_in_progress", _ => "sync_not_linked" };
            var message = outcome switch
            {
                DesktopSyncOutcome.Continuing => "وصلت التحديثات الحالية؛ ستستكمل الجولة التالية بقية البيانات تلقائيًا.",
                DesktopSyncOutcome.InProgress => "المزامنة تعمل بالفعل؛ انتظر اكتمال الجولة الحالية.",
                _ => "اربط النسخة بترخيص الصالة لتفعيل المزامنة. تستمر التجربة محليًا."
            };
            // Non-success outcomes answer 202 with synced false, so clients must read code rather
            // than treat a 2xx as a finished sync.
            return StatusCode(StatusCodes.Status202Accepted, new { synced = false, code, message });
        }
        catch (OfflineRequestException ex) { return StatusCode(ex.Status, new { error = ex.Message }); }
        catch (ReplicaConflictException ex) { return Conflict(new { error = ex.Message, conflict = ex.Conflict }); }
        catch (PostgresException ex) when (ex.SqlState == "55P03") { return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "عملية حفظ تعمل الآن. البيانات محفوظة وستُعاد المزامنة تلقائيًا." }); }
        catch (HttpRequestException) { return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "المنصة غير متاحة الآن؛ تستمر العمليات محليًا وتُعاد المزامنة تلقائيًا." }); }
    }
}
