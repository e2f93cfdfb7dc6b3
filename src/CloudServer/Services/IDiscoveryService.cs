/*
 * Declares gym discovery for two audiences. The methods down to UpsertReview serve the public
 * list, profile, occupancy and reviews. The methods from GetProfileForAdmin on let the gym side
 * edit its own profile, photos and opening hours.
 */
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;

namespace CloudServer.Services;

/// <summary>Gym discovery: the public list, profiles, occupancy and reviews, and the profile's upkeep.</summary>
public interface IDiscoveryService
{
    /// <summary>
    /// Every filter is nullable, so any of them may be omitted; take is always supplied.
    /// </summary>
    Task<ApiResponse<List<GymDiscoveryCardDto>>> ListGyms(double? lat, double? lng, double? radiusKm, string? category,
        GymGenderPolicy? gender, GymType? gymType, int take, CancellationToken ct);
    Task<ApiResponse<GymProfileDto>> GetProfile(Guid gymId, CancellationToken ct);
    Task<ApiResponse<GymOccupancyDto>> GetOccupancy(Guid gymId, CancellationToken ct);
    Task<ApiResponse<List<GymReviewDto>>> ListReviews(Guid gymId, int take, int skip, CancellationToken ct);
    /// <summary>
    /// The review is keyed by both gym and member, so the call names whose review is written.
    /// </summary>
    Task<ApiResponse<GymReviewDto>> UpsertReview(Guid gymId, Guid memberId, GymReviewWriteDto dto, CancellationToken ct);

    /// <summary>
    /// Separate from GetProfile, though it returns the same GymProfileDto shape.
    /// </summary>
    Task<ApiResponse<GymProfileDto>> GetProfileForAdmin(Guid gymId, CancellationToken ct);
    Task<ApiResponse<GymProfileDto>> UpdateProfile(Guid gymId, GymProfileWriteDto dto, CancellationToken ct);
    Task<ApiResponse<GymProfileDto>> UpdateOwnerProfile(Guid gymId, GymOwnerProfileWriteDto dto, CancellationToken ct);
    Task<ApiResponse<GymPhotoDto>> AddPhoto(Guid gymId, GymPhotoWriteDto dto, CancellationToken ct);
    Task<ApiResponse<bool>> DeletePhoto(Guid gymId, Guid photoId, CancellationToken ct);
    /// <summary>
    /// Hours are replaced as a whole list, and the list is returned as the answer.
    /// </summary>
    Task<ApiResponse<List<GymHoursWriteDto>>> ReplaceHours(Guid gymId, List<GymHoursWriteDto> hours, CancellationToken ct);
}
