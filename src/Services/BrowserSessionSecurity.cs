/*
 * Supports cookie-based browser sessions. It names and configures the session cookie, encodes a
 * readable metadata token holding the user's id, role, scope, gym, branch and expiry, checks
 * request Origin headers against configured and same-host origins, and provides middleware that
 * enforces antiforgery validation on state-changing cookie-authenticated requests.
 */
using CloudServer.Models.Dtos;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;

namespace CloudServer.Services;

public static class BrowserSessionSecurity
{
    public const string CookieItem = "cGym.browserCookie";
    /// <summary>
    /// The "__Host-" prefix makes browsers accept the cookie only if it is Secure with Path "/" and
    /// no Domain, which Options provides outside development.
    /// </summary>
    public static string CookieName(IWebHostEnvironment env) =>
        env.IsProduction() ? "__Host-cgym_session" : "cgym_dev_session";
    public static bool MetadataToken(string token) =>
        token.StartsWith("ui.", StringComparison.Ordinal) && token.EndsWith(".cookie", StringComparison.Ordinal);

    public static string Metadata(LoginResponse data)
    {
        var exp = new DateTimeOffset(data.ExpiresAt).ToUnixTimeSeconds();
        // Expiry is stored in Unix seconds.
        var value = new { u = data.UserId, r = data.Role, s = data.Scope, g = data.GymId, b = data.BranchId, e = exp };
        var json = System.Text.Json.JsonSerializer.Serialize(value);
        // The JSON is encoded as base64url without padding, then wrapped as "ui.<payload>.cookie";
        // MetadataToken checks only that outer shape.
        var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return "ui." + payload + ".cookie";
    }

    public static CookieOptions Options(IWebHostEnvironment env) => new()
    {
        HttpOnly = true, Secure = !env.IsDevelopment(), SameSite = SameSiteMode.Strict, Path = "/", IsEssential = true
    };

    public static bool AllowedOrigin(HttpRequest request, IConfiguration cfg, IWebHostEnvironment env)
    {
        // A missing Origin header becomes an empty string and fails parsing. An origin with any
        // path, query or fragment is also rejected.
        if (!Uri.TryCreate(request.Headers.Origin.ToString(), UriKind.Absolute, out var u)
            || u.AbsolutePath != "/" || u.Query != "" || u.Fragment != "") return false;
        // The environment variable takes precedence over configuration; entries may be separated
        // by commas or semicolons and are trimmed.
        var configured = (Environment.GetEnvironmentVariable("CLOUD_CORS_ORIGINS") ?? cfg["Cors:AllowedOrigins"] ?? "")
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var origin = u.GetLeftPart(UriPartial.Authority);
        if (configured.Any(s => s == origin)) return true;
        var requestOrigin = request.Scheme + "://" + request.Host;
        return origin == requestOrigin || (env.IsDevelopment() && u.IsLoopback);
    }

    public static async Task ValidateCookieWrites(HttpContext context, RequestDelegate next)
    {
        // Validation applies only when the cookie flag is present in Items, the user is
        // authenticated, and the method is not GET, HEAD or OPTIONS. The three login and
        // activation paths are exempt.
        if (context.Request.Path != "/cloud-api/auth/browser/login"
            && context.Request.Path != "/cloud-api/member-portal/auth/login"
            && context.Request.Path != "/cloud-api/member-portal/auth/activate"
            && context.Items.ContainsKey(CookieItem)
            && (context.User.Identity?.IsAuthenticated ?? false)
            && !HttpMethods.IsGet(context.Request.Method)
            && !HttpMethods.IsHead(context.Request.Method)
            && !HttpMethods.IsOptions(context.Request.Method))
        {
            try { await context.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(context); }
            catch (AntiforgeryValidationException)
            {
                // A failed check ends the request with a 400 JSON body carrying code
                // "csrf_invalid", and the rest of the pipeline is not run.
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsJsonAsync(new { error = "انتهى رمز حماية الطلب؛ حدّث الجلسة وأعد المحاولة", code = "csrf_invalid" });
                return;
            }
        }
        await next(context);
    }
}
