/*
 * Records that carry cash-session data: opening with a currency, amount and idempotency key,
 * closing with counted and expected amounts, approval notes, and adjustments. Attributes bound
 * string lengths and amounts.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    public record CashPolicyDto(bool Enabled);
    public record CashOpenDto(
        [param: Required, MaxLength(8)] string Currency,
        [param: Range(typeof(decimal), "0", "100000000000")] decimal OpeningAmount,
        [param: Required, MinLength(8), MaxLength(96)] string IdempotencyKey,
        Guid? BranchId = null);
    /// <summary>
    /// ExpectedAmount has no Range attribute, so any decimal value passes, unlike CountedAmount.
    /// </summary>
    public record CashCloseDto(
        [param: Range(typeof(decimal), "0", "100000000000")] decimal CountedAmount,
        decimal ExpectedAmount,
        [param: MaxLength(1000)] string? Notes);
    public record CashApprovalDto([param: MaxLength(1000)] string? Note);

    /// <summary>
    /// The symmetric range lets an adjustment be negative, down to minus one hundred billion.
    /// </summary>
    public record CashAdjustmentDto(
        [param: Range(typeof(decimal), "-100000000000", "100000000000")] decimal Amount,
        [param: Required, MinLength(3), MaxLength(1000)] string Note,
        [param: Required, MinLength(8), MaxLength(96)] string IdempotencyKey);
}
