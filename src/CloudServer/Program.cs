/*
 * Starts the cloud server, or, for a few command-line modes, runs a one-off tool and exits before
 * any host is built. In server mode it registers configuration, authentication, forwarded-header,
 * anti-forgery, rate-limit and application services, then builds a middleware pipeline whose order
 * decides what each later step can see, such as the client address and the signed-in user. Before
 * listening it migrates and seeds the database, applies repeatable schema statements, and
 * initialises the license signer and offline replication. Only then does it set the isReady flag
 * that the health endpoint reads. Seeding and the signer step share one PostgreSQL advisory lock
 * key, so parallel instances take turns.
 */
using CloudServer.Data;
using CloudServer.Desktop;
using CloudServer.Extensions;
using CloudServer.Helpers;
using CloudServer.Integrations.WhatsApp;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.Tokens;
using Npgsql;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Threading.RateLimiting;

// Either proof mode hands the whole argument array to RecoveryProof.Run and returns, so no
// builder, configuration, database or middleware is created for that run.
if (args.Length > 0 &&
    (args[0] == "--recovery-proof-create" ||
     args[0] == "--recovery-proof-verify"))
{
    RecoveryProof.Run(args);
    return;
}

// Requires exactly two arguments: the flag and one value for DesktopCertificate.Create. With the
// flag alone or with extra arguments the test fails, and the process falls through to normal web
// startup with the flag passed on to CreateBuilder.
if (args.Length == 2 && args[0] == "--desktop-cert-create")
{
    DesktopCertificate.Create(args[1]);
    return;
}

// The raw args are passed so command-line values are layered into builder.Configuration along with
// the usual sources.
var builder = WebApplication.CreateBuilder(args);
// Assigned before the desktop registration, validation and service setup below, so from here on
// ConfigProvider.Config holds the same configuration object the builder uses.
ConfigProvider.Config = builder.Configuration;
// DesktopRuntime.Enabled is later read from this same configuration to skip the messaging worker,
// add the desktop plan and skip super-admin seeding, so all three choices follow one setting.
DesktopRuntime.Register(builder.Services, builder.Configuration);
// Runs before any service is registered; an exception from it propagates out of the top-level code
// and the host is never built.
StartupValidator.Validate(builder.Configuration, builder.Environment);

// ── Controllers ─────────────────────────────────────────────────────────────
builder.Services.AddControllers()
    .AddJsonOptions(o =>
        o.JsonSerializerOptions.Converters.Add(
            new System.Text.Json.Serialization.JsonStringEnumConverter()));

// ── Database ─────────────────────────────────────────────────────────────────
builder.Services.AddCloudDb();

// ── Identity ────────────────────────────────────────────────────────────────
builder.Services.AddCloudIdentity();

// ── JWT ─────────────────────────────────────────────────────────────────────
builder.Services.AddCloudJwt(builder.Environment);
// Adds a second, named scheme beside the one AddCloudJwt sets up. It takes no options, so all of
// its behaviour lives in TenantMemberAuthentication, and endpoints select it by the name
// "TenantMember".
builder.Services.AddAuthentication()
    .AddScheme<AuthenticationSchemeOptions, TenantMemberAuthentication>(
        "TenantMember", _ => { });
// This delegate runs when the forwarded-header options are first built, not at this line, so a bad
// KnownNetworks value raises its exception at that later point rather than during registration.
builder.Services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(o =>
{
    // Only the client address and scheme are taken from proxy headers; X-Forwarded-Host is not in
    // the set and is left alone.
    o.ForwardedHeaders =
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
        Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
    var networks = (builder.Configuration["ReverseProxy:KnownNetworks"] ?? "")
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    foreach (var network in networks)
    {
        var parts = network.Split('/');
        if (parts.Length != 2 ||
            !System.Net.IPAddress.TryParse(parts[0], out var address) ||
            !int.TryParse(parts[1], out var prefixLength) ||
            prefixLength < 1 ||
            prefixLength > (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128))
        {
            // One malformed entry fails the whole configuration instead of being skipped, so a
            // partial network list is never applied.
            throw new InvalidOperationException("Invalid ReverseProxy:KnownNetworks CIDR");
        }

        // Entries are appended to whatever KnownNetworks already holds; forwarded headers are
        // applied only to requests coming from a known network or proxy.
        o.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(address, prefixLength));
    }
});

