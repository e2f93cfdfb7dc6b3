/*
 * Keeps received, inserted, ignored and error counts as ints, with Direction and Resource as free
 * strings. Items holds the queue entries that point back through BatchId. ProcessedAt defaults to
 * the UTC time at construction.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>One sync push/pull batch received from an installation.</summary>
public class SyncBatch : BaseEntity
{
    public Guid? GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid? InstallationId { get; set; }
    public Installation? Installation { get; set; }
    public string Direction { get; set; } = string.Empty;
    public string Resource { get; set; } = string.Empty;
    public int ReceivedCount { get; set; }
    public int InsertedCount { get; set; }
    public int IgnoredCount { get; set; }
    public int ErrorCount { get; set; }
    public DateTime ProcessedAt { get; set; } = DateTime.UtcNow;

    public ICollection<SyncQueueItem> Items { get; set; } = new List<SyncQueueItem>();
}
