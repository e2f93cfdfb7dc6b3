/*
 * Holds a reversal request with a required reason of up to 500 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record PurchaseReversalDto(
    Guid RequestId,
    [Required][MaxLength(500)] string Reason
);
