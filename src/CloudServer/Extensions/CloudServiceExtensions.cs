/*
 * Each method adds one group of registrations to the service collection, and all read settings
 * through Config, which throws until ConfigProvider.Config has been set. The JWT secret and the
 * CORS origins take an environment variable before the configuration file. Bearer authentication
 * accepts a header token or the browser session cookie, then checks each validated token against
 * the user's active flag, security stamp and browser session. The payout, occupancy and rewards
 * background services are added only when the desktop runtime is off.
 */
using System.Text;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;

namespace CloudServer.Extensions;

/// <summary>The service registrations Program.cs makes, read from <see cref="ConfigProvider.Config"/>.</summary>
public static class CloudServiceExtensions
{
    /// <summary>
    /// Evaluated on every access, so each registration method must run after ConfigProvider.Config
    /// is assigned.
    /// </summary>
    private static IConfiguration Config => ConfigProvider.Config
        ?? throw new InvalidOperationException("ConfigProvider.Config must be set before the services are added");

    /// <summary>
    /// The same resolution signs nothing here but feeds both token validation and
    /// StartupValidator's 32-character check; with neither source set it yields an empty string.
    /// </summary>
    public static string JwtSecret(IConfiguration cfg) =>
        Environment.GetEnvironmentVariable("CLOUD_JWT_SECRET") ?? cfg["Jwt:SecretKey"] ?? "";

    public static IServiceCollection AddCloudDb(this IServiceCollection services)
    {
        // The connection string is named "C_str" and a missing one stops startup here.
        var connection = Config.GetConnectionString("C_str")
            ?? throw new InvalidOperationException("ConnectionStrings:C_str is required");
        return services.AddDbContext<CloudDb>(o => o.UseNpgsql(connection));
    }

    public static IServiceCollection AddCloudIdentity(this IServiceCollection services)
    {
        // Emails must be unique, and five failed sign-ins lock the account for fifteen minutes.
        services.AddIdentityCore<CloudUser>(o =>
            {
                o.User.RequireUniqueEmail = true;
                o.Lockout.MaxFailedAccessAttempts = 5;
                o.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            })
            .AddRoles<CloudRole>()
            .AddEntityFrameworkStores<CloudDb>()
            .AddDefaultTokenProviders();
        return services;
    }

