/*
 * An authorization filter checks, before an action runs, that the authenticated caller's scope
 * claim matches the scope given to the attribute. It then applies extra checks for some scopes:
 * member callers need a non-empty member id. A gym_owner caller may not name another gym's id in
 * the route or query, and a branch chosen through X-Branch-Id must be an active, non-deleted
 * branch of the gym. A super_admin may use gym_owner endpoints by sending a parseable X-Gym-Id
 * header, which skips the tenant-id checks. Each failure sets context.Result to 401 or 403 and
 * returns; leaving Result unset lets the request continue.
 */
using CloudServer.Helpers;
using CloudServer.Data;
using CloudServer.Models.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CloudServer.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class TenantScopeAttribute : Attribute, IAsyncAuthorizationFilter
{
    public string RequiredScope { get; }

    public TenantScopeAttribute(string requiredScope)
    {
        RequiredScope = requiredScope;
    }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        if (context.ActionDescriptor.EndpointMetadata.OfType<Microsoft.AspNetCore.Authorization.IAllowAnonymous>().Any()) return; // [AllowAnonymous] actions of a scoped controller
        var user = context.HttpContext.User;
        if (user?.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedObjectResult(ApiResponse<object>.Fail("Unauthorized", 401));
            return;
        }

        var scope = CurrentUser.GetScope();
        // Example: with RequiredScope "gym_owner", scope "SUPER_ADMIN" and a valid GUID in
        // X-Gym-Id, this is true; if the header is missing or holds "abc", it is false and the
        // scope comparison below answers 403. RequiredScope itself is compared case-sensitively,
        // while the caller's scope is not.
        var superCanAccessGymOwnerSurface = RequiredScope == "gym_owner"
            && string.Equals(scope, "super_admin", StringComparison.OrdinalIgnoreCase)
            && context.HttpContext.Request.Headers.TryGetValue("X-Gym-Id", out var rawGymHeader)
            && Guid.TryParse(rawGymHeader, out _);

        if (!superCanAccessGymOwnerSurface && !string.Equals(scope, RequiredScope, StringComparison.OrdinalIgnoreCase))
        {
            context.Result = new ObjectResult(ApiResponse<object>.Fail("Forbidden: wrong scope", 403))
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
            return;
        }

        if (RequiredScope == "member")
        {
            var memberId = CurrentUser.GetMemberId();
            if (!memberId.HasValue || memberId == Guid.Empty)
            {
                context.Result = new ObjectResult(ApiResponse<object>.Fail("Forbidden: missing member identity", 403))
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }
        }

        // These tenant checks use the gym id from the caller's own claims. Route or query gymId
        // values that do not parse as GUIDs are ignored rather than rejected.
        if (RequiredScope == "gym_owner" && !superCanAccessGymOwnerSurface)
        {
            var tenantGymId = CurrentUser.GetGymId();
            if (!tenantGymId.HasValue)
            {
                context.Result = new ObjectResult(ApiResponse<object>.Fail("Forbidden: missing gym scope", 403))
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }

            if (context.RouteData.Values.TryGetValue("gymId", out var gymIdObj) &&
                Guid.TryParse(gymIdObj?.ToString(), out var routeGymId) &&
                routeGymId != tenantGymId.Value)
            {
                context.Result = new ObjectResult(ApiResponse<object>.Fail("Forbidden: cross-tenant access denied", 403))
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }

            if (context.HttpContext.Request.Query.TryGetValue("gymId", out var queryGymId) &&
                Guid.TryParse(queryGymId.ToString(), out var parsedGymId) &&
                parsedGymId != tenantGymId.Value)
            {
                context.Result = new ObjectResult(ApiResponse<object>.Fail("Forbidden: cross-tenant access denied", 403))
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }
        }

        // This check also runs for the super_admin override, since it does not depend on
        // superCanAccessGymOwnerSurface. A malformed branch header is refused before any role or
        // database check.
        if (RequiredScope == "gym_owner" &&
            context.HttpContext.Request.Headers.TryGetValue("X-Branch-Id", out var branchHeader))
        {
            if (!Guid.TryParse(branchHeader.ToString(), out var selectedBranchId))
            {
                context.Result = new ObjectResult(new { message = "لا تملك صلاحية اختيار هذا الفرع" })
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }
            // Callers holding neither the SuperAdmin nor the GymOwner role may only select the
            // branch assigned to them in their claims.
            var canAccessAnyGymBranch = user.IsInRole("SuperAdmin") || user.IsInRole("GymOwner");
            var assignedBranchId = CurrentUser.GetBranchId();
            if (!canAccessAnyGymBranch && selectedBranchId != assignedBranchId)
            {
                context.Result = new ObjectResult(new { message = "لا تملك صلاحية اختيار هذا الفرع" })
                {
                    StatusCode = StatusCodes.Status403Forbidden
                };
                return;
            }
            var db2 = context.HttpContext.RequestServices.GetRequiredService<CloudDb>();
            // The gym id comes from the claims first; a super admin without one falls back to the
            // X-Gym-Id header, and to Guid.Empty if that header does not parse.
            var gymId = CurrentUser.GetGymId() ?? (Guid.TryParse(context.HttpContext.Request.Headers["X-Gym-Id"].ToString(), out var g) ? g : Guid.Empty);
            // The branch must belong to the resolved gym and be active and not soft-deleted;
            // otherwise the request gets 403 even after passing the role checks.
            var branchExists = await db2.GymBranches.AnyAsync(b => b.Id == selectedBranchId && b.GymId == gymId && !b.IsDeleted && b.IsActive);
            if (!branchExists)
            {
                context.Result = new ObjectResult(new { message = "الفرع غير متاح لهذه الصالة" }) { StatusCode = StatusCodes.Status403Forbidden };
            }
        }
    }
}
