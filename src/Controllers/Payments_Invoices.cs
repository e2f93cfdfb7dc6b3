using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record RecordPaymentDto(
    Guid MemberId,
    Guid? MembershipId,
    decimal Amount,
    [property: RegularExpression("^[A-Za-z]{3}$")] string Currency,
    [property: MaxLength(32)] string Method,
    [property: MaxLength(200)] string? Reference,
    [property: MaxLength(4000)] string? Notes,
    DateTime? PaidAt,
    [property: MinLength(8), MaxLength(96)] string? IdempotencyKey = null
);
