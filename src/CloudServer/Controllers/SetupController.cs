/*
 * Builds the gym setup checklist. Each step's status comes from whether matching tenant records
 * exist in the CloudDb inherited from TenantBaseController. Steps are added in a fixed order. The
 * access-control integration status is resolved separately, and any failure to read its settings
 * counts as not configured. The response reports how many steps are required and how many of those
 * are Ready.
 */
using CloudServer.Filters;
using CloudServer.Data;
using CloudServer.Integrations.CAccess;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using System.Security.Cryptography;

namespace CloudServer.Controllers;

[ApiController]
[Route("cloud-api/tenant/setup")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager")]
[TenantScope("gym_owner")]
[CloudServer.Filters.SwaggerGroup("tenant")]
public sealed class TenantSetupController : TenantBaseController
{
    /// <summary>
    /// Used only to read this gym's access-control settings.
    /// </summary>
    CAccessTenantRegistry accessRegistry;
    public TenantSetupController(CloudDb db, CAccessTenantRegistry registry) : base(db) { accessRegistry = registry; }
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // Branch managers are not owners, so the branch, staff and cash steps get a null Href for
        // them.
        var owner = User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner");
        // Settings is null when no undeleted row exists. In that case the identity step is
        // NeedsSetup and the cash step falls back to Optional.
        var settings = await Db.TenantSettings.AsNoTracking().SingleOrDefaultAsync(s => s.GymId == GymId && !s.IsDeleted);
        // When an operator branch is set, the staff and branch checks are limited to it. When it
        // is null, the whole gym counts.
        var branch = Db.OperatorBranch; var now = DateTimeOffset.UtcNow;
        // A user counts as staff when active and not locked out now: lockout disabled, no end set,
        // or an end already passed. For example, an enabled lockout ending in an hour excludes the
        // user.
        var staff = await Db.Users.CountAsync(u => u.GymId == GymId && u.IsActive && (!u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= now) && (!branch.HasValue || u.BranchId == branch));
        var stepList = new List<Step>();
        // Both the phone number and the timezone must be non-blank for Ready.
        stepList.Add(new Step("identity", "هوية الصالة والوقت", string.IsNullOrWhiteSpace(settings?.PhoneNumber) || string.IsNullOrWhiteSpace(settings?.Timezone) ? "NeedsSetup" : "Ready", "احفظ رقم التواصل والمنطقة الزمنية لتوحيد عرض التقارير والتواريخ.", "/settings#gym-identity", true));
        var hasBranch = await Db.GymBranches.AnyAsync(b => b.GymId == GymId && b.IsActive && !b.IsDeleted && (!branch.HasValue || b.Id == branch)); stepList.Add(new Step("branch", "الفرع التشغيلي", hasBranch ? "Ready" : "NeedsSetup", "أنشئ فرعًا نشطًا وحدد فرع عمل الموظفين.", owner ? "/branches" : null, true));
        var hasPlans = await Db.TenantPlans.AnyAsync(p => p.GymId == GymId && !p.IsDeleted && p.IsActive); stepList.Add(new Step("plans", "باقات الاشتراك", hasPlans ? "Ready" : "NeedsSetup", "حدد السعر والعملة والمدة قبل تسجيل الاشتراكات.", "/plans", true));
        stepList.Add(new Step("staff", "حسابات فريق العمل", staff > 0 ? "Ready" : "NeedsSetup", "استخدم حسابًا مستقلًا لكل موظف ودوره وفرعه؛ اعتماد الوردية يحتاج موظفًا إداريًا آخر.", owner ? "/staff" : null, true));
        var hasMembers = await Db.TenantMembers.AnyAsync(m => m.GymId == GymId && !m.IsDeleted && m.Status == "Active"); stepList.Add(new Step("members", "استيراد أو إضافة الأعضاء", hasMembers ? "Ready" : "NeedsSetup", "ابدأ بعضو اختبار أو عاين ملف Excel قبل تأكيد الاستيراد.", "/member-import", true));
        var hasMemberships = await Db.TenantMemberships.AnyAsync(m => m.GymId == GymId && !m.IsDeleted); stepList.Add(new Step("membership", "تجربة الاشتراك", hasMemberships ? "Ready" : "NeedsSetup", "أنشئ اشتراك اختبار وراجع الفترة والمستحقات.", "/billing?tab=subscriptions", true));
        var hasPayments = await Db.TenantPayments.AnyAsync(p => p.GymId == GymId && !p.IsDeleted); stepList.Add(new Step("receipt", "تجربة القبض والإيصال", hasPayments ? "Ready" : "NeedsSetup", "سجل دفعة اختبار ثم افتح إيصالها؛ وجود سجل لا يثبت جودة طباعة الجهاز.", "/billing?tab=payments", true));
        // The ?? binds before the conditional, so a missing setting reads as false and the step is
        // Optional.
        stepList.Add(new Step("cash", "سياسة الصندوق", settings?.CashControlEnabled ?? false ? "Ready" : "Optional", "فعّل ضبط الصندوق عند اعتماد العمل بورديات نقدية؛ تتطلب المصروفات الاعتماد.", owner ? "/cash-shifts" : null, false));
        var hasEquipment = await Db.TenantEquipment.AnyAsync(a => a.GymId == GymId && !a.IsDeleted); stepList.Add(new Step("equipment", "أجهزة الصالة", hasEquipment ? "Ready" : "Optional", "سجّل الأجهزة ومواعيد الصيانة وتكلفتها عند الحاجة.", "/equipment", false));
        var steps = stepList;
        var accessStatus = "NeedsSetup";
        try
        {
            // Only these three exception types are mapped to NeedsSetup; any other exception
            // propagates out of the request.
            var accessSettings = await accessRegistry.Settings(Db, GymId);
            // The status is Configured, never Ready, and the step is not required, so it never
            // affects the Ready count.
            if (accessSettings?.Enabled == true && !string.IsNullOrEmpty(accessSettings.Token)) accessStatus = "Configured";
        }
        catch (CryptographicException)
        {
            accessStatus = "NeedsSetup";
        }
        catch (FormatException)
        {
            accessStatus = "NeedsSetup";
        }
        catch (InvalidOperationException)
        {
            accessStatus = "NeedsSetup";
        }
        steps.Add(new Step("access", "الربط مع cAccess", accessStatus, "الإعداد المحفوظ لا يثبت اتصالًا ناجحًا أو فتح بوابة. راجع المزامنة ثم اختبر السماح والمنع على الجهاز.", "/system", false));
        steps.Add(new Step("field-test", "الطباعة وتجربة الموظفين والبوابة", "ManualVerification", "نفّذ السيناريوهات وسجل النتيجة الفعلية. الفحص الميداني والطباعة لا يُستنتجان من وجود البيانات.", "/acceptance", false));
        // Seven steps are required. Ready counts only those, so a gym missing plans and payments
        // reports 5 of 7.
        return Ok(new { BranchId = branch, ComputedAt = DateTime.UtcNow, Required = steps.Count(s => s.Required), Ready = steps.Count(s => s.Required && s.Status == "Ready"), Steps = steps });
    }
    /// <summary>
    /// Href is null when the link is hidden from the caller's role.
    /// </summary>
    public record Step(string Id, string Title, string Status, string Hint, string? Href, bool Required);
}
