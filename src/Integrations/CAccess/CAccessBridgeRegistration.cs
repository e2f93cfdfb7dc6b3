/*
 * Binds the CAccessCloud configuration section and validates it only when the bridge is enabled.
 * It then clamps the poll interval and registers the bridge singletons, a named HTTP client and
 * the hosted worker.
 */
namespace CloudServer.Integrations.CAccess;

public static class CAccessBridgeRegistration
{
    public static IServiceCollection AddCAccessBridge(this IServiceCollection services, IConfiguration config)
    {
        var settings = config.GetSection("CAccessCloud").Get<CAccessSettings>() ?? new CAccessSettings();
        // Only an absolute https URL passes. None of the BaseUrl, Token, SiteCode or GymId checks
        // run when Enabled is false.
        var valid = Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out var endpoint) && endpoint.Scheme == Uri.UriSchemeHttps;
        if (settings.Enabled && (!valid || string.IsNullOrWhiteSpace(settings.Token) || string.IsNullOrWhiteSpace(settings.SiteCode) || settings.GymId == Guid.Empty))
            throw new InvalidOperationException("CAccess bridge requires HTTPS BaseUrl, Token, SiteCode and GymId");
        // Negative scheduler input must be impossible, not a disguised spin-loop.
        settings.PollSeconds = Math.Clamp(settings.PollSeconds, 30, 3600);
        services.AddSingleton(settings);
        services.AddSingleton<CAccessBridgeState>();
        services.AddSingleton<CAccessCredentialProtector>();
        services.AddSingleton<CAccessTenantRegistry>();
        // Clients named caccess-tenant hand 3xx responses back to the caller instead of following
        // them.
        services.AddHttpClient("caccess-tenant").ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { AllowAutoRedirect = false });
        services.AddHostedService<CAccessTenantWorker>();
        return services;
    }
}
