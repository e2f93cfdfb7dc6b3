/*
 * Carries a tenant member's create-or-update input, with data-annotation attributes limiting each
 * field's length or format.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

/// <summary>
/// Gender must match Male, Female or Other exactly and case-sensitively; RequestId and BranchId
/// default to null.
/// </summary>
public record TenantMemberUpsertDto(
    [param: Required][param: MaxLength(200)] string FullName,
    [param: MaxLength(32)] string? PhoneNumber,
    [param: EmailAddress][param: MaxLength(254)] string? Email,
    [param: RegularExpression("^(Male|Female|Other)$")] string? Gender,
    DateTime? BirthDate,
    [param: MaxLength(4000)] string? Notes,
    Guid? RequestId = null,
    Guid? BranchId = null);
