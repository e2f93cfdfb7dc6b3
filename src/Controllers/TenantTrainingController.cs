/*
 * Serves personal-training endpoints for the current gym: paged lists of packages and sessions,
 * payments against a package, session booking and session outcome updates. Each write endpoint
 * opens a database transaction and calls Lock before reading any state. It commits only after the
 * audit entry is logged, so an early return leaves the transaction uncommitted. Idempotency keys
 * let a repeated Pay or Book call return the earlier result instead of creating a second record.
 */
using System.Globalization;
using CloudServer.Filters;
using CloudServer.Services;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers;

public partial class TenantTrainingController : TenantBaseController
{
    [HttpGet("packages")]
    public async Task<IActionResult> ListPackages(Guid? memberId, Guid? trainerId, int pageNumber = 1, int pageSize = 100)
    {
        // Both filters are optional; when neither is given, all packages in Packages are listed.
        var q=Packages;if(memberId.HasValue)q=q.Where(x=>x.MemberId==memberId);if(trainerId.HasValue)q=q.Where(x=>x.TrainerId==trainerId);
        // Bad paging input is corrected, not rejected: pageNumber 0 becomes 1 and pageSize 1000
        // becomes 500.
        pageNumber=Math.Max(1,pageNumber);pageSize=Math.Clamp(pageSize,1,500);
        // The total is counted on the filtered query before paging, so it reports all matches, not
        // just the returned page.
        var total=await q.CountAsync();
        // Newest packages come first; page 3 with pageSize 100 skips 200 rows.
        var items=await PackageView(q.OrderByDescending(x=>x.CreatedAt).Skip((pageNumber-1)*pageSize).Take(pageSize)).ToListAsync();
        return Ok(new{total,items});
    }

