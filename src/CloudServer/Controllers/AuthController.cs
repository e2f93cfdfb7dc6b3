/*
 * Handles sign-in and current-user lookups under cloud-api/auth. Login and me hand the work to
 * IAuthService and send back its result unchanged. whoami makes no service call and instead echoes
 * the identity values that CurrentUser reads for the caller.
 */
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Services;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/auth")]
[SwaggerGroup(new[] { "super-admin", "gym-owner" })]
public class AuthController : ControllerBase
{
    private readonly IAuthService _auth;
    public AuthController(IAuthService auth) { _auth = auth; }

    [HttpPost("login")]
    [EnableRateLimiting("login")]
    public async Task<IActionResult> Login([FromBody] LoginRequest req)
    {
        var r = await _auth.Login(req);
        // A failed result goes out with the status code the service set on it and the same body.
        // Only a success maps to 200.
        return r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
    }

    [Authorize]
    [HttpGet("me")]
    public async Task<IActionResult> Me()
    {
        var r = await _auth.GetMe();
        return r.IsSuccess ? Ok(r) : StatusCode(r.StatusCode, r);
    }

    [Authorize]
    [HttpGet("whoami")]
    public IActionResult WhoAmI()
        => Ok(ApiResponse<object>.Success(new
        {
            UserId = CurrentUser.GetUserId(),
            Role = CurrentUser.GetRole(),
            Scope = CurrentUser.GetScope(),
            GymId = CurrentUser.GetGymId(),
            BranchId = CurrentUser.GetBranchId()
        }));
}
