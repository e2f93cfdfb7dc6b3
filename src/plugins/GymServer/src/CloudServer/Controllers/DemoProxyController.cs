/*
 * Exposes two SuperAdmin-only endpoints that relay demo statistics and demo reset requests to a
 * GymServer instance over HTTP. Both refuse with 503 when the host environment is Production,
 * before any network call is made. Each action calls ForwardRawAsync, which reads the base URL and
 * internal key from configuration, adds the key as a header and returns a success flag, a status
 * and the raw body instead of throwing. The action then parses that body and wraps it in
 * ApiResponse, turning any upstream failure into a 502.
 */
using CloudServer.Filters;
using CloudServer.Models.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace CloudServer.Controllers
{
    /// <summary>
    /// SuperAdmin dashboard proxy: forwards to GymServer demo endpoints using the
    /// shared DEMO_INTERNAL_KEY. Never exposed in production.
    /// </summary>
    [ApiController]
    [Route("cloud-api/demo")]
    [Authorize(Roles = "SuperAdmin")]
    [TenantScope("super_admin")]
    [SwaggerGroup("super-admin")]
    public class DemoProxyController : ControllerBase
    {
        private readonly IHttpClientFactory _http;
        private readonly IConfiguration _cfg;
        private readonly IWebHostEnvironment _env;
        private readonly ILogger<DemoProxyController> _log;

        public DemoProxyController(IHttpClientFactory http, IConfiguration cfg, IWebHostEnvironment env, ILogger<DemoProxyController> log)
        {
            _http = http; _cfg = cfg; _env = env; _log = log;
        }

        // ---------------------------------------------------------------------
        // GET /cloud-api/demo/stats
        // GymServer GET /api/demo/stats via X-Internal-Service-Key header.
        // ---------------------------------------------------------------------
        [HttpGet("stats")]
        public async Task<IActionResult> Stats()
        {
            if (_env.IsProduction()) return StatusCode(503, ApiResponse<object>.Fail("Demo tools are not available in production.", 503));
            var (ok, statusCode, body) = await ForwardRawAsync(HttpMethod.Get, "/api/demo/stats");
            if (!ok)
            {
                _log.LogError("GymServer /api/demo/stats returned {StatusCode}: {Body}", statusCode, body);
                // A status of 0 here means the request threw before any response arrived. A status
                // of 503 can also mean the key was missing on this side, not that GymServer
                // answered.
                return StatusCode(502, ApiResponse<object>.Fail($"GymServer returned {statusCode}. Ensure it is running and the demo key is configured.", 502));
            }
            // ParseBody yields null for a blank or non-JSON body, so the client gets an empty
            // object rather than null data.
            var obj = ParseBody<object>(body) ?? new { };
            return Ok(ApiResponse<object>.Success(obj));
        }

        // ---------------------------------------------------------------------
        // POST /cloud-api/demo/reset
        // GymServer POST /api/demo/reset via X-Internal-Service-Key header.
        // ---------------------------------------------------------------------
        [HttpPost("reset")]
        public async Task<IActionResult> Reset()
        {
            if (_env.IsProduction()) return StatusCode(503, ApiResponse<object>.Fail("Demo reset is not available in production.", 503));
            var (ok, statusCode, body) = await ForwardRawAsync(HttpMethod.Post, "/api/demo/reset");
            if (!ok)
            {
                _log.LogError("GymServer /api/demo/reset returned {StatusCode}: {Body}", statusCode, body);
                // Surface the upstream error body (may contain validation details)
                var fail = new ApiResponse<object>
                {
                    StatusCode = 502,
                    IsSuccess  = false,
                    Message    = $"GymServer returned {statusCode}. Check the log below for details.",
                    Data       = ParseBody<object>(body),
                };
                // Data is null when the upstream body is not JSON; the raw text is then only
                // visible in the log entry above.
                return StatusCode(502, fail);
            }
            var obj = ParseBody<object>(body) ?? new { };
            return Ok(ApiResponse<object>.Success(obj));
        }

        // ===== helpers =====
        private async Task<(bool ok, int status, string raw)> ForwardRawAsync(HttpMethod method, string path)
        {
            var gymBase  = _cfg["GymServer:BaseUrl"] ?? "http://localhost:5000";
            // The environment variable is read only when the configuration entry is absent. A
            // configured but empty value is not replaced by it, and the check below rejects it.
            var demoKey  = _cfg["GymServer:DemoInternalKey"]
                        ?? Environment.GetEnvironmentVariable("DEMO_INTERNAL_KEY");
            if (string.IsNullOrWhiteSpace(demoKey))
            {
                _log.LogError("GymServer:DemoInternalKey is not configured. Cannot forward to GymServer demo endpoint.");
                // A 503 status and a small JSON body with a message stand in for a response, so
                // callers handle it like an upstream failure and Reset can show the message in
                // Data.
                return (false, 503, "{\"message\":\"Demo internal key not configured on Cloud Server side.\"}");
            }
            try
            {
                var client = _http.CreateClient("GymServerClient");
                var req = new HttpRequestMessage(method, gymBase + path);
                req.Headers.Add("X-Internal-Service-Key", demoKey);
                var res = await client.SendAsync(req);
                var body = await res.Content.ReadAsStringAsync();
                // Non-2xx responses do not throw; IsSuccessStatusCode sets the flag, and the body
                // is kept either way for logging.
                return (res.IsSuccessStatusCode, (int)res.StatusCode, body);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "HTTP request to GymServer {Path} failed", path);
                // Connection errors and timeouts become status 0, with the exception message
                // serialized as JSON so ParseBody can still read it.
                return (false, 0, JsonSerializer.Serialize(new { message = ex.Message }));
            }
        }

        /// <summary>
        /// With T as object, Deserialize returns a JsonElement, so the upstream JSON passes through
        /// with its shape unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
        private static T? ParseBody<T>(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return default;
            // Any parse error is swallowed and gives default, which is null for reference types.
            try { return JsonSerializer.Deserialize<T>(body, _json); } catch { return default; }
        }
    }
}
