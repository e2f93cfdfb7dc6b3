/*
 * Defines the request bodies for assigning, renewing and freezing memberships, with
 * data-annotation limits on the lengths of notes and idempotency keys.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CloudServer.Controllers
{
    /// <summary>
    /// IdempotencyKey may be omitted; when given, validation requires 8 to 96 characters.
    /// </summary>
    public record AssignMembershipDto(Guid MemberId, Guid PlanId, decimal? AmountPaid, DateTime? StartDate, [MaxLength(4000)] string? Notes, [MinLength(8), MaxLength(96)] string? IdempotencyKey = null);
    public record RenewMembershipDto(Guid? PlanId, decimal? AmountPaid, [MaxLength(4000)] string? Notes, [MinLength(8), MaxLength(96)] string? IdempotencyKey = null);
    /// <summary>Request body for freezing a membership.</summary>
    public record FreezeMembershipDto(int Days);
}
