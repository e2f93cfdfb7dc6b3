/*
 * Request records for branch access rules and member check-ins, with DataAnnotations marking
 * required fields.
 */
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers;

public record BranchAccessDto([Required] string Mode, [Required] List<Guid> BranchIds, int Version);
public record BranchCheckInDto(Guid RequestId, Guid MemberId, Guid? BranchId);