    public static IServiceCollection AddCloudJwt(this IServiceCollection services, IWebHostEnvironment env)
    {
        // The one issuer value is demanded as both issuer and audience of every token.
        var issuer = Config["Jwt:Issuer"];
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o =>
            {
                // With a one-minute skew, a token whose expiry passed less than a minute ago still
                // validates.
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true, ValidIssuer = issuer,
                    ValidateAudience = true, ValidAudience = issuer,
                    ValidateLifetime = true, ClockSkew = TimeSpan.FromMinutes(1),
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(JwtSecret(Config)))
                };
                o.Events = new JwtBearerEvents
                {
                    // A browser session carries its token in the HttpOnly session cookie instead of the header.
                    OnMessageReceived = context =>
                    {
                        // The cookie is used only when no Authorization header is present, and the
                        // Items flag records for later code that this request authenticated by
                        // cookie.
                        if (string.IsNullOrEmpty(context.Request.Headers.Authorization) &&
                            context.Request.Cookies.TryGetValue(BrowserSessionSecurity.CookieName(env), out var cookie) &&
                            !string.IsNullOrEmpty(cookie))
                        {
                            context.Token = cookie;
                            context.HttpContext.Items[BrowserSessionSecurity.CookieItem] = true;
                        }
                        return Task.CompletedTask;
                    },
                    // A staff token dies with its user's security stamp, and a cookie token with its browser session.
                    OnTokenValidated = async context =>
                    {
                        // Tokens lacking a stamp claim or a parsable user id return here without
                        // the database checks below.
                        var principal = context.Principal!;
                        var stamp = principal.FindFirst(JwtTokenHelper.StampClaim)?.Value;
                        if (stamp == null || !Guid.TryParse(principal.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var userId)) return;
                        var db = context.HttpContext.RequestServices.GetRequiredService<CloudDb>();
                        var user = await db.Users.AsNoTracking().Where(u => u.Id == userId)
                            .Select(u => new { u.IsActive, u.SecurityStamp }).SingleOrDefaultAsync();
                        // Each validated token costs a database read, so deactivating a user or
                        // changing the security stamp ends existing tokens at their next request.
                        if (user == null || !user.IsActive || user.SecurityStamp != stamp) { context.Fail("Session ended"); return; }
                        // A token carrying a browser session claim also needs that session to
                        // belong to the user, be unrevoked and not yet expired.
                        if (Guid.TryParse(principal.FindFirst(JwtTokenHelper.BrowserSessionClaim)?.Value, out var session) &&
                            !await db.BrowserSessions.AnyAsync(s => s.Id == session && s.UserId == userId && s.RevokedAt == null && s.ExpiresAt > DateTime.UtcNow))
                            context.Fail("Session ended");
                    }
                };
            });
        services.AddAuthorization();
        return services;
    }

    public static IServiceCollection AddCloudCors(this IServiceCollection services, IWebHostEnvironment env)
    {
        // Origins may be separated by commas or semicolons; blanks are dropped and entries
        // trimmed.
        var origins = (Environment.GetEnvironmentVariable("CLOUD_CORS_ORIGINS") ?? Config["Cors:AllowedOrigins"] ?? "")
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return services.AddCors(o => o.AddPolicy("AllowPortals", p =>
        {
            // An explicit list wins; otherwise development allows any loopback origin and other
            // environments allow none, and credentials are allowed so the session cookie crosses
            // origins.
            if (origins.Length > 0) p.WithOrigins(origins);
            else if (env.IsDevelopment()) p.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var u) && u.IsLoopback);
            else p.SetIsOriginAllowed(_ => false);
            p.AllowAnyHeader().AllowAnyMethod().AllowCredentials();
        }));
    }

    /// <summary>
    /// Group names that SwaggerGroup attributes refer to; "device" is published only in
    /// development.
    /// </summary>
    public static readonly (string Name, string Title)[] SwaggerDocuments =
    [
        ("super-admin", "Super Admin API"), ("gym-owner", "Gym Owner API"), ("tenant", "Tenant Operations API"),
        ("public", "Public API"), ("device", "Device API")
    ];

    public static IServiceCollection AddCloudSwagger(this IServiceCollection services, IWebHostEnvironment env)
    {
        services.AddEndpointsApiExplorer();
        return services.AddSwaggerGen(c =>
        {
            // Skips the device document outside development.
            foreach (var (name, title) in SwaggerDocuments.Where(d => d.Name != "device" || env.IsDevelopment()))
                c.SwaggerDoc(name, new OpenApiInfo { Title = "cGym Cloud · " + title, Version = "v1" });
            // Each action is listed in the documents its SwaggerGroup (on the action or its controller) names.
            c.DocInclusionPredicate((doc, api) =>
                api.ActionDescriptor is ControllerActionDescriptor action &&
                (action.MethodInfo.GetCustomAttributes(typeof(SwaggerGroupAttribute), true)
                    .Concat(action.ControllerTypeInfo.GetCustomAttributes(typeof(SwaggerGroupAttribute), true))
                    .Cast<SwaggerGroupAttribute>().FirstOrDefault()?.GroupNames.Contains(doc) ?? false));
            // Nested type names use '.' instead of '+', and full names keep same-named types from
            // different namespaces apart.
            c.CustomSchemaIds(t => t.FullName?.Replace('+', '.'));
            // When two actions share a route and method, only the first is documented.
            c.ResolveConflictingActions(actions => actions.First());
            c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.Http, Scheme = "bearer", BearerFormat = "JWT", In = ParameterLocation.Header,
                Description = "The token from POST /cloud-api/auth/login"
            });
            // Every operation is marked as needing the bearer token.
            c.AddSecurityRequirement(doc => new OpenApiSecurityRequirement { [new OpenApiSecuritySchemeReference("Bearer", doc)] = [] });
        });
    }

    public static IServiceCollection AddCloudServices(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        // The signer is built once on first resolution, through a temporary scope because CloudDb
        // is scoped; that scope and its context are disposed as soon as Load returns.
        services.AddSingleton(sp =>
        {
            using var scope = sp.CreateScope();
            return LicenseSigner.Load(scope.ServiceProvider.GetRequiredService<CloudDb>());
        });
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<ISuperAdminService, SuperAdminService>();
        services.AddScoped<ISuperAdminExtras, SuperAdminExtras>();
        services.AddScoped<IDiscoveryService, DiscoveryService>();
        services.AddScoped<IGymOwnerService, GymOwnerService>();
        services.AddScoped<IGymOwnerExtras, GymOwnerExtras>();
        services.AddScoped<IStripeService, StripeService>();
        services.AddScoped<ITenantPaymentService, TenantPaymentService>();
        services.AddScoped<ITenantBookingService, TenantBookingService>();
        services.AddScoped<MemberRenewalService>();
        services.AddHostedService<MembershipExpiryService>();
        services.AddScoped<IDeviceService, DeviceService>();
        services.AddScoped<IWalletService, WalletService>();
        services.AddScoped<ICreditEngineService, CreditEngineService>();
        services.AddScoped<INetworkAccessService, NetworkAccessService>();
        services.AddScoped<IRewardsService, RewardsService>();
        // Payouts, network peak pricing and member rewards are the platform's: a desktop replica of one gym computes neither.
        if (!Desktop.DesktopRuntime.Enabled(Config)) services.AddHostedService<PayoutSchedulerService>();
        if (!Desktop.DesktopRuntime.Enabled(Config)) services.AddHostedService<OccupancyMonitorService>();
        if (!Desktop.DesktopRuntime.Enabled(Config)) services.AddHostedService<RewardsSchedulerService>();
        return services;
    }

    /// <summary>
    /// Model-validation failures become a 400 with ApiResponse.Fail, every error message joined by
    /// "; " and prefixed with its field name when it has one.
    /// </summary>
    public static IServiceCollection AddCloudApiBehavior(this IServiceCollection services) =>
        services.Configure<ApiBehaviorOptions>(o => o.InvalidModelStateResponseFactory = context =>
            new BadRequestObjectResult(ApiResponse<object>.Fail(string.Join("; ", context.ModelState
                .Where(e => e.Value?.Errors.Count > 0)
                .SelectMany(e => e.Value!.Errors.Select(x => string.IsNullOrEmpty(e.Key) ? x.ErrorMessage : e.Key + ": " + x.ErrorMessage))))));
}
