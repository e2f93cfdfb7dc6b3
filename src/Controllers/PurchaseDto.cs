/*
 * Describes a branch's purchase from a supplier, with item lines, delivery cost and receipt state.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    /// <summary>
    /// Lines must be present; ReceivedAt is nullable.
    /// </summary>
    public record PurchaseDto(
        Guid RequestId,
        Guid BranchId,
        Guid SupplierId,
        [Required][MaxLength(8)] string Currency,
        [MaxLength(100)] string SupplierReference,
        [Required] List<PurchaseLineDto> Lines,
        decimal DeliveryCost,
        bool ReceivedConfirmed,
        DateTime? ReceivedAt
    );
}
