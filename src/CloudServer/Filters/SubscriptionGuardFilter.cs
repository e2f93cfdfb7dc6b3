/*
 * An authorization filter blocks gym_owner requests based on the gym's state and its most recent
 * subscription. Endpoints carrying AllowExpiredSubscriptionAttribute, callers with other scopes,
 * and callers without a gym id pass through unchanged. A missing, inactive or deleted gym gets
 * 403. Otherwise, the non-deleted subscription with the latest EndsAt decides the outcome, and an
 * unset Result lets the request proceed.
 */
using CloudServer.Data;
using CloudServer.Helpers;
using CloudServer.Models.Common;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CloudServer.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public class SubscriptionGuardAttribute : Attribute, IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var endpoint = context.HttpContext.GetEndpoint();
        // The opt-out is checked first, so endpoints that carry it cost no database query.
        if (endpoint?.Metadata.GetMetadata<AllowExpiredSubscriptionAttribute>() is not null)
            return;

        var scope = CurrentUser.GetScope();
        if (!string.Equals(scope, "gym_owner", StringComparison.OrdinalIgnoreCase))
            return;

        var gymId = CurrentUser.GetGymId();
        if (gymId is null)
            return;

        var db = context.HttpContext.RequestServices.GetRequiredService<CloudDb>();

        // Only the two flags are projected, without change tracking, since the filter just reads
        // them.
        var gymState = await db.Gyms
            .AsNoTracking()
            .Where(g => g.Id == gymId)
            .Select(g => new { g.IsActive, g.IsDeleted })
            .FirstOrDefaultAsync();
        if (gymState is null || gymState.IsDeleted || !gymState.IsActive)
        {
            context.Result = new ObjectResult(ApiResponse<object>.Fail(
                    "الصالة موقوفة. يرجى التواصل مع إدارة المنصة.", 403))
            { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }

        // Only the row with the latest EndsAt counts. For example, if a cancelled subscription
        // ends later than an active one, the request is refused with 410.
        var sub = await db.Subscriptions
            .AsNoTracking()
            .Where(s => s.GymId == gymId && !s.IsDeleted)
            .OrderByDescending(s => s.EndsAt)
            .FirstOrDefaultAsync();

        if (sub is null)
        {
            context.Result = new ObjectResult(ApiResponse<object>.Fail(
                    "لا يوجد اشتراك نشط. يرجى التواصل مع مزود الخدمة لتفعيل الاشتراك.", 403))
            { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }

        // Outcomes: Cancelled gives 410, Suspended and Pending give 403, expiry gives read-only
        // access, and an active subscription that has not started yet gives 403.
        switch (sub.Status)
        {
            case SubscriptionStatus.Cancelled:
                context.Result = new ObjectResult(ApiResponse<object>.Fail(
                        "تم إلغاء اشتراكك. لا يمكن الوصول إلى الخدمة. يرجى التواصل مع مزود الخدمة.", 410))
                { StatusCode = StatusCodes.Status410Gone };
                return;
            case SubscriptionStatus.Suspended:
                context.Result = new ObjectResult(ApiResponse<object>.Fail(
                        "تم تعليق اشتراكك. يرجى التواصل مع مزود الخدمة.", 403))
                { StatusCode = StatusCodes.Status403Forbidden };
                return;
            case SubscriptionStatus.Pending:
                context.Result = new ObjectResult(ApiResponse<object>.Fail(
                        "اشتراكك في انتظار التفعيل. يرجى التواصل مع مزود الخدمة.", 403))
                { StatusCode = StatusCodes.Status403Forbidden };
                return;
            case SubscriptionStatus.Expired:
            // This guarded case must come before the plain Active case so that a lapsed Active row
            // is treated as expired. Example: an Active row whose EndsAt has passed still lets a
            // GET through but answers a POST with 423.
            case SubscriptionStatus.Active when sub.EndsAt < DateTime.UtcNow:
                // Graceful degradation: an expired (or time-lapsed) subscription keeps
                // the owner able to READ their data but blocks every write, so they can
                // renew instead of being hard-locked out.
                var method = context.HttpContext.Request.Method;
                var isRead = HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method);
                if (!isRead)
                {
                    context.Result = new ObjectResult(ApiResponse<object>.Fail(
                            "انتهى الاشتراك — وصول للقراءة فقط. يرجى تجديد الاشتراك لاستئناف العمليات.", 423))
                    { StatusCode = 423 }; // 423 Locked
                }
                return;
            case SubscriptionStatus.Active:
            // Any other status value is handled like Active here; with the end date already
            // checked above, only a StartsAt in the future blocks the request.
            default:
                if (sub.StartsAt > DateTime.UtcNow)
                {
                    context.Result = new ObjectResult(ApiResponse<object>.Fail(
                            "الاشتراك لم يبدأ بعد.", 403))
                    { StatusCode = StatusCodes.Status403Forbidden };
                }
                return;
        }
    }
}
