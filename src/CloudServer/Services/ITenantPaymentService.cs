using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>
/// Records a payment inside one gym's own database.
/// </summary>
public interface ITenantPaymentService
{
    Task<PaymentOutcome> RecordAsync(Guid gymId, TenantRecordPaymentDto dto);
    /// <summary>
    /// Returns no outcome, unlike RecordAsync, and the caller must state the RevertSource.
    /// </summary>
    Task ReverseAsync(Guid gymId, Guid paymentId, RevertSource source);
}

public enum PaymentOutcomeStatus
{
    Success,
}
