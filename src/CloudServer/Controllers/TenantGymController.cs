using CloudServer.Filters;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Logged-in tenant's own gym profile — read-only, scoped to the caller's gym
/// (no client-supplied id), including gym_code.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/gym")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantGymController : TenantBaseController
{
    public TenantGymController(Data.CloudDb db) : base(db) { }

    /// <summary>The caller's own gym — id, name and gym_code.</summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // GymId is inherited from the base controller, so the request never names which gym is
        // read; soft-deleted gyms are filtered out and only these six fields leave the server.
        var g = await Db.Gyms.AsNoTracking()
            .Where(x => x.Id == GymId && !x.IsDeleted)
            .Select(x => new { x.Id, x.Name, x.IsActive, x.ContactPhone, x.City, x.GymCode })
            .FirstOrDefaultAsync(ct);
        // A missing or soft-deleted gym yields 404, not an empty body.
        return g is null ? NotFound() : Ok(g);
    }
}
