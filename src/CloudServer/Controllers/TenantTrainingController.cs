/*
 * Projects training packages into an anonymous response shape. Member and trainer names are looked
 * up within the current gym, price and amount paid are hidden when the receipts permission check
 * fails, and session counters are derived from the sessions table.
 */
using CloudServer.Data;
using CloudServer.Filters;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace CloudServer.Controllers
{
    /// <summary>
    /// حزم الجلسات التدريبية الخاصة والجلسات الفعلية.
    /// </summary>
    public partial class TenantTrainingController : TenantBaseController
    {
        /// <summary>
        /// The projection stays deferred, so callers can keep composing it and the name and count
        /// subqueries run inside that one translated query.
        /// </summary>
        private IQueryable<object> PackageView(IQueryable<TenantTrainingPackage> q)
        {
            // Evaluated once before the query, so the flag acts as a constant; when false, price
            // and amountPaid come back null rather than being omitted.
            var financialDetails = TenantAccessPolicy.CanReadReceipts(User);
            // Deleted sessions are excluded, and any status other than Attended, Missed or
            // Scheduled counts toward neither total. For example, 3 Attended, 1 Missed and 2
            // Scheduled give usedSessions 4 and reservedSessions 2.
            return q.Select(x => new
            {
                id = x.Id,
                memberId = x.MemberId,
                memberName = Db.TenantMembers.Where(m => m.Id == x.MemberId && m.GymId == GymId).Select(m => m.FullName).FirstOrDefault(),
                trainerId = x.TrainerId,
                trainerName = Db.TenantTrainers.Where(t => t.Id == x.TrainerId && t.GymId == GymId).Select(t => t.FullName).FirstOrDefault(),
                membershipId = x.MembershipId,
                name = x.Name,
                totalSessions = x.TotalSessions,
                price = financialDetails ? x.Price : (decimal?)null,
                amountPaid = financialDetails ? x.AmountPaid : (decimal?)null,
                startsAt = x.StartsAt,
                endsAt = x.EndsAt,
                // عدّاد derived لا stored column — يُحسب من جدول الجلسات
                usedSessions = Db.TenantTrainingSessions.Count(s => s.GymId == GymId && s.PackageId == x.Id && !s.IsDeleted && (s.Status == "Attended" || s.Status == "Missed")),
                reservedSessions = Db.TenantTrainingSessions.Count(s => s.GymId == GymId && s.PackageId == x.Id && !s.IsDeleted && s.Status == "Scheduled")
            });
        }
    }
}
