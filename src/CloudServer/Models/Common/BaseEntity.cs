/*
 * Gives cloud entities a new Guid key and a UTC creation time when constructed, plus columns for
 * update time and soft deletion.
 */
namespace CloudServer.Models.Common;

/// <summary>Columns every soft-deletable cloud entity shares.</summary>
public abstract class BaseEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool IsDeleted { get; set; }
}
