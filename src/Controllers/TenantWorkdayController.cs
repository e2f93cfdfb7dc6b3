/*
 * Builds one gym's daily to-do summary for the calling user. Membership, expense, cash-shift, lead
 * and product queries are all filtered to the current GymId. The caller's roles decide which
 * sections run, and hidden sections come back as null rather than zero. Each task source adds its
 * full pending count to taskCount but contributes only a few of its earliest rows to the task
 * list. That list is then merged, ranked and capped at 12.
 */
using System.Globalization;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

/// <summary>«يومي المدير» — أعمال اليوم المكتبية لكل مستخدم/دور.
/// كل عمل يحمل الدور المسؤول ورابطاً إلى الشاشة المعنية.</summary>
[ApiController]
[Route("cloud-api/tenant/workday")]
[Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public sealed class TenantWorkdayController : TenantBaseController
{
    public TenantWorkdayController(CloudDb db) : base(db) { }

    /// <summary>
    /// Id is the kind plus the entity id, such as "shift:42", so rows from different sources never
    /// collide. Expenses fill DueDate as a date string, while the other kinds fill DueAt.
    /// </summary>
    private sealed record WorkTask(string Id, string Kind, string Title, string Priority,
        string Responsible, string Href, DateTime? DueAt = null, string? DueDate = null,
        decimal? Amount = null, string? Currency = null,
        string? SubjectName = null, string? ResponsibleRole = null, string? ResponsibleName = null);

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // The single UTC instant used for every time window, so all sections agree on "now".
        var now = DateTime.UtcNow;
        // Used only to narrow lead follow-ups for roles other than SuperAdmin and GymOwner.
        var actor = CurrentUser.GetUserId(); // قسم «أعمالي»: متابعات مسندة لهذا المستخدم خصوصاً
        // seesAll covers SuperAdmin, GymOwner and BranchManager, and isFinance adds Accountant to
        // them.
        var seesAll = User.IsInRole("SuperAdmin") || User.IsInRole("GymOwner")
                      || User.IsInRole("BranchManager");
        var isFinance = seesAll || User.IsInRole("Accountant");

        // A deferred query reused by the expiring, frozen and payment queries. It excludes
        // cancelled or deleted memberships and any membership whose member is missing or deleted.
        var memberships = Db.TenantMemberships.AsNoTracking()
            .Where(m => m.GymId == GymId && !m.IsDeleted && m.Status != "Cancelled"
                        && Db.TenantMembers.Any(x => x.Id == m.MemberId && x.GymId == GymId && !x.IsDeleted));
        // «تنتهي هذا الأسبوع» + «منتهية» الفعلي.
        var expiring = memberships.Where(m => m.Status == "Active"
                       && m.EndDate >= now && m.EndDate <= now.AddDays(7));
        // A membership counts as lapsed when it is marked Expired or is still Active with an end
        // date already passed.
        var frozen = memberships.Where(m => m.Status == "Expired"
                       || (m.Status == "Active" && m.EndDate < now));
        // Loads the five earliest-ending memberships for every role, because they are returned in
        // the payload even when the renewal tasks are not added. First() can find the name because
        // the base filter already required the member to exist.
        var renewals = await expiring.OrderBy(m => m.EndDate).ThenBy(m => m.Id).Take(5)
            .Select(m => new
            {
                m.Id,
                m.MemberId,
                MemberName = Db.TenantMembers.Where(x => x.Id == m.MemberId).Select(x => x.FullName).First(),
                m.EndDate,
            })
            .ToListAsync();

        // مستحقات غير محصّلة لكل عملة: مبلغاً وعدداً.
        var pendingPayments = isFinance
            ? await memberships.Where(m => m.TotalAmount > m.AmountPaid)
                .GroupBy(m => m.Currency)
                .Select(g => new { Currency = g.Key, Amount = g.Sum(m => m.TotalAmount - m.AmountPaid), Count = g.Count() })
                .OrderBy(x => x.Currency)
                .ToListAsync()
            : null;

        var tasks = new List<WorkTask>();
        var taskCount = 0;
        // Stays null for non-finance users so the client can tell "not visible" apart from zero.
        int? pendingExpenseCount = null;
        if (isFinance)
        {
            var expensePendingQuery = Db.TenantExpenses.AsNoTracking()
                .Where(x => x.GymId == GymId && !x.IsDeleted && x.ApprovalStatus == 0);
            // Counted before Take(4), so taskCount reflects every pending expense, not just the
            // ones listed.
            pendingExpenseCount = await expensePendingQuery.CountAsync();
            taskCount += pendingExpenseCount.Value;
            var expenses = await expensePendingQuery
                .OrderBy(x => x.Date).ThenBy(x => x.Id)
                .Take(4)
                .Select(x => new
                {
                    x.Id,
                    x.Description,
                    x.Date,
                    x.Amount,
                    x.Currency,
                    Creator = Db.Users.Where(u => u.Id == x.CreatedById).Select(u => u.FullName).FirstOrDefault(),
                }).ToListAsync();
            // An expense is High when its date is earlier than two days before today's UTC date.
            // For example, on the 10th, anything dated the 7th or earlier is High.
            tasks.AddRange(expenses.Select(x => new WorkTask(
                $"expense:{x.Id}", "expense", x.Description ?? "مصروف بانتظار المراجعة",
                x.Date < now.Date.AddDays(-2) ? "High" : "Normal",
                "معتمد مالي آخر · " + (x.Creator ?? "موظف الصالة"),
                $"/expenses?approvalStatus=0&expenseId={x.Id}",
                DueDate: x.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Amount: x.Amount, Currency: x.Currency,
                ResponsibleRole: "financial-reviewer", ResponsibleName: x.Creator)));

            // إغلاق وردية بانتظار الاعتماد (PendingApproval) يحتاج مراجعاً مستقلاً عن صاحبها.
            var shiftPendingQuery = Db.TenantCashShifts.AsNoTracking()
                .Where(x => x.GymId == GymId && !x.IsDeleted && x.Status == "PendingApproval");
            taskCount += await shiftPendingQuery.CountAsync();
            var shifts = await shiftPendingQuery
                .OrderBy(x => x.ClosedAt).ThenBy(x => x.Id)
                .Take(4)
                .Select(x => new
                {
                    x.Id,
                    x.ClosedAt,
                    x.CountedAmount,
                    x.ExpectedAmount,
                    Operator = Db.Users.Where(u => u.Id == x.OperatorId).Select(u => u.FullName).FirstOrDefault(),
                })
                .ToListAsync();
            // A shift is High whenever its counted cash differs from the expected amount, in
            // either direction.
            tasks.AddRange(shifts.Select(x => new WorkTask(
                $"shift:{x.Id}", "shift", $"اعتماد عدّ وردية · {x.Operator ?? "موظف الصالة"}",
                x.CountedAmount == x.ExpectedAmount ? "Normal" : "High",
                "مراجع مستقل عن صاحب الوردية",
                $"/cash-shifts?shiftId={x.Id}",
                DueAt: x.ClosedAt, SubjectName: x.Operator,
                ResponsibleRole: "cash-reviewer")));
        }
        // Accountant alone does not reach this block, so that role gets no renewal or lead tasks.
        if (seesAll || User.IsInRole("Reception"))
        {
            // تجديدات هذا الأسبوع للاستقبال.
            taskCount += await expiring.CountAsync();
            // A renewal is High when its membership ends within two days of now. Only the five
            // loaded renewals become tasks, while the count covers every expiring membership.
            tasks.AddRange(renewals.Select(x => new WorkTask(
                $"renewal:{x.Id}", "renewal", $"تجديد · {x.MemberName}",
                x.EndDate <= now.AddDays(2) ? "High" : "Normal", "الاستقبال",
                $"/reception?search={x.MemberId}",
                DueAt: x.EndDate,
                SubjectName: x.MemberName, ResponsibleRole: "reception")));

            // متابعات العملاء المحتملين المستحقة؛ غير المالك يرى ما أُسند إليه فقط.
            var convertPendingQuery = Db.TenantLeads.AsNoTracking()
                .Where(x => x.GymId == GymId && !x.IsDeleted && x.Status < 4 && x.FollowUpDate <= now);
            // BranchManager and Reception see only leads assigned to themselves, which also hides
            // unassigned leads from them.
            if (!User.IsInRole("SuperAdmin") && !User.IsInRole("GymOwner"))
                convertPendingQuery = convertPendingQuery.Where(x => x.AssignedToId == actor);
            taskCount += await convertPendingQuery.CountAsync();
            var leads = await convertPendingQuery
                .OrderBy(x => x.FollowUpDate).ThenBy(x => x.Id)
                .Take(4)
                .Select(x => new
                {
                    x.Id,
                    x.FullName,
                    x.FollowUpDate,
                    Assignee = Db.Users.Where(u => u.Id == x.AssignedToId && u.GymId == GymId).Select(u => u.FullName).FirstOrDefault(),
                }).ToListAsync();
            // Every due follow-up is High. The assignee name is looked up only among users of this
            // gym, and the label falls back to unassigned reception when no name is found.
            tasks.AddRange(leads.Select(x => new WorkTask(
                "lead:" + x.Id, "lead", "متابعة · " + x.FullName,
                "High", x.Assignee ?? "الاستقبال — غير مسند",
                "/leads?search=" + Uri.EscapeDataString(x.FullName),
                DueAt: x.FollowUpDate, SubjectName: x.FullName,
                ResponsibleRole: "assignee", ResponsibleName: x.Assignee)));
        }
        // Computed for every role, independent of whether the renewal section ran above.
        var renewCount = await expiring.CountAsync();
        var frozenCount = await frozen.CountAsync();
        // Only products with a threshold set are checked, and a quantity equal to the threshold
        // already counts as low.
        var stockCount = seesAll
            ? await Db.TenantProducts
                .CountAsync(p => p.GymId == GymId && !p.IsDeleted && p.IsActive
                            && p.LowStockThreshold != null && p.StockQuantity <= p.LowStockThreshold)
            : (int?)null;

        // Sorting on the boolean descending puts High first. Within each group, null DueAt values
        // (the expenses) sort before dated ones, then Id breaks ties. At most 17 candidates exist,
        // and 12 are returned.
        return Ok(new
        {
            generatedAt = now,
            renewCount,
            frozenCount,
            renewals,
            pendingPayments,
            pendingExpenseCount,
            stockAlertCount = stockCount,
            tasks = tasks.OrderByDescending(t => t.Priority == "High").ThenBy(t => t.DueAt).ThenBy(t => t.Id).Take(12),
            taskCount,
        });
    }
}
