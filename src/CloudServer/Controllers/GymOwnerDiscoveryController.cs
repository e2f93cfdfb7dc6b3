/*
 * Exposes a gym owner's or branch manager's discovery profile, photos and opening hours over HTTP,
 * with all work passed to the discovery service. Every action first resolves the caller's gym id
 * from the current user and answers 401 when it is missing, so one gym can only touch its own
 * profile. The service result is then turned into an HTTP response by a single helper.
 */
using System.Security.Claims;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

/// <summary>
/// Gym-owner-side discovery profile + photo + hours CRUD.
/// </summary>
[ApiController]
[Route("cloud-api/owner/discovery-profile")]
[Authorize(Roles = "GymOwner,BranchManager")]
[TenantScope("gym_owner")]
[SwaggerGroup("gym-owner")]
public class GymOwnerDiscoveryController : ControllerBase
{
    /// <summary>
    /// The injected discovery service holds every rule; this controller only scopes calls to the
    /// caller's gym.
    /// </summary>
    private readonly IDiscoveryService _svc;
    public GymOwnerDiscoveryController(IDiscoveryService svc) { _svc = svc; }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // Without this check the service would be handed a null gym; the same guard repeats in
        // each action.
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        var r = await _svc.GetProfileForAdmin(gymId.Value, ct);
        return R(r);
    }

    [HttpPut]
    public async Task<IActionResult> Update([FromBody] GymOwnerProfileWriteDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        var r = await _svc.UpdateOwnerProfile(gymId.Value, dto, ct);
        return R(r);
    }

    [HttpPost("photos")]
    public async Task<IActionResult> AddPhoto([FromBody] GymPhotoWriteDto dto, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        var r = await _svc.AddPhoto(gymId.Value, dto, ct);
        return R(r);
    }

    [HttpDelete("photos/{photoId:guid}")]
    public async Task<IActionResult> DeletePhoto(Guid photoId, CancellationToken ct)
    {
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        var r = await _svc.DeletePhoto(gymId.Value, photoId, ct);
        return R(r);
    }

    [HttpPut("hours")]
    public async Task<IActionResult> ReplaceHours([FromBody] List<GymHoursWriteDto> dto, CancellationToken ct)
    {
        // The body is the whole list of hours, and the service is called with it as-is, so an
        // empty list is passed through rather than rejected here.
        var gymId = CurrentUser.GetGymId();
        if (gymId is null) return Unauthorized(ApiResponse<object>.Fail("Missing gym identity", 401));
        var r = await _svc.ReplaceHours(gymId.Value, dto, ct);
        return R(r);
    }

    /// <summary>
    /// Success yields 200 with the wrapper; a failure uses the wrapper's own StatusCode, so a
    /// service returning 404 or 400 reaches the client unchanged.
    /// </summary>
    private IActionResult R<T>(ApiResponse<T> r)
        => r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
}
