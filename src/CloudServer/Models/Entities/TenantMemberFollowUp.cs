/*
 * Records one staff follow-up on a member: the operator, a cohort label, the outcome and notes, an
 * optional next date, and a RequestHash string.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A staff retention follow-up note on a member.</summary>
public class TenantMemberFollowUp : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public Guid OperatorId { get; set; }
    public string Cohort { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime? NextFollowUpAt { get; set; }
    public string RequestHash { get; set; } = string.Empty;
}
