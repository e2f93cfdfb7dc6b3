/*
 * Carries a request to record a member's payment; attributes restrict the currency to three
 * letters and the key and text fields to length bounds.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record RecordPaymentDto(
    Guid MemberId,
    Guid? MembershipId,
    decimal Amount,
    [param: RegularExpression("^[A-Za-z]{3}$")] string? Currency,
    [param: MaxLength(32)] string? Method,
    [param: MaxLength(200)] string? Reference,
    [param: MaxLength(4000)] string? Notes,
    DateTime? PaidAt,
    [param: MinLength(8), MaxLength(96)] string? IdempotencyKey = null
);
