using System;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    public record CashPolicyDto(bool Enabled);
    public record CashOpenDto(
        [property: Required, MaxLength(8)] string Currency,
        [property: Range(typeof(decimal), "0", "100000000000")] decimal OpeningAmount,
        [property: Required, MinLength(8), MaxLength(96)] string IdempotencyKey,
        Guid? BranchId = null);
    public record CashCloseDto(
        [property: Range(typeof(decimal), "0", "100000000000")] decimal CountedAmount,
        decimal ExpectedAmount,
        [property: MaxLength(1000)] string? Notes);
    public record CashApprovalDto([property: MaxLength(1000)] string? Note);

    public record CashAdjustmentDto(
        [property: Range(typeof(decimal), "-100000000000", "100000000000")] decimal Amount,
        [property: Required, MinLength(3), MaxLength(1000)] string Note,
        [property: Required, MinLength(8), MaxLength(96)] string IdempotencyKey);
}
