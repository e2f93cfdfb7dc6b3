/*
 * Serves the device API under cloud-api/device to desktop installations: health, public key,
 * activation and validation, generic and outbox sync push and pull, and network-access decisions.
 * Apart from health, public key, activate and validate, each endpoint first resolves the calling
 * installation from its license token header and answers 401 when none resolves. The work is then
 * handed to the injected services, and R turns each service ApiResponse into an HTTP result. The
 * database context is shared with the home-access partial for installation checks and pricing
 * lookups.
 */
using System.Security.Cryptography;
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

// ===========================================================================
//  Device endpoints — called by the desktop app
// ===========================================================================

[ApiController]
[Route("cloud-api/device")]
[SwaggerGroup("device")]
public partial class DeviceController : ControllerBase
{
    private readonly IDeviceService _svc;
    private readonly INetworkAccessService _network;   // Network-home access (license token)
    private readonly IWalletService _wallet;           // credits debit
    private readonly Data.CloudDb _db;                 // inline pricing lookups

    /// <summary>
    /// Every dependency is supplied by dependency injection and held for the lifetime of the
    /// controller instance.
    /// </summary>
    public DeviceController(IDeviceService svc, INetworkAccessService network, IWalletService wallet, Data.CloudDb db)
        { _svc = svc; _network = network; _wallet = wallet; _db = db; }

    /// <summary>
    /// Needs no token and reports the server's UTC time alongside the status.
    /// </summary>
    [HttpGet("health")]
    public IActionResult Health() => Ok(new { status = "ok", time = DateTime.UtcNow });

    [HttpGet("public-key")]
    public IActionResult PublicKey() =>
        Ok(ApiResponse<PublicKeyDto>.Success(_svc.PublicKey()));

    /// <summary>Bootstrap: licence key + device info -> installation id + config.</summary>
    [HttpPost("activate")]
    public async Task<IActionResult> Activate([FromBody] DeviceActivateRequest req)
    {
        // Activation runs before the device has a license token, so no token check applies; the
        // caller's IP is passed to the service.
        var r = await _svc.Activate(req, ClientIp());
        return this.R(r);
    }

    /// <summary>Optional pre-check before activation.</summary>
    [HttpPost("validate")]
    public async Task<IActionResult> Validate([FromBody] DeviceValidateRequest req)
    {
        var r = await _svc.Validate(req, ClientIp());
        return this.R(r);
    }

    /// <summary>Generic entity push.</summary>
    [HttpPost("sync/push")]
    public async Task<IActionResult> GenericPush([FromBody] CloudSyncPushRequest req)
    {
        // The sync endpoints share one pattern: resolve the installation from the token, answer
        // 401 if it is missing, otherwise hand its id to the service.
        var iid = ResolveInstallationId();
        if (!iid.HasValue)
            return Unauthorized(ApiResponse<object>.Fail("Missing or invalid license token", 401));

        var r = await _svc.GenericPush(iid.Value, req);
        return this.R(r);
    }

    /// <summary>Pull cloud-authoritative entities by type since a watermark.</summary>
    [HttpGet("sync/pull")]
    public async Task<IActionResult> GenericPull([FromQuery] string entityType, [FromQuery] DateTime? since, [FromQuery] string? installationId)
    {
        var iid = ResolveInstallationId();
        if (!iid.HasValue)
            return Unauthorized(ApiResponse<object>.Fail("Missing or invalid license token", 401));

        // The installation comes only from the token; entityType and since are passed on as they
        // are.
        var r = await _svc.GenericPull(iid.Value, entityType, since);
        return this.R(r);
    }

    /// <summary>Outbox push from the desktop.</summary>
    [HttpPost("sync/outbox")]
    public async Task<IActionResult> OutboxPush([FromBody] OutboxSyncPushRequest req)
    {
        var iid = ResolveInstallationId();
        if (!iid.HasValue)
            return Unauthorized(ApiResponse<object>.Fail("Missing or invalid license token", 401));

        var r = await _svc.OutboxPush(iid.Value, req);
        return this.R(r);
    }

    /// <summary>Outbox pull by entity type since a watermark.</summary>
    [HttpGet("sync/outbox/pull")]
    public async Task<IActionResult> OutboxPull([FromQuery] string entityType, [FromQuery] DateTime? since)
    {
        var iid = ResolveInstallationId();
        if (!iid.HasValue)
            return Unauthorized(ApiResponse<object>.Fail("Missing or invalid license token", 401));

        var r = await _svc.OutboxPull(iid.Value, entityType, since);
        return this.R(r);
    }

    /// <summary>Network-home access decision for a license-token installation.</summary>
    [HttpPost("network-access")]
    public async Task<IActionResult> NetworkAccess([FromBody] NetworkAccessRequest req, CancellationToken ct)
    {
        // Repeats the installation checks done in HomeAccess: the token must resolve, and the
        // installation must exist, be active and not be expired.
        var instId = ResolveInstallationId();
        if (!instId.HasValue)
            return Unauthorized(ApiResponse<NetworkAccessResponse>.Fail("Missing or invalid license token", 401));

        var installation = await _db.Installations.AsNoTracking()
            .Where(i => i.Id == instId.Value)
            .Select(i => new { i.GymId, i.Status, i.ExpiresAt })
            .FirstOrDefaultAsync(ct);
        if (installation == null)
            return Unauthorized(ApiResponse<NetworkAccessResponse>.Fail("Installation not found", 401));
        if (installation.Status != InstallationStatus.Active)
            return StatusCode(403, ApiResponse<NetworkAccessResponse>.Fail(
                $"Installation is not active (status: {installation.Status})", 403));
        if (installation.ExpiresAt < DateTime.UtcNow)
            return StatusCode(403, ApiResponse<NetworkAccessResponse>.Fail("Installation license has expired", 403));
        // Unlike HomeAccess, there is no fallback for an empty HostGymId, so it must equal the
        // installation's gym exactly.
        if (installation.GymId != req.HostGymId)
            return StatusCode(403, ApiResponse<NetworkAccessResponse>.Fail(
                "License token does not authorize this host gym", 403));

        // Only requests that passed every check above reach the network access service.
        var r = await _network.Decide(instId, req, ct);
        return this.R(r);
    }

    /// <summary>
    /// Null when the connection has no remote address.
    /// </summary>
    private string? ClientIp() => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// A success becomes 200, and a failure uses its own StatusCode with the same body, so a
    /// service 404 is sent as 404.
    /// </summary>
    private IActionResult R<T>(ApiResponse<T> r) =>
        r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
}
