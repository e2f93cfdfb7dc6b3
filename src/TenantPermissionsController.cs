/*
 * Serves two GET endpoints for tenant users. Current returns the gym's timezone and a few
 * capability flags. Catalog scans the registered controller actions under the tenant route prefix
 * and turns each one, once per HTTP method, into a PermissionEntry through Describe. Describe
 * works out which roles pass every authorization attribute on the action, picks a group from
 * GroupLabels and a localized label, and then Catalog sorts the entries by group, label and key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.EntityFrameworkCore;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using CloudServer.Services;

namespace CloudServer.Controllers;

/// <summary>
/// The signed-in user's effective tenant permissions, derived from every
/// tenant action's own authorization metadata — one source of truth, so the
/// client UI can never show what the server would deny (and the server may
/// later narrow further; this is never the whole story).
/// </summary>
[ApiController]
[Route("cloud-api/tenant/permissions")]
[Authorize]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantPermissionsController(CloudDb db, IActionDescriptorCollectionProvider actions) : TenantBaseController(db)
{
    [HttpGet]
    public async Task<IActionResult> Current()
    {
        // Takes the first non-deleted settings row for this gym; if there is no row, or its
        // timezone is null, the response falls back to "UTC".
        var timezone = await Db.TenantSettings
            .Where(settings => settings.GymId == GymId && !settings.IsDeleted)
            .Select(settings => settings.Timezone)
            .FirstOrDefaultAsync();
        // canManageBranches checks role membership directly instead of going through
        // TenantAccessPolicy.
        return Ok(new
        {
            tenantId = GymId,
            timezone = timezone ?? "UTC",
            canViewFinance = TenantAccessPolicy.CanViewFinance(User),
            canReadReceipts = TenantAccessPolicy.CanReadReceipts(User),
            canManageBranches = User.IsInRole("GymOwner") || User.IsInRole("SuperAdmin")
        });
    }

    /// <summary>Tenant roles and the complete set of tenant gates, for the UI permissions editor.</summary>
    [HttpGet("catalog")]
    [Authorize(Roles = "SuperAdmin,GymOwner")]
    public IActionResult Catalog()
    {
        // Keeps only attribute-routed actions under cloud-api/tenant/, and drops anonymous actions
        // and any carrying an authorize attribute that names an authentication scheme. An action
        // with no HTTP method constraint is described once as GET; an action accepting GET and
        // HEAD yields two entries.
        var entries = actions.ActionDescriptors.Items
            .OfType<ControllerActionDescriptor>()
            .Where(a => a.AttributeRouteInfo?.Template?.StartsWith("cloud-api/tenant/", StringComparison.OrdinalIgnoreCase) == true)
            .Where(a => !a.EndpointMetadata.OfType<IAllowAnonymous>().Any())
            .Where(a => !a.EndpointMetadata.OfType<IAuthorizeData>().Any(x => !string.IsNullOrEmpty(x.AuthenticationSchemes)))
            .SelectMany(a => (a.ActionConstraints?.OfType<Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint>()
                .SelectMany(x => x.HttpMethods) ?? ["GET"]).Select(method => Describe(a, method)))
            .OrderBy(x => x.Group)
            .ThenBy(x => x.Label)
            .ThenBy(x => x.Key)
            .ToArray();

        return Ok(new
        {
            roles = CloudRoles.GymScoped,
            actions = entries,
            note = "صلاحيات الوصول الفعلية للخادم؛ تطبق أيضًا حدود الصالة والفرع والسجلات المسندة وحالة الترخيص."
        });
    }

    /// <summary>
    /// Keyed by controller name with "Tenant" removed; a controller missing from this map keeps its
    /// stripped name as its group.
    /// </summary>
    private static readonly Dictionary<string, string> GroupLabels = new()
    {
        ["Members"] = "المشتركون", ["Memberships"] = "الاشتراكات", ["Plans"] = "الباقات",
        ["Payments"] = "القبض والوصولات", ["Invoices"] = "الفواتير", ["Expenses"] = "المصروفات",
        ["Cash"] = "الصندوق والورديات", ["Sales"] = "المبيعات والمردودات", ["Reports"] = "التقارير",
        ["Classes"] = "الحصص", ["Training"] = "التدريب", ["WorkoutPrograms"] = "برامج التمارين",
        ["Staff"] = "الموظفون", ["Settings"] = "الإعدادات", ["Branches"] = "الفروع", ["BranchAccess"] = "صلاحيات الفروع", ["Inventory"] = "المخزون",
        ["Products"] = "المنتجات", ["Purchasing"] = "المشتريات",
        ["Suppliers"] = "الموردون", ["Commissions"] = "العمولات", ["Leads"] = "الاستفسارات",
        ["Retention"] = "متابعة المشتركين", ["Messaging"] = "الرسائل", ["Support"] = "الدعم",
        ["Equipment"] = "الأجهزة والصيانة", ["RecurringExpenses"] = "المصروفات الدورية",
        ["Permissions"] = "الأدوار والصلاحيات", ["DailyClose"] = "الإغلاق اليومي",
        ["Notifications"] = "التنبيهات", ["MemberImport"] = "استيراد المشتركين",
        ["CAccessStatus"] = "بوابات الدخول cAccess"
    };

    /// <summary>
    /// Key is method plus route, so the same route under two verbs gives two distinct entries.
    /// </summary>
    public record PermissionEntry(
        string Key, string Group, string Label, string Action, string Method, string Route,
        string[] Roles);

    public static PermissionEntry Describe(ControllerActionDescriptor action, string method)
    {
        var guards = action.EndpointMetadata.OfType<IAuthorizeData>().ToArray();
        // A role survives only if every authorize attribute either names no roles or lists it in
        // its comma-separated, trimmed list. For example, guards "GymOwner,Staff" and "GymOwner"
        // leave just GymOwner. With no attributes, every role in CloudRoles.All passes.
        var roles = CloudRoles.All
            .Where(role => guards.All(g => string.IsNullOrWhiteSpace(g.Roles) ||
                g.Roles.Split(',', StringSplitOptions.TrimEntries).Contains(role)))
            .ToArray();
        // Replace strips every occurrence of "Tenant", not only a prefix, so "TenantMembers"
        // becomes "Members".
        var controller = action.ControllerName.Replace("Tenant", "");
        // Catalog only passes actions whose template matched the tenant prefix, so the template is
        // present for those callers.
        var route = action.AttributeRouteInfo!.Template!;
        // Known action names get a specific label. Any other action is labelled by its HTTP
        // method, and unlisted verbs such as HEAD get the generic fallback.
        var label = action.ActionName switch
        {
            "Approve" => "اعتماد أو رفض",
            "Renew" => "تجديد",
            "Freeze" => "تجميد",
            "Unfreeze" => "إنهاء التجميد",
            "Cancel" => "إلغاء",
            "Revoke" => "إيقاف الوصول",
            "UpdateRole" => "تغيير الدور",
            "Summary" => "عرض الملخص",
            "Receipt" => "عرض الوصل",
            "Returns" or "Refund" or "Return" => "تسجيل مردود",
            "Close" => "إغلاق",
            "Movements" => "عرض الحركات",
            "Dashboard" => "لوحة المؤشرات",
            "Revenue" => "تقرير الإيرادات",
            "Attendance" => "تقرير الحضور",
            "Catalog" => "دليل الصلاحيات",
            "Current" => "سياق الوصول الحالي",
            _ => method switch
            {
                "GET" => "عرض",
                "POST" => "إضافة أو تنفيذ",
                "PUT" or "PATCH" => "تحديث",
                "DELETE" => "إلغاء أو حذف",
                _ => "تنفيذ"
            }
        };

        // The key, for example "POST cloud-api/tenant/payments", is also the last sort key, which
        // orders entries that share a group and label.
        return new PermissionEntry($"{method} {route}",
            GroupLabels.GetValueOrDefault(controller, controller), label,
            action.ActionName, method, route, roles);
    }
}
