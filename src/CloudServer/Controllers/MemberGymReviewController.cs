/*
 * Lets a signed-in member post a review of a gym named in the route. The member id comes from the
 * caller's identity, never from the body, and the discovery service decides whether the call
 * creates a new review or updates an earlier one.
 */
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>Member submits / updates a review for a gym.</summary>
[ApiController]
[Route("cloud-api/member/gyms")]
[Authorize(Roles = "Member")]
[TenantScope("member")]
[SwaggerGroup("gym-owner")]
public class MemberGymReviewController : ControllerBase
{
    private readonly IDiscoveryService _svc;
    public MemberGymReviewController(IDiscoveryService svc) { _svc = svc; }

    [HttpPost("{gymId:guid}/reviews")]
    public async Task<IActionResult> PostReview(Guid gymId, [FromBody] GymReviewWriteDto dto, CancellationToken ct)
    {
        var memberId = CurrentUser.GetMemberId();
        if (memberId is null) return Unauthorized(ApiResponse<object>.Fail("Missing member identity", 401));
        // The gym id is taken from the route as given; any check that the gym exists happens in
        // the service.
        var r = await _svc.UpsertReview(gymId, memberId.Value, dto, ct);
        return R(r);
    }

    /// <summary>
    /// Failures keep the service's own status code, as in the owner discovery controller.
    /// </summary>
    private IActionResult R<T>(ApiResponse<T> r)
        => r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
}