// ── Browser session anti-forgery ────────────────────────────────────────────
builder.Services.AddAntiforgery(o =>
{
    // Client code must echo the anti-forgery token in this header for validation to find it.
    o.HeaderName = "X-CGYM-CSRF";
    // Browsers accept a __Host- cookie only when it is Secure, has path / and no Domain, so that
    // name is used only in Production, where the policy below forces Secure.
    o.Cookie.Name = builder.Environment.IsProduction()
        ? "__Host-cgym_antiforgery"
        : "cgym_dev_antiforgery";
    // HttpOnly hides the cookie from page script, and Strict SameSite keeps browsers from sending
    // it on cross-site requests.
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict;
    // Only Development allows the cookie over plain HTTP. Any other environment, Staging included,
    // marks it Secure while still using the dev cookie name, because the name test checks for
    // Production only.
    o.Cookie.SecurePolicy = builder.Environment.IsDevelopment()
        ? Microsoft.AspNetCore.Http.CookieSecurePolicy.SameAsRequest
        : Microsoft.AspNetCore.Http.CookieSecurePolicy.Always;
});
// Without a key path, data protection keeps its default key storage; with one, keys are written to
// that directory.
var dataProtectionKeyPath = builder.Configuration["BrowserSessions:KeyPath"];
if (!string.IsNullOrWhiteSpace(dataProtectionKeyPath))
{
    // A fixed application name plus a shared key directory lets several instances, or a restarted
    // one, decrypt the anti-forgery and cookie payloads issued by the others.
    builder.Services.AddDataProtection()
        .SetApplicationName("cGym.Cloud")
        .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeyPath));
}

// ── CORS ─────────────────────────────────────────────────────────────────────
builder.Services.AddCloudCors(builder.Environment);

// ── Swagger ─────────────────────────────────────────────────────────────────
builder.Services.AddCloudSwagger(builder.Environment);

// ── Application services ─────────────────────────────────────────────────────
builder.Services.AddCloudServices();
// Scoped, so each request or manual scope, such as the startup one that calls
// OfflineReplication.Initialise, gets its own instance.
builder.Services.AddScoped<OfflineLicensingService>();
builder.Services.AddScoped<OfflineReplication>();
builder.Services.AddScoped<ReplicaTransfers>();
builder.Services.AddScoped<FinancialReconciliation>();
builder.Services.AddScoped<OfflineObjects>();

// ── WhatsApp messaging ───────────────────────────────────────────────────────
builder.Services.AddSingleton<WhatsAppRegistry>();
builder.Services.AddScoped<WhatsAppProvider>();             // Cloud API sender
builder.Services.AddScoped<TenantMessagingService>();
// The messaging worker runs only when desktop mode is off, while the recurring-expense worker
// below is registered in both modes.
if (!DesktopRuntime.Enabled(builder.Configuration))
    builder.Services.AddHostedService<TenantMessagingWorker>();
// Named client for WhatsApp Cloud calls: each request is cut off after 15 seconds, and redirects
// come back as responses instead of being followed.
builder.Services.AddHttpClient("whatsapp-cloud", c => c.Timeout = TimeSpan.FromSeconds(15))
    .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
// Raises the hosting diagnostics category to Warning, which silences its per-request start and
// finish information logs.
builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Warning);

// ── Tenant operational systems (inventory/recurring expenses) ────────────────
builder.Services.AddScoped<TenantInventoryService>();
builder.Services.AddScoped<RecurringExpenseService>();
builder.Services.AddScoped<SupportWorkflow>();
// Registered without the desktop check that guards the messaging worker, so it runs in every mode.
builder.Services.AddHostedService<RecurringExpenseWorker>();
CloudServer.Integrations.CAccess.CAccessBridgeRegistration.AddCAccessBridge(
    builder.Services,
    builder.Configuration);

// ── API behavior ─────────────────────────────────────────────────────────────
builder.Services.AddCloudApiBehavior();

// ── AutoMapper ───────────────────────────────────────────────────────────────
builder.Services.AddAutoMapper(cfg => { }, typeof(Program));

