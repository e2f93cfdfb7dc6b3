using CloudServer.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CloudServer.Controllers;

/// <summary>
/// Tenant: Training Sessions (trainer assignments)
/// TENANT-SCOPED + SWAGGER-GROUPED + role-gated (write = gym_owner).
/// </summary>
[ApiController]
[Route("cloud-api/tenant/training")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public partial class TenantTrainingController : TenantBaseController
{
}
