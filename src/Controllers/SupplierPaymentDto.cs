/*
 * Holds a supplier payment: amount, integer method, reference text and optional payment time.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    public record SupplierPaymentDto(
        Guid RequestId,
        decimal Amount,
        int Method,
        [MaxLength(1000)] string Reference,
        DateTime? PaidAt
    );
}
