/*
 * Holds a member's workout program with goal, level and length in weeks, a Version starting at 1,
 * and its training days as a JSON string that defaults to an empty array.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's workout program; DaysJson holds the serialized training days (jsonb).</summary>
public class TenantWorkoutProgram : BaseEntity
{
    public Guid GymId { get; set; }
    public Guid MemberId { get; set; }
    public Guid? TrainerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Goal { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public int DurationWeeks { get; set; }
    /// <summary>
    /// Unlike the other IsActive flags in these entities, this one defaults to false.
    /// </summary>
    public bool IsActive { get; set; }
    public int Version { get; set; } = 1;
    public string? Notes { get; set; }
    public string DaysJson { get; set; } = "[]";
    public string IdempotencyKey { get; set; } = string.Empty;
}
