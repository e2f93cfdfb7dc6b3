using System.Text.Json;
using CloudServer.Desktop;
using CloudServer.Helpers;
using CloudServer.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace CloudServer.Services;

/// <summary>Why a recorded payment is reversed (kept in its audit entry).</summary>
public enum RevertSource
{
    StaffDelete,
}

public partial class TenantPaymentService
{
    /// <summary>
    /// Writes a receipt under the gym's next receipt number (on a licensed desktop replica, the next number of its
    /// leased range) and adds it to what the linked membership or training package has been paid. Runs in the caller's
    /// transaction and gym lock; the caller has checked the member, the link and the amount.
    /// </summary>
    public async Task<PaymentOutcome> RecordAsync(Guid gymId, TenantRecordPaymentDto dto)
    {
        var now = DateTime.UtcNow;
        var memberBranch = await _db.TenantMembers.IgnoreQueryFilters()
            .Where(m => m.Id == dto.MemberId && m.GymId == gymId).Select(m => m.BranchId).SingleAsync();
        var payment = new TenantPayment
        {
            GymId = gymId,
            BranchId = _db.OperatorBranch ?? memberBranch,
            MemberId = dto.MemberId,
            MembershipId = dto.MembershipId,
            TrainingPackageId = dto.TrainingPackageId,
            Amount = dto.Amount,
            Currency = string.IsNullOrWhiteSpace(dto.Currency) ? "IQD" : dto.Currency,
            Method = dto.Method ?? "Cash",
            Reference = dto.Reference,
            Notes = dto.Notes,
            PaidAt = dto.PaidAt ?? now,
            ReceiptNumber = await NextReceiptNumber(gymId, now),
            IdempotencyKey = dto.IdempotencyKey,
            RequestHash = dto.RequestHash,
            TrainingIdempotencyKey = dto.TrainingIdempotencyKey
        };
        _db.TenantPayments.Add(payment);
        await Settle(gymId, payment, payment.Amount, now);
        await TenantCommissionService.Accrue(_db, payment);
        await _db.SaveChangesAsync();
        return new PaymentOutcome { Status = PaymentOutcomeStatus.Success, Payment = payment };
    }

    /// <summary>Voids a payment (its receipt number stays used) and takes it off what its membership or package has been paid.</summary>
    public async Task ReverseAsync(Guid gymId, Guid paymentId, RevertSource source)
    {
        var now = DateTime.UtcNow;
        var payment = await _db.TenantPayments.IgnoreQueryFilters()
            .SingleAsync(p => p.Id == paymentId && p.GymId == gymId && !p.IsDeleted);
        payment.IsDeleted = true;
        payment.DeletedAt = now;
        payment.UpdatedAt = now;
        await Settle(gymId, payment, -payment.Amount, now);
        await TenantCommissionService.Reverse(_db, payment);
        _db.AuditLogs.Add(new AuditLog
        {
            GymId = gymId, BranchId = payment.BranchId, ActorUserId = CurrentUser.GetUserId(), ActorScope = CurrentUser.GetScope(),
            Action = "payment.delete", Target = "payment", TargetId = payment.Id,
            BeforeJson = JsonSerializer.Serialize(new { payment.ReceiptNumber, payment.Amount, payment.Currency, payment.MembershipId, payment.TrainingPackageId }),
            AfterJson = JsonSerializer.Serialize(new { source = source.ToString() })
        });
        await _db.SaveChangesAsync();
    }

    private async Task Settle(Guid gymId, TenantPayment payment, decimal amount, DateTime now)
    {
        if (payment.MembershipId is Guid membershipId)
        {
            var membership = await _db.TenantMemberships.IgnoreQueryFilters()
                .SingleAsync(m => m.Id == membershipId && m.GymId == gymId);
            membership.AmountPaid += amount;
            membership.UpdatedAt = now;
        }
        if (payment.TrainingPackageId is Guid packageId)
        {
            var package = await _db.TenantTrainingPackages.IgnoreQueryFilters()
                .SingleAsync(p => p.Id == packageId && p.GymId == gymId);
            package.AmountPaid += amount;
            package.UpdatedAt = now;
        }
    }

    /// <summary>The gym's receipt counter, started from its highest receipt; a licensed desktop replica uses its leased range.</summary>
    private async Task<long> NextReceiptNumber(Guid gymId, DateTime now)
    {
        if (desktop?.Lease(now) is { } lease && lease.GymId == gymId)
        {
            var last = await _db.TenantPayments.IgnoreQueryFilters()
                .Where(p => p.GymId == gymId && p.ReceiptNumber >= lease.ReceiptStart && p.ReceiptNumber <= lease.ReceiptEnd)
                .MaxAsync(p => (long?)p.ReceiptNumber);
            var next = last + 1 ?? lease.ReceiptStart;
            if (next > lease.ReceiptEnd)
                throw new OfflineRequestException(StatusCodes.Status409Conflict,
                    "نفدت أرقام الإيصالات المحجوزة لهذه النسخة؛ اتصل بالإنترنت لتجديد الترخيص");
            return next;
        }
        var counter = await _db.TenantReceiptCounters.SingleOrDefaultAsync(c => c.GymId == gymId);
        if (counter == null)
        {
            counter = new TenantReceiptCounter
            {
                GymId = gymId,
                LastReceiptNumber = await _db.TenantPayments.IgnoreQueryFilters()
                    .Where(p => p.GymId == gymId).MaxAsync(p => (long?)p.ReceiptNumber) ?? 0
            };
            _db.TenantReceiptCounters.Add(counter);
        }
        counter.LastReceiptNumber++;
        counter.UpdatedAt = now;
        return counter.LastReceiptNumber;
    }
}
