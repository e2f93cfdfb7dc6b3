/*
 * Keeps the source's EventId and ExternalMemberId as strings. MemberId is nullable, so an event
 * can be stored without a linked member. Type is free text, and EventTime has no default.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An access-control gate event imported from cAccess.</summary>
public class TenantGateEvent : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? VisitBranchId { get; set; }
    public string SiteCode { get; set; } = string.Empty;
    public string EventId { get; set; } = string.Empty;
    public string? ExternalMemberId { get; set; }
    public Guid? MemberId { get; set; }
    public string Type { get; set; } = string.Empty;
    public DateTime EventTime { get; set; }
    public string? DeviceName { get; set; }
    public string? DecisionReason { get; set; }
}
