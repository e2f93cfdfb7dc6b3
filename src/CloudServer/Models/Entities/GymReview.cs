/*
 * Links a member's comment to a gym and keeps the author's name and image on the row itself.
 * IsApproved starts false.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A member's review of a gym.</summary>
public class GymReview : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym? Gym { get; set; }
    public Guid MemberId { get; set; }
    public string? AuthorName { get; set; }
    public string? AuthorImageUrl { get; set; }
    public string? Comment { get; set; }
    public bool IsApproved { get; set; }
}
