/*
 * Reports platform operations state to super-admins. The one GET asks LocalRelayStatus, using the
 * app configuration, whether the relay is reachable and whether protected actions are enabled, and
 * returns that inside a PlatformOperationsDto summary.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/super-admin/operations")]
[Authorize(Roles = "SuperAdmin")]
public class PlatformOperationsController : ControllerBase
{
    private readonly IConfiguration _configuration;

    public PlatformOperationsController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // The relay check is the only live input. Its Reachable, ProtectedActionsEnabled and
        // Message values are copied into the summary, and every other summary field is a fixed
        // constant on each call.
        var relay = await LocalRelayStatus.CheckAsync(_configuration);
        return Ok(ApiResponse<PlatformOperationsDto>.Success(new PlatformOperationsDto
        {
            Summary = new PlatformOperationsSummaryDto
            {
                RelayReachable = relay.Reachable,
                ProtectedActionsEnabled = relay.ProtectedActionsEnabled,
                FailedItemsStatus = "ProtectedAdapterNotWired",
                PendingItemsStatus = "ProtectedAdapterNotWired",
                AlignmentStatus = "ProtectedAdapterNotWired",
                RequiresDesktopAction = true,
                Message = relay.Message,
            },
        }));
    }
}
