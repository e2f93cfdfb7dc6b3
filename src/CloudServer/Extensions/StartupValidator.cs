/*
 * Collects each missing setting (the "C_str" connection string, the JWT issuer, a JWT secret
 * shorter than 32 characters) and throws once, naming them all with the environment name, so
 * startup fails before any service runs.
 */
namespace CloudServer.Extensions;

/// <summary>Refuses to start without the settings the program cannot run without.</summary>
public static class StartupValidator
{
    public static void Validate(IConfiguration cfg, IWebHostEnvironment env)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(cfg.GetConnectionString("C_str"))) missing.Add("ConnectionStrings:C_str");
        if (string.IsNullOrWhiteSpace(cfg["Jwt:Issuer"])) missing.Add("Jwt:Issuer");
        if (CloudServiceExtensions.JwtSecret(cfg).Length < 32) missing.Add("Jwt:SecretKey or CLOUD_JWT_SECRET (at least 32 characters)");
        if (missing.Count > 0)
            throw new InvalidOperationException($"Missing or invalid settings ({env.EnvironmentName}): " + string.Join(", ", missing));
    }
}
