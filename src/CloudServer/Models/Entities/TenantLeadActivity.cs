/*
 * Logs one dated contact on a lead, linked by LeadId and GymId, with an integer ActivityType and
 * an optional creator id.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A logged contact/activity on a tenant lead.</summary>
public class TenantLeadActivity : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid LeadId { get; set; }
    public int ActivityType { get; set; }
    public DateTime ActivityDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public Guid? CreatedById { get; set; }
}
