/*
 * Targets one gym and one TargetId, and optionally one installation. Resource and Operation are
 * strings, and PayloadJson holds the change body, defaulting to an empty JSON object. EnqueuedAt
 * defaults to the UTC time at construction, and BatchId links the row to a SyncBatch when set.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A cloud-to-gym change waiting to be pulled by installations.</summary>
public class SyncQueueItem : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid? InstallationId { get; set; }
    public Guid? BatchId { get; set; }
    public SyncBatch? Batch { get; set; }
    public string Resource { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public Guid TargetId { get; set; }
    public string PayloadJson { get; set; } = "{}";
    public string? EntityName { get; set; }
    public string? LocalId { get; set; }
    public string? ClientDeviceId { get; set; }
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
}
