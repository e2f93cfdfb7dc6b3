using System.Security.Claims;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Models;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/training")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer,Trainer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public partial class TenantTrainingController : TenantBaseController
{
}