// ── Rate limiting ────────────────────────────────────────────────────────────
builder.Services.AddRateLimiter(o =>
{
    // Limits each remote IP to 10 requests per one-minute fixed window. The queue is zero, so the
    // 11th attempt in that minute is rejected at once instead of waiting. Requests with no remote
    // address all share the single "unknown" partition. The address used is the one left by
    // UseForwardedHeaders, which runs before UseRateLimiter.
    o.AddPolicy("login", ctx =>
        RateLimitPartition.GetFixedWindowLimiter(
            ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 10,
                Window = TimeSpan.FromMinutes(1),
                QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst,
                QueueLimit = 0
            }));
    // Uses the same per-IP scheme as login but allows 120 calls per minute; queue order is left at
    // its default since nothing is ever queued.
    o.AddPolicy("whatsapp-webhook", ctx =>
        RateLimitPartition.GetFixedWindowLimiter(
            ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = 120,
                Window = TimeSpan.FromMinutes(1),
                QueueLimit = 0
            }));
    // Without this the limiter answers rejected requests with 503; clients get 429 instead.
    o.RejectionStatusCode = 429;
});

var app = builder.Build();
// Added first, so it wraps every later middleware and endpoint.
app.UseOperationalErrors();
// Throws at startup if no IHttpContextAccessor was registered; CurrentUser receives the accessor
// once, from the root provider.
CurrentUser.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
// Turns a CashShiftRequiredException from any later middleware or endpoint into a 409 with body
// {error, code: "open-cash-shift"}. Callers can then tell the missing cash shift apart from other
// conflicts. Other exceptions are not caught here and travel outward to UseOperationalErrors.
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (CashShiftRequiredException ex)
    {
        // Once headers are sent the status can no longer change, so the exception is rethrown to
        // the outer handler.
        if (context.Response.HasStarted) throw;
        context.Response.StatusCode = StatusCodes.Status409Conflict;
        await context.Response.WriteAsJsonAsync(new
        {
            error = ex.Message,
            code = "open-cash-shift"
        });
    }
});
// Runs before the guards, CORS, rate limiting and authentication, so all of them see the client
// address and scheme taken from the proxy.
app.UseForwardedHeaders();
// This and the device proof sit ahead of UseStaticFiles, so they run for static file requests as
// well as for API calls.
app.Use(DesktopRuntime.Guard);
app.Use(DesktopDeviceProof.Middleware);
app.UseStaticFiles();
app.UseRouting();
// Sits between routing and authentication, as ASP.NET Core requires; the policy name must match
// one registered by AddCloudCors.
app.UseCors("AllowPortals");
// Comes after routing so the endpoint's named policy is known, and before authentication so
// throttled requests skip credential checks.
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
// This and the replica lock come after authentication and authorization, so they see the
// authenticated user.
app.Use(BrowserSessionSecurity.ValidateCookieWrites);
app.Use(TenantReplicaLock.Middleware);

// ── Swagger ─────────────────────────────────────────────────────────────────
app.UseSwagger(opt => opt.RouteTemplate = "cloud-api/swagger/{documentName}/swagger.json");
// Each document URL must match a document generated by AddCloudSwagger under the route template
// above. The device document is listed only in Development.
app.UseSwaggerUI(opt =>
{
    opt.RoutePrefix = "cloud-api/swagger";
    opt.SwaggerEndpoint("/cloud-api/swagger/super-admin/swagger.json", "Super Admin API");
    opt.SwaggerEndpoint("/cloud-api/swagger/gym-owner/swagger.json",   "Gym Owner API");
    opt.SwaggerEndpoint("/cloud-api/swagger/tenant/swagger.json",      "Tenant Operations API");
    opt.SwaggerEndpoint("/cloud-api/swagger/public/swagger.json",      "Public API");
    if (app.Environment.IsDevelopment())
        opt.SwaggerEndpoint("/cloud-api/swagger/device/swagger.json",  "Device API (internal — dev only)");
    opt.DocumentTitle = "cGym Cloud · Coda";
    // Keeps entered authorization values across reloads of the UI page.
    opt.EnablePersistAuthorization();
    opt.EnableDeepLinking();
});

// ── Root redirect ────────────────────────────────────────────────────────────
app.MapGet("/cloud-api", () => Results.Redirect("/cloud-api/swagger", permanent: false));

