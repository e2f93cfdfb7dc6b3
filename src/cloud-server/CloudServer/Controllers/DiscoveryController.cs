/*
 * Exposes gym discovery over HTTP through two controllers that share one service interface. The
 * anonymous one lists gyms and reads a gym's profile, occupancy and reviews. The SuperAdmin-only
 * one reads and edits a gym's profile, photos and weekly hours. Each action passes its route,
 * query and body values unchanged to IDiscoveryService, then turns the returned ApiResponse into
 * an HTTP result through a private Result helper.
 */
using CloudServer.Filters;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

/// <summary>
/// Public, read-only gym discovery surface. No auth required — anonymous users
/// can browse "what's near me" while logged-out. Authenticated calls are
/// accepted but ignored; we don't differentiate response shape by role here.
/// </summary>
[ApiController]
[Route("cloud-api/discovery")]
[AllowAnonymous]
[SwaggerGroup("gym-owner", "super-admin")]
public class DiscoveryController : ControllerBase
{
    /// <summary>
    /// The only state the controller holds, supplied by dependency injection.
    /// </summary>
    private readonly IDiscoveryService _svc;

    public DiscoveryController(IDiscoveryService svc) => _svc = svc;

    /// <summary>
    /// All filters are nullable and reach the service untouched. An omitted take becomes 50, and
    /// any checking of coordinates, radius or take is left to ListGyms.
    /// </summary>
    [HttpGet("gyms")]
    public async Task<IActionResult> List(
        [FromQuery] double? lat,
        [FromQuery] double? lng,
        [FromQuery] double? radiusKm,
        [FromQuery] string? category,
        [FromQuery] GymGenderPolicy? gender,
        [FromQuery] GymType? gymType,
        [FromQuery] int take = 50,
        CancellationToken ct = default)
    {
        var r = await _svc.ListGyms(lat, lng, radiusKm, category, gender, gymType, take, ct);
        return Result(r);
    }

    /// <summary>
    /// The :guid constraint keeps non-GUID ids from matching this route, so such requests never
    /// reach the action.
    /// </summary>
    [HttpGet("gyms/{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct = default)
    {
        var r = await _svc.GetProfile(id, ct);
        return Result(r);
    }

    [HttpGet("gyms/{id:guid}/occupancy")]
    public async Task<IActionResult> Occupancy(Guid id, CancellationToken ct = default)
    {
        var r = await _svc.GetOccupancy(id, ct);
        return Result(r);
    }

    /// <summary>
    /// Paging defaults to take 20 and skip 0 when the query omits them, and both values are
    /// forwarded as given.
    /// </summary>
    [HttpGet("gyms/{id:guid}/reviews")]
    public async Task<IActionResult> Reviews(
        Guid id, [FromQuery] int take = 20, [FromQuery] int skip = 0, CancellationToken ct = default)
    {
        var r = await _svc.ListReviews(id, take, skip, ct);
        return Result(r);
    }

    /// <summary>
    /// The response body is the same envelope in both branches. For example, a success returns 200
    /// with r, and a failure carrying StatusCode 404 returns 404 with r.
    /// </summary>
    private IActionResult Result<T>(ApiResponse<T> r) =>
        r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
}

/// <summary>
/// Super-admin management of the gym profile, its photos and weekly hours.
/// </summary>
[ApiController]
[Route("cloud-api/super-admin/gyms")]
[Authorize(Roles = "SuperAdmin")]
[TenantScope("super_admin")]
[SwaggerGroup("super-admin")]
public class SuperAdminGymProfileController : ControllerBase
{
    private readonly IDiscoveryService _svc;

    public SuperAdminGymProfileController(IDiscoveryService svc) => _svc = svc;

    [HttpGet("{id:guid}/profile")]
    public async Task<IActionResult> GetProfile(Guid id, CancellationToken ct = default)
    {
        // Calls GetProfileForAdmin, a separate service call from the public GetProfile.
        var r = await _svc.GetProfileForAdmin(id, ct);
        return Result(r);
    }

    [HttpPut("{id:guid}/profile")]
    public async Task<IActionResult> UpdateProfile(Guid id, [FromBody] GymProfileWriteDto dto, CancellationToken ct = default)
    {
        var r = await _svc.UpdateProfile(id, dto, ct);
        return Result(r);
    }

    [HttpPost("{id:guid}/photos")]
    public async Task<IActionResult> AddPhoto(Guid id, [FromBody] GymPhotoWriteDto dto, CancellationToken ct = default)
    {
        var r = await _svc.AddPhoto(id, dto, ct);
        return Result(r);
    }

    /// <summary>
    /// Both the gym id and the photo id are handed to DeletePhoto.
    /// </summary>
    [HttpDelete("{id:guid}/photos/{photoId:guid}")]
    public async Task<IActionResult> DeletePhoto(Guid id, Guid photoId, CancellationToken ct = default)
    {
        var r = await _svc.DeletePhoto(id, photoId, ct);
        return Result(r);
    }

    /// <summary>
    /// The whole list from the request body is passed to ReplaceHours in a single call.
    /// </summary>
    [HttpPut("{id:guid}/hours")]
    public async Task<IActionResult> ReplaceHours(Guid id, [FromBody] List<GymHoursWriteDto> dto, CancellationToken ct = default)
    {
        var r = await _svc.ReplaceHours(id, dto, ct);
        return Result(r);
    }

    /// <summary>
    /// Same success and failure mapping as DiscoveryController's helper.
    /// </summary>
    private IActionResult Result<T>(ApiResponse<T> r) =>
        r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
}
