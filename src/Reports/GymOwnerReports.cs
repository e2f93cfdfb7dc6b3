/*
 * Serves a tenant's report endpoints (dashboard totals, daily revenue, attendance by day or hour,
 * and a paged list of expiring or expired memberships), each limited to the current GymId and to
 * rows not soft-deleted. Date windows are built from the tenant's configured time zone: Zone reads
 * the setting and Boundary turns local midnights into UTC instants, which are then compared
 * against stored timestamps. Finance figures are computed or exposed only when
 * TenantAccessPolicy.CanViewFinance allows it, and money totals count IQD payments and expenses.
 */
using System.Globalization;
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
namespace CloudServer.Controllers;
[ApiController]
[Route("cloud-api/tenant/reports")]
[Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Reception,Accountant,Viewer")]
[TenantScope("gym_owner")]
[SwaggerGroup("tenant")]
public class TenantReportsController(CloudDb db):TenantBaseController(db)
{
    private async Task<TimeZoneInfo> Zone()
    {
        var id=await Db.TenantSettings.Where(s=>s.GymId==GymId&&!s.IsDeleted).Select(s=>s.Timezone).FirstOrDefaultAsync();
        // A missing setting and an unknown or invalid zone id both fall back to UTC, so report
        // calls do not fail on a bad timezone value.
        try{return TimeZoneInfo.FindSystemTimeZoneById(id??"UTC");}catch(TimeZoneNotFoundException){return TimeZoneInfo.Utc;}catch(InvalidTimeZoneException){return TimeZoneInfo.Utc;}
    }
    /// <summary>
    /// Treats the date's midnight as wall-clock time in the zone and converts it to UTC; for a
    /// UTC+3 zone, local midnight becomes 21:00 UTC on the previous day.
    /// </summary>
    private static DateTime Boundary(DateTime day,TimeZoneInfo zone)=>TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.Date,DateTimeKind.Unspecified),zone);
    [HttpGet("dashboard")]public async Task<IActionResult> Dashboard()
    {
     // Day and month windows are half-open [start, end) ranges taken from the local calendar, so a
     // check-in just after local midnight counts toward the new day.
     var gym=GymId;var now=DateTime.UtcNow;var zone=await Zone();var todayLocal=TimeZoneInfo.ConvertTimeFromUtc(now,zone).Date;var dayStart=Boundary(todayLocal,zone);var dayEnd=Boundary(todayLocal.AddDays(1),zone);var monthStart=Boundary(new DateTime(todayLocal.Year,todayLocal.Month,1),zone);var monthEnd=Boundary(new DateTime(todayLocal.Year,todayLocal.Month,1).AddMonths(1),zone);
     // Expired covers explicit "Expired" rows and also "Active" rows whose EndDate has already
     // passed.
     var members=Db.TenantMembers.Where(m=>m.GymId==gym&&!m.IsDeleted);var memberships=Db.TenantMemberships.Where(m=>m.GymId==gym&&!m.IsDeleted);var expired=memberships.Where(m=>m.Status=="Expired"||(m.Status=="Active"&&m.EndDate<now));
     var finance=TenantAccessPolicy.CanViewFinance(User);decimal? revenue=null,expenses=null,receipts=null,sales=null,refunds=null;
     if(finance)
     {
      var receiptsTotal=await Db.TenantPayments
       .Where(p=>p.GymId==gym&&!p.IsDeleted&&p.PaidAt>=monthStart&&p.PaidAt<monthEnd&&p.Currency=="IQD")
       .SumAsync(p=>p.Amount);
      receipts=receiptsTotal;
      var salesTotal=await Db.TenantSales
       .Where(x=>x.GymId==gym&&!x.IsDeleted&&x.CreatedAt>=monthStart&&x.CreatedAt<monthEnd)
       .SumAsync(x=>x.Total);
      sales=salesTotal;
      var refundsTotal=await Db.TenantSaleRefunds
       .Where(x=>x.GymId==gym&&!x.IsDeleted&&x.CreatedAt>=monthStart&&x.CreatedAt<monthEnd)
       .SumAsync(x=>x.Amount);
      refunds=refundsTotal;
      // Receipts plus sales minus refunds; for example 500000 + 120000 - 20000 gives 600000.
      revenue=receipts+sales-refunds;
      expenses=await Db.TenantExpenses.Where(x=>x.GymId==gym&&!x.IsDeleted&&x.Currency=="IQD"&&x.ApprovalStatus==1&&x.Date>=DateTime.SpecifyKind(new DateTime(todayLocal.Year,todayLocal.Month,1),DateTimeKind.Utc)&&x.Date<DateTime.SpecifyKind(new DateTime(todayLocal.Year,todayLocal.Month,1).AddMonths(1),DateTimeKind.Utc)).SumAsync(x=>x.Amount);
     }
     // Active means Status "Active" with now inside StartDate..EndDate, and expiring means active
     // with EndDate at most seven days ahead.
     var totalMembers=await members.CountAsync();var activeMembers=await memberships.CountAsync(m=>m.Status=="Active"&&m.StartDate<=now&&m.EndDate>=now);var expiredCount=await expired.CountAsync();var expiring=await memberships.CountAsync(m=>m.Status=="Active"&&m.EndDate>=now&&m.EndDate<=now.AddDays(7));var todayAttendance=await Db.TenantAttendanceLogs.CountAsync(a=>a.GymId==gym&&!a.IsDeleted&&a.CheckedInAt>=dayStart&&a.CheckedInAt<dayEnd);
     // Net stays null whenever the finance sums were skipped.
     decimal? net=revenue is null||expenses is null?null:revenue-expenses; var newMembers=await members.CountAsync(m=>m.CreatedAt>=monthStart);var newSubs=await memberships.CountAsync(m=>m.CreatedAt>=monthStart);
     // toDate is the first of the next month minus one day, so for a 30-day month it is the 30th.
     return Ok(new{totalMembers,activeMembers,expiredMembers=expiredCount,expiringMembers=expiring,todayAttendance,todayRevenue=(int?)null,monthRevenue=revenue,expenses,net,newMembers,newSubscriptions=newSubs,pendingPayments=(int?)null,overduePayments=(int?)null,currency="IQD",canViewFinance=finance,multiCurrency=false,estimated=false,receiptsRevenue=receipts,salesRevenue=sales,saleRefunds=refunds,period=todayLocal.ToString("yyyy-MM-01",CultureInfo.InvariantCulture),toDate=new DateTime(todayLocal.Year,todayLocal.Month,1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),timezone=zone.Id,generatedAt=now,method="membership-receipts-plus-sales-minus-sale-refunds"});
    }
    /// <summary>
    /// One row per local day from a single source, so payment, sale and refund groups can be merged
    /// by Day in memory.
    /// </summary>
    private sealed record DailyRevenue(DateTime Day,decimal Total,int Count);
    /// <summary>
    /// The span is at most 365 days between dates, and the end day counts in full, so 1 January to
    /// 31 December of a non-leap year (364 days apart) passes.
    /// </summary>
    private static bool ValidRange(DateTime from,DateTime to)=>from.Date<=to.Date&&(to.Date-from.Date).TotalDays<=365&&from.Year>=2000&&to.Year<9999;
    private IActionResult InvalidRange()=>BadRequest(new{message="اختر فترة صحيحة لا تتجاوز 366 يومًا"});
    /// <summary>
    /// Defaults to the last 30 local days. Payments, sales and refunds are each grouped by local
    /// date in the query, with refund totals negated, then merged by day and sorted. The count adds
    /// rows from all three sources, refunds included. Days with no rows do not appear.
    /// </summary>
    [HttpGet("revenue")][Authorize(Roles="SuperAdmin,GymOwner,BranchManager,Accountant")]public async Task<IActionResult> Revenue([FromQuery]DateTime? from,[FromQuery]DateTime? to)
    {var zone=await Zone();var zoneToday=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,zone).Date;var f=(from ?? zoneToday.AddDays(-30)).Date;var t=(to ?? zoneToday).Date;if(!ValidRange(f,t))return InvalidRange();var start=Boundary(f,zone);var end=Boundary(t.AddDays(1),zone);var zoneId=zone.Id;var paymentDays=await Db.TenantPayments.AsNoTracking().Where(p=>p.GymId==GymId&&!p.IsDeleted&&p.PaidAt>=start&&p.PaidAt<end&&p.Currency=="IQD").GroupBy(p=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(p.PaidAt,zoneId).Date).Select(g=>new DailyRevenue(g.Key,g.Sum(p=>p.Amount),g.Count())).ToListAsync();var days=new List<DailyRevenue>(paymentDays);var saleDays=await Db.TenantSales.AsNoTracking().Where(p=>p.GymId==GymId&&!p.IsDeleted&&p.CreatedAt>=start&&p.CreatedAt<end).GroupBy(p=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(p.CreatedAt,zoneId).Date).Select(g=>new DailyRevenue(g.Key,g.Sum(p=>p.Total),g.Count())).ToListAsync();days.AddRange(saleDays);var saleRefundDays=await Db.TenantSaleRefunds.AsNoTracking().Where(p=>p.GymId==GymId&&!p.IsDeleted&&p.CreatedAt>=start&&p.CreatedAt<end).GroupBy(p=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(p.CreatedAt,zoneId).Date).Select(g=>new DailyRevenue(g.Key,-g.Sum(p=>p.Amount),g.Count())).ToListAsync();days.AddRange(saleRefundDays);return Ok(days.GroupBy(p=>p.Day).OrderBy(g=>g.Key).Select(g=>new{date=g.Key.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),total=g.Sum(p=>p.Total),count=g.Sum(p=>p.Count)}));}
    /// <summary>
    /// Two routes share this method and the request path picks the shape: "peak-hours" groups by
    /// local hour of check-in, otherwise by local day with total check-ins and distinct members.
    /// </summary>
    [HttpGet("attendance")][HttpGet("peak-hours")]public async Task<IActionResult> Attendance([FromQuery]DateTime? from,[FromQuery]DateTime? to)
    {var zone=await Zone();var today=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,zone).Date;var f=(from ?? today.AddDays(-7)).Date;var t=(to ?? today).Date;if(!ValidRange(f,t))return InvalidRange();var start=Boundary(f,zone);var end=Boundary(t.AddDays(1),zone);var zoneId=zone.Id;var q=Db.TenantAttendanceLogs.AsNoTracking().Where(a=>a.GymId==GymId&&!a.IsDeleted&&a.CheckedInAt>=start&&a.CheckedInAt<end);if(Request.Path.Value!.EndsWith("peak-hours"))return Ok(await q.GroupBy(a=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(a.CheckedInAt,zoneId).Hour).OrderBy(g=>g.Key).Select(g=>new{Hour=g.Key,Count=g.Count()}).ToListAsync());var daily=await q.GroupBy(a=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(a.CheckedInAt,zoneId).Date).OrderBy(g=>g.Key).Select(g=>new{Day=g.Key,CheckIns=g.Count(),UniqueMembers=g.Select(a=>a.MemberId).Distinct().Count()}).ToListAsync();return Ok(daily.Select(g=>new{date=g.Day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),checkIns=g.CheckIns,unknown=(int?)null,schedulePresenceVerified=false,uniqueMembers=g.UniqueMembers}));}
    /// <summary>
    /// Expired-only mode applies only when the path contains "expired" and not "expiring".
    /// withinDays is clamped to 0..365, take to 1..100, and skip to at least 0.
    /// </summary>
    [HttpGet("expiring-memberships")][HttpGet("expired-memberships")][HttpGet("expiring-memberships/search")][HttpGet("expired-memberships/search")]public async Task<IActionResult> Expiring([FromQuery]int withinDays=7,[FromQuery]string? search=null,[FromQuery]int take=30,[FromQuery]int skip=0)
    {var gym=GymId;var now=DateTime.UtcNow;var limit=now.AddDays(Math.Clamp(withinDays,0,365));var term=search?.Trim();var expiredOnly=Request.Path.Value?.Contains("expired",StringComparison.OrdinalIgnoreCase)==true && Request.Path.Value?.Contains("expiring",StringComparison.OrdinalIgnoreCase)==false;var financialDetails=TenantAccessPolicy.CanViewFinance(User);var rows=Db.TenantMemberships.AsNoTracking().Join(Db.TenantMembers.AsNoTracking(),a=>a.MemberId,c=>c.Id,(a,c)=>new{a,c});rows=rows.Where(x=>x.a.GymId==gym&&!x.a.IsDeleted&&!x.c.IsDeleted);
     // Only started memberships in "Active" or "Expired" status are listed.
     rows=rows.Where(x=>(x.a.Status=="Active"||x.a.Status=="Expired")&&x.a.Status!="Cancelled"&&x.a.Status!="Suspended"&&x.a.StartDate<=now);
     // The upcoming view also keeps memberships that ended up to 30 days ago; with withinDays=7 it
     // spans now-30 days to now+7 days.
     if(expiredOnly)rows=rows.Where(x=>x.a.EndDate<now);else rows=rows.Where(x=>x.a.EndDate<=limit&&x.a.EndDate>=now.AddDays(-30));
     // ILike gives a case-insensitive match on the name, while the phone uses a plain substring
     // match.
     if(!string.IsNullOrEmpty(term))rows=rows.Where(x=>EF.Functions.ILike(x.c.FullName,"%"+term+"%")||(x.c.PhoneNumber!=null&&x.c.PhoneNumber.Contains(term)));
     // For finance viewers, only memberships priced in IQD or having an IQD payment remain.
     if(financialDetails)rows=rows.Where(x=>Db.TenantPayments.Any(p=>p.MembershipId==x.a.Id&&!p.IsDeleted&&p.Currency=="IQD")||x.a.Currency=="IQD");
     // AmountDue is the IQD TotalAmount (0 if another currency) minus the sum of IQD payments.
     // PriorityTier sorts rows ending within 3 days first, then within 7 days, then the rest, and
     // in expired mode all rows share tier 3. The tier is used only for ordering and is dropped
     // from the output.
     var query=rows.Distinct().Select(x=>new{
       MembershipId=x.a.Id,MemberId=x.a.MemberId,UserId=(Guid?)null,
       UserFullName=x.c.FullName,
       MemberFullName=x.c.FullName,Phone=x.c.PhoneNumber,PlanName=Db.TenantPlans.Where(p=>p.Id==x.a.PlanId).Select(p=>p.Name).FirstOrDefault(),x.a.EndDate,
       AmountDue=financialDetails?(decimal?)(x.a.Currency=="IQD"?x.a.TotalAmount:0)-(decimal?)(Db.TenantPayments.Where(p=>p.MembershipId==x.a.Id&&!p.IsDeleted&&p.Currency=="IQD").Sum(p=>(decimal?)p.Amount)??0):(decimal?)null,
       PriorityTier=expiredOnly?3:(x.a.EndDate<=now.AddDays(3))?1:(x.a.EndDate<=now.AddDays(7))?2:3
     }).OrderBy(x=>x.PriorityTier).ThenBy(x=>x.EndDate).Select(x=>new{x.MembershipId,x.MemberId,x.UserId,x.UserFullName,x.MemberFullName,x.Phone,x.PlanName,x.EndDate,x.AmountDue});
     // The total is counted on the full filtered query before paging.
     var total=await query.CountAsync();
     var page=await query.Skip(Math.Max(0,skip)).Take(Math.Clamp(take,1,100)).ToListAsync();
     // Both day counts truncate toward zero and never go below 0; an EndDate 2.5 days ago gives
     // DaysOverdue 2 and DaysLeft 0.
     return Ok(new{total,items=page.Select(m=>new{m.MembershipId,m.MemberId,m.UserId,m.UserFullName,m.MemberFullName,m.Phone,m.PlanName,m.EndDate,m.AmountDue,DaysOverdue=Math.Max(0,(int)(now-m.EndDate).TotalDays),DaysLeft=Math.Max(0,(int)(m.EndDate-now).TotalDays)})});}
}
