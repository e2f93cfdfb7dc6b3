/*
 * Attaches an image URL to a gym with captions in two languages. SortOrder is an int ordering key,
 * and IsPrimary is a per-row flag with no limit here on how many rows set it.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A photo on a gym's public profile.</summary>
public class GymPhoto : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? CaptionAr { get; set; }
    public string? CaptionEn { get; set; }
    public int SortOrder { get; set; }
    public bool IsPrimary { get; set; }
}
