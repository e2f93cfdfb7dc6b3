/*
 * Sells a training package to a member inside one database transaction, using the request's
 * idempotency key so a repeated request gets the first result back. After input checks and Lock(),
 * a package already stored under the same key is either returned or rejected as a conflict if its
 * data differ from the request. Otherwise the trainer, the member and a current membership are
 * checked, and the package is saved. An initial cash payment is recorded if one was sent, an audit
 * entry is written, and the transaction is committed before the detail view is returned.
 */
using CloudServer.Filters;
using CloudServer.Models.Entities;
using CloudServer.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Controllers
{
    public partial class TenantTrainingController : TenantBaseController
    {
        [HttpPost("packages")]
        public async Task<IActionResult> SellPackage(TrainingPackageDto d)
        {
            // Amounts may have at most two decimal places, checked by rounding: 12.345 rounds to
            // 12.34, differs, and is rejected. The paid amount may not exceed the price.
            if (string.IsNullOrWhiteSpace(d.Name) || d.AmountPaid > d.Price
                || decimal.Round(d.Price, 2) != d.Price
                || decimal.Round(d.AmountPaid, 2) != d.AmountPaid)
                return BadRequest(new
                {
                    message = "اسم الباقة أو مبالغها غير صالحة"
                });
            // The transaction is opened before Lock() and the key lookup, so the lookup and the
            // insert share it until CommitAsync. Any early return disposes tx without committing.
            await using var tx = await Db.Database.BeginTransactionAsync();
            await Lock();
            var prior = await Packages.SingleOrDefaultAsync(x => x.IdempotencyKey ==
                d.IdempotencyKey);
            if (prior != null)
            {
                // Rebuilds the first sale's paid amount from payments tagged "initial:" plus the
                // package id in N format, ignoring query filters. With no initial payment the sum
                // is 0, which matches a retry that sends AmountPaid 0.
                var paid = await Db.TenantPayments.IgnoreQueryFilters().Where(p =>
                    p.GymId == GymId && p.TrainingPackageId == prior.Id
                    && p.TrainingIdempotencyKey == "initial:" +
                        prior.Id.ToString("N")).SumAsync(p => p.Amount);
                // Validity is compared in days against the stored StartsAt–EndsAt span with a
                // 0.001-day tolerance, since the request carries a day count rather than dates.
                if (prior.MemberId != d.MemberId || prior.TrainerId != d.TrainerId
                    || prior.Name != d.Name.Trim() || prior.Price != d.Price
                    || prior.TotalSessions != d.TotalSessions || paid != d.AmountPaid
                    || Math.Abs((prior.EndsAt - prior.StartsAt).TotalDays - d.ValidDays)
                        > 1e-3)
                    return Conflict(new
                    {
                        message = "مرجع شراء الباقة مستخدم لبيانات مختلفة"
                    });
                return await PackageDetail(prior.Id);
            }
            if (!await Trainers.AnyAsync(x => x.Id == d.TrainerId && x.IsActive))
                return BadRequest(new
                {
                    message = "المدرب غير صالح لهذه الصالة"
                });
            if (!await Db.TenantMembers.AnyAsync(x => x.Id == d.MemberId && x.GymId ==
                GymId && !x.IsDeleted && x.Status == "Active"))
                return BadRequest(new
                {
                    message = "العضو غير صالح لهذه الصالة"
                });
            // Passes the current UTC time as both bounds. A null result ends the sale with a
            // conflict; otherwise the package takes the returned membership's id.
            var membership = await Membership(d.MemberId, DateTime.UtcNow,
                DateTime.UtcNow);
            if (membership == null)
                return Conflict(new
                {
                    message = "يحتاج العضو إلى اشتراك صالة نشط لشراء باقة تدريب"
                });
            var p = new TenantTrainingPackage
            {
                GymId = GymId,
                MemberId = d.MemberId,
                TrainerId = d.TrainerId,
                MembershipId = membership.Id,
                Name = d.Name.Trim(),
                TotalSessions = d.TotalSessions,
                Price = d.Price,
                EndsAt = DateTime.UtcNow.AddDays(d.ValidDays),
                IdempotencyKey = d.IdempotencyKey
            };
            Db.TenantTrainingPackages.Add(p);
            // Saved before the payment, which references p.Id both as its package id and inside
            // its "initial:" key, the key a replay sums.
            await Db.SaveChangesAsync();
            if (d.AmountPaid > 0)
                await payments.RecordAsync(GymId, new TenantRecordPaymentDto(p.MemberId,
                    null, d.AmountPaid, "IQD", "Cash", null,
                    "باقة تدريب: " + p.Name, null, p.Id, "initial:" +
                        p.Id.ToString("N")));
            await audit.Log("training.package.sell", "training-package", p.Id, null,
                new
                {
                    p.Price,
                    d.AmountPaid,
                    p.TotalSessions
                }, GymId);
            await tx.CommitAsync();
            // Reloads the package after commit, then builds the same detail view that a replay
            // returns.
            await Db.Entry(p).ReloadAsync();
            return await PackageDetail(p.Id);
        }
    }
}