    [HttpPost("packages/{id:guid}/payments"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Accountant,Reception")]
    public async Task<IActionResult> Pay(Guid id, TrainingPaymentDto d)
    {
        // Amounts with more than two decimal places are rejected: 10.005 rounds to 10.00, which
        // differs from the input.
        if(decimal.Round(d.Amount,2)!=d.Amount)return BadRequest(new{message="دقة المبلغ غير صالحة"});
        using var tx=await Db.Database.BeginTransactionAsync();
        await Lock();
        var p=await Packages.SingleOrDefaultAsync(x=>x.Id==id);if(p==null)return NotFound();
        // The idempotency key is looked up per gym, not per package, so one key can never be used
        // for two packages.
        var prior=await Db.TenantPayments.SingleOrDefaultAsync(x=>x.GymId==GymId&&x.TrainingIdempotencyKey==d.IdempotencyKey);
        // A replay returns the earlier payment only when it matches this package and amount and is
        // not deleted; any other reuse of the key is a conflict.
        if(prior!=null){if(prior.TrainingPackageId!=id||prior.IsDeleted||prior.Amount!=d.Amount)return Conflict(new{message="مرجع التسديد مستخدم سابقاً"});return Ok(prior);}
        // Overpayment is blocked: with Price 500 and AmountPaid 300, an amount of 250 exceeds the
        // remaining 200.
        if(d.Amount>p.Price-p.AmountPaid)return Conflict(new{message="المبلغ يتجاوز المتبقي على الباقة"});
        // The payment is always recorded as IQD cash, carrying the package id and the idempotency
        // key.
        var receipt=await payments.RecordAsync(GymId,new TenantRecordPaymentDto(p.MemberId,null,d.Amount,"IQD","Cash",null,"تسديد باقة تدريب: "+p.Name,null,p.Id,d.IdempotencyKey,null,null));
        await audit.Log("training.package.payment","training-package",p.Id,null,new{PaymentId=receipt.Payment.Id,d.Amount},GymId);await tx.CommitAsync();
        return Ok(receipt.Payment);
    }

    [HttpGet("sessions")]
    public async Task<IActionResult> ListSessions(Guid? trainerId, Guid? memberId, string? status, DateTime? from, DateTime? to, int pageNumber = 1, int pageSize = 100, string? day = null)
    {
        var q=Sessions;
        if(trainerId.HasValue)q=q.Where(x=>x.TrainerId==trainerId);if(memberId.HasValue)q=q.Where(x=>x.MemberId==memberId);
        if(!string.IsNullOrEmpty(status))q=q.Where(x=>x.Status==status);
        if(!string.IsNullOrEmpty(day)){
            var timezone=await Db.TenantSettings.Where(s=>s.GymId==GymId&&!s.IsDeleted).Select(s=>s.Timezone).FirstOrDefaultAsync();
            // A missing or unrecognised timezone falls back to UTC instead of failing the request.
            TimeZoneInfo gymZone;try{gymZone=TimeZoneInfo.FindSystemTimeZoneById(timezone??"UTC");}catch{gymZone=TimeZoneInfo.Utc;}
            DateTime gymDay;
            // "today" means the current date in the gym's zone, which can differ from the UTC
            // date.
            if(day=="today")gymDay=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,gymZone).Date;
            else if(!DateTime.TryParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out gymDay))return BadRequest(new{message="تاريخ الجدول غير صالح"});
            // Gym-local midnight is converted to UTC. In a UTC+3 zone the window starts at 21:00
            // UTC on the previous day and spans 24 hours.
            var start=TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(gymDay.Date,DateTimeKind.Unspecified),gymZone);
            var end=TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(gymDay.Date.AddDays(1),DateTimeKind.Unspecified),gymZone);
            q=q.Where(x=>x.StartsAt>=start&&x.StartsAt<end);
        }
        // from and to still apply on top of day. Values of unspecified kind are treated as
        // server-local time by ToUniversalTime.
        if(from.HasValue)q=q.Where(x=>x.StartsAt>=from.Value.ToUniversalTime());if(to.HasValue)q=q.Where(x=>x.StartsAt<to.Value.ToUniversalTime());
        pageNumber=Math.Max(1,pageNumber);pageSize=Math.Clamp(pageSize,1,500);
        var total=await q.CountAsync();
        var items=await SessionView(q.OrderBy(x=>x.StartsAt).Skip((pageNumber-1)*pageSize).Take(pageSize)).ToListAsync();
        return Ok(new{total,items});
    }

    [HttpPost("sessions"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception")]
    public async Task<IActionResult> Book(TrainingBookingDto d)
    {
        using var tx=await Db.Database.BeginTransactionAsync();
        await Lock();
        // A replayed key returns the existing session without repeating any of the checks below.
        var existing=await Sessions.SingleOrDefaultAsync(x=>x.IdempotencyKey==d.IdempotencyKey);
        if(existing!=null)return await SessionDetail(existing.Id);
        var p=await Packages.SingleOrDefaultAsync(x=>x.Id==d.PackageId);if(p==null)return NotFound();
        var start=d.StartsAt.ToUniversalTime();var end=start.AddMinutes(d.DurationMinutes);
        // The whole session must lie inside the package's validity window, and it must start in
        // the future.
        if(start<DateTime.UtcNow||start<p.StartsAt||end>p.EndsAt)return Conflict(new{message="موعد الجلسة خارج صلاحية الباقة أو في الماضي"});
        if(!await Trainers.AnyAsync(x=>x.Id==p.TrainerId&&x.IsActive))return Conflict(new{message="المدرب موقوف"});
        if(!await Db.TenantMembers.AnyAsync(x=>x.Id==p.MemberId&&x.GymId==GymId&&!x.IsDeleted&&x.Status=="Active"))return Conflict(new{message="العضو غير نشط"});
        // Membership must cover both the present moment and the full session span. The span's
        // membership is the one stored on the session.
        var current=await Membership(p.MemberId,DateTime.UtcNow,DateTime.UtcNow);var membership=await Membership(p.MemberId,start,end);
        if(current==null||membership==null)return Conflict(new{message="اشتراك الصالة لا يغطي موعد الجلسة أو العضو موقوف"});
        // Attended and Missed sessions both use up package credit; only Cancelled ones free it.
        var reserved=await Sessions.CountAsync(x=>x.PackageId==p.Id&&x.Status!="Cancelled");
        if(reserved>=p.TotalSessions)return Conflict(new{message="رصيد الجلسات محجوز أو مستهلك بالكامل"});
        // Overlap test: start < otherEnd and end > otherStart. Back-to-back slots such as
        // 10:00–11:00 and 11:00–12:00 do not conflict.
        var conflict=await Sessions.AnyAsync(x=>x.Status=="Scheduled"&&(x.TrainerId==p.TrainerId||x.MemberId==p.MemberId)&&x.StartsAt<end&&x.EndsAt>start);
        if(conflict)return Conflict(new{message="الموعد يتعارض مع جلسة للمدرب أو العضو"});
        // Group class end times are derived from StartsAt plus DurationMinutes, since the class
        // has no stored end.
        var classConflict=await Db.TenantClassSessions.AnyAsync(c=>c.GymId==GymId&&c.TrainerId==p.TrainerId&&!c.IsDeleted&&!c.IsCancelled&&c.StartsAt<end&&c.StartsAt.AddMinutes(c.DurationMinutes)>start);
        if(classConflict)return Conflict(new{message="الموعد يتعارض مع حصة جماعية للمدرب"});
        var s=new TenantTrainingSession{GymId=GymId,PackageId=p.Id,MemberId=p.MemberId,TrainerId=p.TrainerId,MembershipId=membership.Id,StartsAt=start,EndsAt=end,Notes=d.Notes,IdempotencyKey=d.IdempotencyKey};
        Db.TenantTrainingSessions.Add(s);await Db.SaveChangesAsync();await audit.Log("training.session.book","training-session",s.Id,null,new{s.PackageId,s.StartsAt},GymId);await tx.CommitAsync();
        return await SessionDetail(s.Id);
    }

    [HttpPost("sessions/{id:guid}/status"), Authorize(Roles = "SuperAdmin,GymOwner,BranchManager,Reception,Trainer")]
    public async Task<IActionResult> Status(Guid id, TrainingSessionStatusDto d)
    {
        if (!new[] { "Attended", "Missed", "Cancelled" }.Contains(d.Status)) return BadRequest(new { message = "حالة الجلسة غير صالحة" });
        if (d.Status != "Attended" && d.Rating.HasValue) return BadRequest(new { message = "التقييم للجلسة المنجزة فقط" });
        using var tx = await Db.Database.BeginTransactionAsync(); await Lock();
        var s = await Sessions.SingleOrDefaultAsync(x => x.Id == id); if (s == null) return NotFound();
        // Repeating the current status returns the session unchanged, even if the rating or notes
        // differ.
        if(s.Status == d.Status) return await SessionDetail(id);
        // Attended, Missed and Cancelled are final; only Scheduled sessions can change.
        if (s.Status != "Scheduled") return Conflict(new { message = "تم إنهاء هذه الجلسة؛ لا يمكن تغيير قرارها" });
        // Cancellation is allowed at any time, but attendance and absence can only be recorded
        // after the session ends.
        if (d.Status != "Cancelled" && s.EndsAt > DateTime.UtcNow)
            return Conflict(new { message = "لا يمكن تسجيل الحضور أو الغياب قبل انتهاء موعد الجلسة" });
        // Null notes keep the old text. CompletedAt is also set when a session is cancelled.
        s.Status = d.Status; s.Rating = d.Rating; s.Notes = d.Notes ?? s.Notes; s.CompletedAt = DateTime.UtcNow; s.UpdatedAt = DateTime.UtcNow;
        await Db.SaveChangesAsync(); await audit.Log("training.session.status", "training-session", id, null, new { s.Status, s.Rating }, GymId); await tx.CommitAsync(); return await SessionDetail(id);
    }

}
