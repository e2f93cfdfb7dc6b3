/*
 * Holds one audit row in three column groups. The first holds the actor, action and target with
 * before and after JSON. The second holds entity-change columns naming a table, record and old and
 * new values, and the third holds reconciliation columns for ordering. Every field is optional
 * except Action and the two long counters. AuditLogDto exposes only part of the first group.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>An audit trail entry (user actions and tracked entity changes).</summary>
public class AuditLog : BaseEntity
{
    public Guid? GymId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? ActorUserId { get; set; }
    public string? ActorScope { get; set; }
    public Guid? UserId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Target { get; set; }
    public Guid? TargetId { get; set; }
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }
    public string? Ip { get; set; }

    // Entity-change tracking.
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? EntityName { get; set; }
    public string? TableName { get; set; }
    public string? RecordId { get; set; }
    public string? AffectedRowKey { get; set; }
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
    public string? NetworkAddress { get; set; }
    public string? AddressFamily { get; set; }
    public string? IpAddress { get; set; }
    public bool? TwoFactorEnabled { get; set; }

    // Reconciliation / chain ordering.
    public Guid? OperationId { get; set; }
    /// <summary>
    /// Non-nullable, so a row without an assigned sequence holds 0 rather than null.
    /// ReconciliationSequenceNumber behaves the same.
    /// </summary>
    public long Sequence { get; set; }
    public Guid? ReconciliationRunId { get; set; }
    public long ReconciliationSequenceNumber { get; set; }
    public string? ReconciliationEventType { get; set; }
    public string? ReconciliationRequestHash { get; set; }
    public string? ReconciliationMode { get; set; }
}
