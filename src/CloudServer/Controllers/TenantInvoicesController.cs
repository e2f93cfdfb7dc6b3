using CloudServer.Models.Entities;
using CloudServer.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>
/// Tenant-API surface for the invoices the calling tenant owns,
/// under <c>/cloud-api/tenant/invoices</c>.
/// </summary>
[ApiController]
[Route("cloud-api/tenant/invoices")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Accountant")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantInvoicesController : TenantBaseController
{
    /// <summary>
    /// Hands the CloudDb context to TenantBaseController; access is gated by the class-level role
    /// list and the gym_owner TenantScope attribute.
    /// </summary>
    public TenantInvoicesController(Data.CloudDb db) : base(db) { }
}