// Captured by the health-check lambda; it stays false until every startup step below has
// completed.
var isReady = false;
// Answers 200 with the current UTC time only when isReady is set and the database accepts a
// connection; any other case answers 503 with no body.
app.MapGet("/cloud-api/healthz", async (CloudDb db) =>
    isReady && await db.Database.CanConnectAsync()
        ? Results.Ok(new { status = "ok", at = DateTime.UtcNow })
        : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));

// ── Controllers ───────────────────────────────────────────────────────────────
app.MapControllers();

// ── Migrations + seed with retry ─────────────────────────────────────────────
using (var scope = app.Services.CreateScope())
{
    // A scope is created because no request scope exists yet; every service below comes from this
    // one scope and is disposed when the block ends.
    var sp = scope.ServiceProvider;
    var db = sp.GetRequiredService<CloudDb>();

    // The gate is held until this scope block ends, so migration, seeding and all the schema
    // statements below run while it is held.
    await using var preparationGate = await StartupDatabaseGate.AcquireAsync(
        db.Database.GetConnectionString());
    var startupLog = sp.GetRequiredService<ILoggerFactory>().CreateLogger("StartupMigration");
    // Failed attempts 1–5 are logged and retried after 5 seconds. The filter stops matching at
    // attempt 6, so a sixth failure propagates and ends startup: at worst six tries and about 25
    // seconds of waiting.
    for (var attempt = 1; ; attempt++)
    {
        try { await db.Database.MigrateAsync(); break; }
        catch (Exception ex) when (attempt < 6)
        {
            startupLog.LogWarning(ex, "Migration attempt {Attempt}/5 failed; retrying in 5 s…", attempt);
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    // If any seeding step throws, the transaction is disposed without a commit, which rolls it
    // back and frees the lock.
    await using (var seedTransaction = await db.Database.BeginTransactionAsync())
    {
        // Takes a transaction-scoped advisory lock, so a second instance blocks here until this
        // transaction commits or rolls back. Seeding therefore never runs twice at once. The same
        // key is taken again before the license signer step below.
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(724913602)");
        var roleManager = sp.GetRequiredService<Microsoft.AspNetCore.Identity.RoleManager<CloudRole>>();
        await Seeder.EnsureRoles(roleManager);
        await Seeder.EnsurePlans(db);
        // The desktop plan is added only in desktop mode, and the super admin only outside it.
        if (DesktopRuntime.Enabled(builder.Configuration)) await Seeder.EnsureDesktopPlan(db);
        await Seeder.EnsureCreditPackages(db);

        var userManager = sp.GetRequiredService<Microsoft.AspNetCore.Identity.UserManager<CloudUser>>();
        var env = sp.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>();
        if (!DesktopRuntime.Enabled(builder.Configuration))
            await Seeder.EnsureSuperAdmin(userManager, builder.Configuration, env);
        // Committing also releases the advisory lock.
        await seedTransaction.CommitAsync();
    }

    // These statements run after MigrateAsync and use IF NOT EXISTS, so running them again on
    // every start changes nothing once the columns, indexes and tables exist.
    await db.Database.ExecuteSqlRawAsync(@"
        ALTER TABLE cloud.""CloudSystemSettings""
            ADD COLUMN IF NOT EXISTS ""DeletedAt"" timestamp with time zone;

        ALTER TABLE cloud.""PaymentRequests""
            ADD COLUMN IF NOT EXISTS ""ProofFileName"" character varying(512),
            ADD COLUMN IF NOT EXISTS ""ProofContentType"" character varying(256);
    ");
    await db.Database.ExecuteSqlRawAsync(@"
        ALTER TABLE cloud.""Invoices""
            ADD COLUMN IF NOT EXISTS ""StripeSessionId"" character varying(256),
            ADD COLUMN IF NOT EXISTS ""PaymentSource""   character varying(64);

        ALTER TABLE cloud.""PaymentRequests""
            ADD COLUMN IF NOT EXISTS ""PaymentSource""   character varying(64);
    ");
    // RegistrationSource is NOT NULL with a default, so existing Gyms rows get 'admin' when the
    // column is added.
    await db.Database.ExecuteSqlRawAsync(@"
        ALTER TABLE cloud.""Gyms""
            ADD COLUMN IF NOT EXISTS ""GymCode"" character varying(16),
            ADD COLUMN IF NOT EXISTS ""RegistrationSource"" character varying(32) NOT NULL DEFAULT 'admin';
    ");
    // Partial unique index: any number of gyms may have no code (NULL), but two gyms with the same
    // non-null code are rejected.
    await db.Database.ExecuteSqlRawAsync(@"
        CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Gyms_GymCode""
            ON cloud.""Gyms"" (""GymCode"") WHERE ""GymCode"" IS NOT NULL;
    ");
    // The unique indexes carry business rules: one achievement per member and Type, one
    // participant row per member and challenge, one referral code per member, globally unique
    // codes, one reward-preference row per member, and one health snapshot per member and week.
    // Deleting a challenge cascades to its participants. The indexes ignore IsDeleted, so a
    // soft-deleted row still blocks a new row with the same key.
    await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS cloud.""MemberAchievements"" (
    ""Id""                  uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""            uuid         NOT NULL,
    ""HomeGymId""           uuid         NOT NULL,
    ""Type""                integer      NOT NULL,
    ""UnlockedAt""          timestamptz  NOT NULL DEFAULT now(),
    ""CreditsAwarded""      bigint       NOT NULL DEFAULT 0,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberAchievements"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberAchievements_MemberId_Type""
    ON cloud.""MemberAchievements"" (""MemberId"", ""Type"");
CREATE INDEX IF NOT EXISTS ""IX_MemberAchievements_MemberId""
    ON cloud.""MemberAchievements"" (""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""Challenges"" (
    ""Id""            uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""TitleAr""       varchar(256) NOT NULL DEFAULT '',
    ""TitleEn""       varchar(256) NOT NULL DEFAULT '',
    ""DescriptionAr"" text,
    ""DescriptionEn"" text,
    ""GoalType""      integer      NOT NULL DEFAULT 1,
    ""TargetCount""   integer      NOT NULL DEFAULT 1,
    ""StartsAt""      timestamptz  NOT NULL DEFAULT now(),
    ""EndsAt""        timestamptz  NOT NULL DEFAULT now(),
    ""RewardCredits"" bigint       NOT NULL DEFAULT 0,
    ""Status""        integer      NOT NULL DEFAULT 0,
    ""CreatedAt""     timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""     timestamptz,
    ""DeletedAt""     timestamptz,
    ""IsDeleted""     boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_Challenges"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_Challenges_Status_EndsAt""
    ON cloud.""Challenges"" (""Status"", ""EndsAt"");

CREATE TABLE IF NOT EXISTS cloud.""ChallengeParticipants"" (
    ""Id""                  uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""ChallengeId""         uuid        NOT NULL REFERENCES cloud.""Challenges""(""Id"") ON DELETE CASCADE,
    ""MemberId""            uuid        NOT NULL,
    ""HomeGymId""           uuid        NOT NULL,
    ""Progress""            integer     NOT NULL DEFAULT 0,
    ""Status""              integer     NOT NULL DEFAULT 0,
    ""CompletedAt""         timestamptz,
    ""RewardedAt""          timestamptz,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ChallengeParticipants"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ChallengeParticipants_ChallengeId_MemberId""
    ON cloud.""ChallengeParticipants"" (""ChallengeId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_ChallengeParticipants_MemberId_Status""
    ON cloud.""ChallengeParticipants"" (""MemberId"", ""Status"");

CREATE TABLE IF NOT EXISTS cloud.""ReferralCodes"" (
    ""Id""             uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""       uuid        NOT NULL,
    ""HomeGymId""      uuid        NOT NULL,
    ""Code""           varchar(16) NOT NULL,
    ""TimesUsed""      integer     NOT NULL DEFAULT 0,
    ""TimesConverted"" integer     NOT NULL DEFAULT 0,
    ""CreatedAt""      timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""      timestamptz,
    ""DeletedAt""      timestamptz,
    ""IsDeleted""      boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ReferralCodes"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ReferralCodes_Code""
    ON cloud.""ReferralCodes"" (""Code"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ReferralCodes_MemberId""
    ON cloud.""ReferralCodes"" (""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""ReferralRewards"" (
    ""Id""                      uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""ReferrerId""              uuid        NOT NULL,
    ""ReferrerGymId""           uuid        NOT NULL,
    ""RefereeMemberId""         uuid        NOT NULL,
    ""RefereeGymId""            uuid        NOT NULL,
    ""ReferralCode""            varchar(16) NOT NULL,
    ""Status""                  integer     NOT NULL DEFAULT 0,
    ""FirstVisitAt""            timestamptz,
    ""ReferrerCreditsAwarded""  bigint      NOT NULL DEFAULT 0,
    ""RefereeCreditsAwarded""   bigint      NOT NULL DEFAULT 0,
    ""ReferrerTransactionId""   uuid,
    ""RefereeTransactionId""    uuid,
    ""CreatedAt""               timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""               timestamptz,
    ""DeletedAt""               timestamptz,
    ""IsDeleted""               boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_ReferralRewards"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_ReferralRewards_ReferrerId""
    ON cloud.""ReferralRewards"" (""ReferrerId"");
CREATE INDEX IF NOT EXISTS ""IX_ReferralRewards_RefereeMemberId_Status""
    ON cloud.""ReferralRewards"" (""RefereeMemberId"", ""Status"");

CREATE TABLE IF NOT EXISTS cloud.""MemberRewardPreferences"" (
    ""Id""                   uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""             uuid        NOT NULL,
    ""LeaderboardOptIn""     boolean     NOT NULL DEFAULT true,
    ""ActivityRewardsOptIn"" boolean     NOT NULL DEFAULT true,
    ""CreatedAt""            timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""            timestamptz,
    ""DeletedAt""            timestamptz,
    ""IsDeleted""            boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberRewardPreferences"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberRewardPreferences_MemberId""
    ON cloud.""MemberRewardPreferences"" (""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""MemberHealthSnapshots"" (
    ""Id""                  uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""MemberId""            uuid        NOT NULL,
    ""HomeGymId""           uuid        NOT NULL,
    ""WeekStartDate""       timestamptz NOT NULL,
    ""StepCount""           bigint      NOT NULL DEFAULT 0,
    ""Source""              varchar(64),
    ""RewardApplied""       boolean     NOT NULL DEFAULT false,
    ""CreditsAwarded""      bigint      NOT NULL DEFAULT 0,
    ""WalletTransactionId"" uuid,
    ""CreatedAt""           timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_MemberHealthSnapshots"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_MemberHealthSnapshots_MemberId_WeekStartDate""
    ON cloud.""MemberHealthSnapshots"" (""MemberId"", ""WeekStartDate"");
CREATE INDEX IF NOT EXISTS ""IX_MemberHealthSnapshots_RewardApplied_WeekStartDate""
    ON cloud.""MemberHealthSnapshots"" (""RewardApplied"", ""WeekStartDate"");
    ");
    // Tenant tables go through StartupDatabaseGate.BootstrapTablesAsync rather than a plain
    // ExecuteSqlRawAsync. Every index leads with GymId except the unique booking index, which
    // allows one row per session and member, cancelled ones included. Receipt numbers are unique
    // per gym and default to 0, so two payments in one gym left at the default would collide.
    // TenantSettings allows one row per gym.
    await StartupDatabaseGate.BootstrapTablesAsync(db, @"
CREATE TABLE IF NOT EXISTS cloud.""TenantGymMembers"" (
    ""Id""          uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""       uuid         NOT NULL,
    ""FullName""    varchar(256) NOT NULL,
    ""PhoneNumber"" varchar(32),
    ""Email""       varchar(256),
    ""Notes""       text,
    ""Gender""      varchar(16),
    ""BirthDate""   timestamptz,
    ""PhotoUrl""    text,
    ""Status""      varchar(32)  NOT NULL DEFAULT 'Active',
    ""CreatedAt""   timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""   timestamptz,
    ""DeletedAt""   timestamptz,
    ""IsDeleted""   boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantGymMembers"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_IsDeleted""
    ON cloud.""TenantGymMembers"" (""GymId"", ""IsDeleted"");
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_PhoneNumber""
    ON cloud.""TenantGymMembers"" (""GymId"", ""PhoneNumber"");
CREATE INDEX IF NOT EXISTS ""IX_TenantGymMembers_GymId_Status""
    ON cloud.""TenantGymMembers"" (""GymId"", ""Status"");

CREATE TABLE IF NOT EXISTS cloud.""TenantPlans"" (
    ""Id""           uuid          NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""        uuid          NOT NULL,
    ""Name""         varchar(256)  NOT NULL,
    ""DurationDays"" integer       NOT NULL DEFAULT 30,
    ""Price""        numeric(18,2) NOT NULL DEFAULT 0,
    ""Currency""     varchar(8)    NOT NULL DEFAULT 'IQD',
    ""ClassCredits"" integer,
    ""IsActive""     boolean       NOT NULL DEFAULT true,
    ""Notes""        text,
    ""CreatedAt""    timestamptz   NOT NULL DEFAULT now(),
    ""UpdatedAt""    timestamptz,
    ""DeletedAt""    timestamptz,
    ""IsDeleted""    boolean       NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantPlans"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantPlans_GymId_IsDeleted""
    ON cloud.""TenantPlans"" (""GymId"", ""IsDeleted"");

CREATE TABLE IF NOT EXISTS cloud.""TenantMemberships"" (
    ""Id""                  uuid          NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""               uuid          NOT NULL,
    ""MemberId""            uuid          NOT NULL,
    ""PlanId""              uuid          NOT NULL,
    ""AmountPaid""          numeric(18,2) NOT NULL DEFAULT 0,
    ""Currency""            varchar(8)    NOT NULL DEFAULT 'IQD',
    ""StartDate""           timestamptz   NOT NULL,
    ""EndDate""             timestamptz   NOT NULL,
    ""Status""              varchar(32)   NOT NULL DEFAULT 'Active',
    ""FreezeRemainingDays"" integer,
    ""FrozenAt""            timestamptz,
    ""Notes""               text,
    ""CreatedAt""           timestamptz   NOT NULL DEFAULT now(),
    ""UpdatedAt""           timestamptz,
    ""DeletedAt""           timestamptz,
    ""IsDeleted""           boolean       NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantMemberships"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_MemberId""
    ON cloud.""TenantMemberships"" (""GymId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_Status""
    ON cloud.""TenantMemberships"" (""GymId"", ""Status"");
CREATE INDEX IF NOT EXISTS ""IX_TenantMemberships_GymId_EndDate""
    ON cloud.""TenantMemberships"" (""GymId"", ""EndDate"");

CREATE TABLE IF NOT EXISTS cloud.""TenantPayments"" (
    ""Id""            uuid          NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""         uuid          NOT NULL,
    ""MemberId""      uuid          NOT NULL,
    ""MembershipId""  uuid,
    ""Amount""        numeric(18,2) NOT NULL DEFAULT 0,
    ""Currency""      varchar(8)    NOT NULL DEFAULT 'IQD',
    ""Method""        varchar(32)   NOT NULL DEFAULT 'Cash',
    ""Reference""     text,
    ""ReceiptNumber"" bigint        NOT NULL DEFAULT 0,
    ""PaidAt""        timestamptz   NOT NULL DEFAULT now(),
    ""Notes""         text,
    ""CreatedAt""     timestamptz   NOT NULL DEFAULT now(),
    ""UpdatedAt""     timestamptz,
    ""DeletedAt""     timestamptz,
    ""IsDeleted""     boolean       NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantPayments"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_MemberId""
    ON cloud.""TenantPayments"" (""GymId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_PaidAt""
    ON cloud.""TenantPayments"" (""GymId"", ""PaidAt"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantPayments_GymId_ReceiptNumber""
    ON cloud.""TenantPayments"" (""GymId"", ""ReceiptNumber"");

CREATE TABLE IF NOT EXISTS cloud.""TenantAttendanceLogs"" (
    ""Id""           uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""        uuid        NOT NULL,
    ""MemberId""     uuid        NOT NULL,
    ""CheckedInAt""  timestamptz NOT NULL DEFAULT now(),
    ""Source""       varchar(32) NOT NULL DEFAULT 'manual',
    ""Notes""        text,
    ""CreatedAt""    timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""    timestamptz,
    ""DeletedAt""    timestamptz,
    ""IsDeleted""    boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantAttendanceLogs"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantAttendanceLogs_GymId_CheckedInAt""
    ON cloud.""TenantAttendanceLogs"" (""GymId"", ""CheckedInAt"");
CREATE INDEX IF NOT EXISTS ""IX_TenantAttendanceLogs_GymId_MemberId""
    ON cloud.""TenantAttendanceLogs"" (""GymId"", ""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""TenantClassSessions"" (
    ""Id""              uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""           uuid        NOT NULL,
    ""Title""           varchar(256) NOT NULL,
    ""TrainerName""     varchar(256),
    ""StartsAt""        timestamptz  NOT NULL,
    ""DurationMinutes"" integer      NOT NULL DEFAULT 60,
    ""Capacity""        integer      NOT NULL DEFAULT 20,
    ""CurrentBookings"" integer      NOT NULL DEFAULT 0,
    ""Location""        varchar(256),
    ""IsCancelled""     boolean      NOT NULL DEFAULT false,
    ""Notes""           text,
    ""CreatedAt""       timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""       timestamptz,
    ""DeletedAt""       timestamptz,
    ""IsDeleted""       boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantClassSessions"" PRIMARY KEY (""Id"")
);
CREATE INDEX IF NOT EXISTS ""IX_TenantClassSessions_GymId_StartsAt""
    ON cloud.""TenantClassSessions"" (""GymId"", ""StartsAt"");
CREATE INDEX IF NOT EXISTS ""IX_TenantClassSessions_GymId_IsCancelled""
    ON cloud.""TenantClassSessions"" (""GymId"", ""IsCancelled"");

CREATE TABLE IF NOT EXISTS cloud.""TenantClassBookings"" (
    ""Id""          uuid        NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""       uuid        NOT NULL,
    ""SessionId""   uuid        NOT NULL,
    ""MemberId""    uuid        NOT NULL,
    ""Status""      varchar(32) NOT NULL DEFAULT 'Confirmed',
    ""CancelledAt"" timestamptz,
    ""CreatedAt""   timestamptz NOT NULL DEFAULT now(),
    ""UpdatedAt""   timestamptz,
    ""DeletedAt""   timestamptz,
    ""IsDeleted""   boolean     NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantClassBookings"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantClassBookings_SessionId_MemberId""
    ON cloud.""TenantClassBookings"" (""SessionId"", ""MemberId"");
CREATE INDEX IF NOT EXISTS ""IX_TenantClassBookings_GymId_MemberId""
    ON cloud.""TenantClassBookings"" (""GymId"", ""MemberId"");

CREATE TABLE IF NOT EXISTS cloud.""TenantSettings"" (
    ""Id""           uuid         NOT NULL DEFAULT gen_random_uuid(),
    ""GymId""        uuid         NOT NULL,
    ""LogoUrl""      text,
    ""PrimaryColor"" varchar(32),
    ""AccentColor""  varchar(32),
    ""NameOverride"" varchar(256),
    ""AddressLine""  varchar(512),
    ""PhoneNumber""  varchar(32),
    ""WhatsApp""     varchar(32),
    ""OpenHours""    text,
    ""CreatedAt""    timestamptz  NOT NULL DEFAULT now(),
    ""UpdatedAt""    timestamptz,
    ""DeletedAt""    timestamptz,
    ""IsDeleted""    boolean      NOT NULL DEFAULT false,
    CONSTRAINT ""PK_TenantSettings"" PRIMARY KEY (""Id"")
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_TenantSettings_GymId""
    ON cloud.""TenantSettings"" (""GymId"");
    ");
}

// ── License signing key ──────────────────────────────────────────────────────
using (var scope = app.Services.CreateScope())
{
    // A fresh scope and transaction hold the same advisory lock key as seeding while LicenseSigner
    // is constructed.
    var db = scope.ServiceProvider.GetRequiredService<CloudDb>();
    await using var transaction = await db.Database.BeginTransactionAsync();
    await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(724913602)");
    // Resolved from the root provider only for the effect of constructing it; the returned
    // instance is discarded.
    app.Services.GetRequiredService<LicenseSigner>();
    // Nothing is written through db here; the commit ends the transaction and so releases the
    // lock.
    await transaction.CommitAsync();
}
// Replication is initialised in its own scope, after the signer step and before isReady is set.
using (var scope = app.Services.CreateScope())
    await scope.ServiceProvider.GetRequiredService<OfflineReplication>().Initialise();
// Reached only if every step above succeeded; an exception anywhere above stops startup before
// this line.
isReady = true;

// Listening starts only now, after all database preparation; WaitForShutdownAsync then blocks
// until the host is told to stop.
await app.StartAsync();
await app.WaitForShutdownAsync();
