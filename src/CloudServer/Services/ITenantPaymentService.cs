using CloudServer.Models.Dtos;

namespace CloudServer.Services;

/// <summary>
/// Records a payment inside one gym's own database.
/// </summary>
public interface ITenantPaymentService
{
    Task<PaymentOutcome> RecordAsync(Guid gymId, TenantRecordPaymentDto dto);
}

public record PaymentOutcome(
    PaymentOutcomeStatus Status,
    string Message,
    long? PaymentId = null);

public enum PaymentOutcomeStatus
{
    Success,
}
