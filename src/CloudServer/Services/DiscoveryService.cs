/*
 * Serves the public gym directory and the profile edits: listing and filtering gyms with an
 * optional distance search, loading profiles with photos and weekly hours, estimating occupancy,
 * and listing and writing reviews. Public reads go through the Listed query, so unlisted, inactive
 * or deleted gyms stay hidden, while admin reads and the writes accept any non-deleted gym.
 * Profile, photo and hours writes save first, then log an audit entry, then return freshly read
 * data.
 */
using System.Globalization;
using System.Linq.Expressions;
using CloudServer.Data;
using CloudServer.Models.Common;
using CloudServer.Models.Dtos;
using CloudServer.Models.Entities;

namespace CloudServer.Services;

public class DiscoveryService : IDiscoveryService
{
    /// <summary>
    /// Mean Earth radius in km, used by the haversine formula in DistanceKm.
    /// </summary>
    private const double EarthRadiusKm = 6371.0;
    // The occupancy monitor's session window: a check-in without a check-out counts this long.
    private const int OccupancyWindowHours = 12;

    private readonly CloudDb _db;
    private readonly IAuditService _audit;

    public DiscoveryService(CloudDb db, IAuditService audit)
    {
        _db = db;
        _audit = audit;
    }

    /// <summary>Gyms anyone may find: active, not deleted, publicly listed.</summary>
    private IQueryable<Gym> Listed => _db.Gyms.AsNoTracking().Where(g => g.IsActive && !g.IsDeleted && g.IsPubliclyListed);

    /// <summary>
    /// One projection serves both card and profile DTOs; it is built into the query, and
    /// ReviewCount counts only approved, non-deleted reviews.
    /// </summary>
    private static Expression<Func<Gym, T>> Project<T>() where T : GymDiscoveryCardDto, new() => g => new T
    {
        Id = g.Id,
        Name = g.Name,
        City = g.City,
        AddressLine = g.AddressLine,
        Latitude = g.Latitude,
        Longitude = g.Longitude,
        GenderPolicy = g.GenderPolicy,
        GymType = g.GymType,
        Categories = g.Categories,
        CoverPhotoUrl = g.CoverPhotoUrl,
        ShortDescriptionAr = g.ShortDescriptionAr,
        ShortDescriptionEn = g.ShortDescriptionEn,
        IsPubliclyListed = g.IsPubliclyListed,
        ReviewCount = g.Reviews.Count(r => r.IsApproved && !r.IsDeleted)
    };

    private static GymPhotoDto MapPhoto(GymPhoto p) => new()
    {
        Id = p.Id, Url = p.Url, CaptionAr = p.CaptionAr, CaptionEn = p.CaptionEn, SortOrder = p.SortOrder, IsPrimary = p.IsPrimary
    };

    /// <summary>
    /// Unlike Listed, this accepts unlisted and inactive gyms; only deletion excludes a gym.
    /// </summary>
    private Task<bool> GymExists(Guid gymId, CancellationToken ct) => _db.Gyms.AnyAsync(g => g.Id == gymId && !g.IsDeleted, ct);

    public async Task<ApiResponse<List<GymDiscoveryCardDto>>> ListGyms(double? lat, double? lng, double? radiusKm, string? category,
        GymGenderPolicy? gender, GymType? gymType, int take, CancellationToken ct)
    {
        // Both coordinates or neither, each in range: lat 33.3 without lng fails, and so does lat
        // 91.
        if (lat.HasValue != lng.HasValue || lat is < -90 or > 90 || lng is < -180 or > 180)
            return ApiResponse<List<GymDiscoveryCardDto>>.Fail("lat and lng go together, within -90..90 and -180..180");
        // A radius needs a point: radiusKm 5 without lat fails, as does a radius of 0 or less.
        if (radiusKm.HasValue && (radiusKm <= 0 || !lat.HasValue))
            return ApiResponse<List<GymDiscoveryCardDto>>.Fail("radiusKm must be positive and needs lat and lng");
        // A take of 0 becomes 1 and 500 becomes 100.
        take = Math.Clamp(take, 1, 100);

        var q = Listed;
        if (gender.HasValue) q = q.Where(g => g.GenderPolicy == gender.Value);
        if (gymType.HasValue) q = q.Where(g => g.GymType == gymType.Value);
        if (!string.IsNullOrWhiteSpace(category))
        {
            // Case-insensitive substring match on the comma-joined Categories text, so "box" also
            // matches "kickboxing".
            var c = category.Trim().ToLower();
            q = q.Where(g => g.Categories != null && g.Categories.ToLower().Contains(c));
        }
        // Without a point, gyms are sorted by name and cut to take in the database.
        if (!lat.HasValue)
            return ApiResponse<List<GymDiscoveryCardDto>>.Success(await q.OrderBy(g => g.Name).Take(take).Select(Project<GymDiscoveryCardDto>()).ToListAsync(ct));

        if (radiusKm.HasValue)
        {
            // A box around the point in SQL; the exact distance below.
            var dLat = radiusKm.Value / 111.0;
            // A degree of latitude is about 111 km, and a degree of longitude shrinks by cos(lat),
            // floored at 0.01 so the box widens at most 100 times near the poles instead of
            // dividing by zero; at lat 0 a 10 km radius gives dLat and dLng of about 0.09 degrees.
            var dLng = radiusKm.Value / (111.0 * Math.Max(Math.Cos(lat.Value * Math.PI / 180), 0.01));
            // Gyms with null coordinates fail these comparisons and drop out when a radius is
            // given.
            q = q.Where(g => g.Latitude >= lat - dLat && g.Latitude <= lat + dLat && g.Longitude >= lng - dLng && g.Longitude <= lng + dLng);
        }
        // With a point, every matching gym is loaded before take applies, because distance is
        // computed in memory.
        var cards = await q.Select(Project<GymDiscoveryCardDto>()).ToListAsync(ct);
        foreach (var card in cards.Where(c => c.Latitude.HasValue && c.Longitude.HasValue))
            card.DistanceKm = Math.Round(DistanceKm(lat.Value, lng!.Value, card.Latitude!.Value, card.Longitude!.Value), 2);
        // With a radius, gyms inside the box but beyond the true distance are dropped; without
        // one, gyms lacking coordinates sort last through double.MaxValue, with ties ordered by
        // name.
        return ApiResponse<List<GymDiscoveryCardDto>>.Success(cards
            .Where(c => !radiusKm.HasValue || c.DistanceKm <= radiusKm)
            .OrderBy(c => c.DistanceKm ?? double.MaxValue).ThenBy(c => c.Name)
            .Take(take).ToList());
    }

    /// <summary>
    /// Haversine great-circle distance in km; from (0,0) to (0,1) it gives about 111.19 km.
    /// </summary>
    private static double DistanceKm(double lat1, double lng1, double lat2, double lng2)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
              + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lng2 - lng1) / 2), 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Sqrt(a));
    }

    public Task<ApiResponse<GymProfileDto>> GetProfile(Guid gymId, CancellationToken ct) => LoadProfile(Listed, gymId, ct);

    public Task<ApiResponse<GymProfileDto>> GetProfileForAdmin(Guid gymId, CancellationToken ct) =>
        LoadProfile(_db.Gyms.AsNoTracking().Where(g => !g.IsDeleted), gymId, ct);

    private async Task<ApiResponse<GymProfileDto>> LoadProfile(IQueryable<Gym> gyms, Guid gymId, CancellationToken ct)
    {
        // The shared projection fills the card fields of GymProfileDto; photos and hours come from
        // separate queries below.
        var profile = await gyms.Where(g => g.Id == gymId).Select(Project<GymProfileDto>()).FirstOrDefaultAsync(ct);
        if (profile == null) return ApiResponse<GymProfileDto>.Fail("Gym not found", 404);
        // Photos are ordered by SortOrder, then by creation time for equal orders, and mapped in
        // memory.
        profile.Photos = (await _db.GymPhotos.AsNoTracking()
            .Where(p => p.GymId == gymId && !p.IsDeleted)
            .OrderBy(p => p.SortOrder).ThenBy(p => p.CreatedAt)
            .ToListAsync(ct)).Select(MapPhoto).ToList();
        profile.Hours = await HoursOf(gymId, ct);
        return ApiResponse<GymProfileDto>.Success(profile);
    }

    private Task<List<GymHoursWriteDto>> HoursOf(Guid gymId, CancellationToken ct) => _db.GymWeeklyHours.AsNoTracking()
        .Where(h => h.GymId == gymId && !h.IsDeleted)
        .OrderBy(h => h.DayOfWeek)
        .Select(h => new GymHoursWriteDto { DayOfWeek = h.DayOfWeek, OpenLocal = h.OpenLocal, CloseLocal = h.CloseLocal, IsClosed = h.IsClosed })
        .ToListAsync(ct);

    public async Task<ApiResponse<GymOccupancyDto>> GetOccupancy(Guid gymId, CancellationToken ct)
    {
        // Only listed gyms report occupancy; any other gym gets 404 before the logs are queried.
        if (!await Listed.AnyAsync(g => g.Id == gymId, ct)) return ApiResponse<GymOccupancyDto>.Fail("Gym not found", 404);
        var now = DateTime.UtcNow;
        var since = now.AddHours(-OccupancyWindowHours);
        // Filters on the log rows' CreatedAt within the last 12 hours; the in and out counts run
        // as two separate queries.
        var logs = _db.CloudAttendanceLogs.AsNoTracking().Where(l => l.GymId == gymId && l.CreatedAt >= since);
        var checkIns = await logs.CountAsync(l => l.Direction == "in", ct);
        var checkOuts = await logs.CountAsync(l => l.Direction == "out", ct);
        // CurrentCount is check-ins minus check-outs floored at 0, so 5 in and 8 out give 0 and 12
        // in and 4 out give 8; Threshold is null without an enabled pricing config, and IsPeak is
        // true if any active override exists.
        return ApiResponse<GymOccupancyDto>.Success(new GymOccupancyDto
        {
            GymId = gymId,
            CurrentCount = Math.Max(0, checkIns - checkOuts),
            WindowHours = OccupancyWindowHours,
            Threshold = await _db.AutoPeakPricingConfigs.AsNoTracking()
                .Where(c => c.GymId == gymId && c.IsEnabled && !c.IsDeleted)
                .Select(c => (int?)c.OccupancyThreshold).FirstOrDefaultAsync(ct),
            IsPeak = await _db.PeakPricingOverrides.AnyAsync(o => o.GymId == gymId && o.IsActive && !o.IsDeleted, ct),
            At = now
        });
    }

    public async Task<ApiResponse<List<GymReviewDto>>> ListReviews(Guid gymId, int take, int skip, CancellationToken ct)
    {
        // Pages newest first; a negative skip becomes 0 and take is held to 1..100.
        if (!await Listed.AnyAsync(g => g.Id == gymId, ct)) return ApiResponse<List<GymReviewDto>>.Fail("Gym not found", 404);
        var reviews = await _db.GymReviews.AsNoTracking()
            .Where(r => r.GymId == gymId && r.IsApproved && !r.IsDeleted)
            .OrderByDescending(r => r.CreatedAt)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 100))
            .Select(r => new GymReviewDto { Id = r.Id, AuthorName = r.AuthorName, AuthorImageUrl = r.AuthorImageUrl, Comment = r.Comment, CreatedAt = r.CreatedAt })
            .ToListAsync(ct);
        return ApiResponse<List<GymReviewDto>>.Success(reviews);
    }

    /// <summary>
    /// A member reviews a gym they checked in at (a visit synced from the gym or made through the network); one review per
    /// member and gym, replaced when written again. No moderation surface exists, so it is published as written.
    /// </summary>
    public async Task<ApiResponse<GymReviewDto>> UpsertReview(Guid gymId, Guid memberId, GymReviewWriteDto dto, CancellationToken ct)
    {
        // Any non-deleted gym may be reviewed, listed or not, but only by a non-deleted member
        // with at least one "in" attendance log there.
        if (!await GymExists(gymId, ct)) return ApiResponse<GymReviewDto>.Fail("Gym not found", 404);
        var member = await _db.CloudMembers.AsNoTracking().FirstOrDefaultAsync(m => m.Id == memberId && !m.IsDeleted, ct);
        if (member == null) return ApiResponse<GymReviewDto>.Fail("Member not found", 404);
        if (!await _db.CloudAttendanceLogs.AnyAsync(l => l.GymId == gymId && l.MemberId == memberId && l.Direction == "in", ct))
            return ApiResponse<GymReviewDto>.Fail("Only a member who visited the gym may review it", 403);

        // The lookup ignores IsDeleted, so a deleted review for the same member and gym is revived
        // instead of duplicated.
        var review = await _db.GymReviews.FirstOrDefaultAsync(r => r.GymId == gymId && r.MemberId == memberId, ct);
        // Assigning inside Add keeps review pointing at the new tracked entity; UpdatedAt is set
        // only when an existing review is rewritten.
        if (review == null) _db.GymReviews.Add(review = new GymReview { GymId = gymId, MemberId = memberId });
        else review.UpdatedAt = DateTime.UtcNow;
        // The author name is copied from the member when written, so a later rename shows only
        // after the review is written again.
        review.AuthorName = member.FullName;
        review.Comment = dto.Comment.Trim();
        // Every write republishes the review: approved is set and any deletion is cleared.
        review.IsApproved = true;
        review.IsDeleted = false;
        review.DeletedAt = null;
        await _db.SaveChangesAsync(ct);
        return ApiResponse<GymReviewDto>.Success(new GymReviewDto
        {
            Id = review.Id, AuthorName = review.AuthorName, AuthorImageUrl = review.AuthorImageUrl, Comment = review.Comment, CreatedAt = review.CreatedAt
        });
    }

    /// <summary>
    /// The full DTO runs through the owner path; the type check below lets only this DTO change
    /// IsPubliclyListed.
    /// </summary>
    public Task<ApiResponse<GymProfileDto>> UpdateProfile(Guid gymId, GymProfileWriteDto dto, CancellationToken ct) =>
        UpdateOwnerProfile(gymId, dto, ct);

    /// <summary>The owner's write leaves the listing as it is: that stays the super admin's call.</summary>
    public async Task<ApiResponse<GymProfileDto>> UpdateOwnerProfile(Guid gymId, GymOwnerProfileWriteDto dto, CancellationToken ct)
    {
        // Coordinates go together: both null clears the location, and one without the other fails.
        if (dto.Latitude.HasValue != dto.Longitude.HasValue)
            return ApiResponse<GymProfileDto>.Fail("Latitude and Longitude go together");
        var gym = await _db.Gyms.FirstOrDefaultAsync(g => g.Id == gymId && !g.IsDeleted, ct);
        if (gym == null) return ApiResponse<GymProfileDto>.Fail("Gym not found", 404);

        gym.Latitude = dto.Latitude;
        gym.Longitude = dto.Longitude;
        gym.AddressLine = dto.AddressLine?.Trim();
        gym.GenderPolicy = dto.GenderPolicy;
        // Split on commas, trimmed, empty entries dropped and de-duplicated ignoring case with the
        // first spelling kept: " Yoga, yoga,,Boxing " becomes "Yoga,Boxing"; null stays null.
        gym.Categories = dto.Categories == null ? null : string.Join(",", dto.Categories.Split(',',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase));
        gym.CoverPhotoUrl = dto.CoverPhotoUrl;
        gym.ShortDescriptionAr = dto.ShortDescriptionAr;
        gym.ShortDescriptionEn = dto.ShortDescriptionEn;
        // Only a GymProfileWriteDto sets the listing flag; an owner DTO leaves it unchanged.
        if (dto is GymProfileWriteDto full) gym.IsPubliclyListed = full.IsPubliclyListed;
        gym.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        // The audit entry is written only after the save succeeds.
        await _audit.Log("gym.profile.update", "gym", gymId, null, dto, gymId);
        // Reads back through the admin view, so an update to an unlisted gym still returns its
        // profile.
        return await GetProfileForAdmin(gymId, ct);
    }

    public async Task<ApiResponse<GymPhotoDto>> AddPhoto(Guid gymId, GymPhotoWriteDto dto, CancellationToken ct)
    {
        if (!await GymExists(gymId, ct)) return ApiResponse<GymPhotoDto>.Fail("Gym not found", 404);
        // Loads tracked photos so that a new primary photo clears IsPrimary on the others in the
        // same save.
        var photos = await _db.GymPhotos.Where(p => p.GymId == gymId && !p.IsDeleted).ToListAsync(ct);
        if (dto.IsPrimary)
            foreach (var other in photos) other.IsPrimary = false;
        // Without a SortOrder the photo goes after the highest one: orders 0 and 3 give 4, and no
        // photos give 0.
        var photo = new GymPhoto
        {
            GymId = gymId,
            Url = dto.Url.Trim(),
            CaptionAr = dto.CaptionAr,
            CaptionEn = dto.CaptionEn,
            SortOrder = dto.SortOrder ?? (photos.Count == 0 ? 0 : photos.Max(p => p.SortOrder) + 1),
            IsPrimary = dto.IsPrimary
        };
        _db.GymPhotos.Add(photo);
        await _db.SaveChangesAsync(ct);
        await _audit.Log("gym.photo.add", "gym_photo", photo.Id, null, dto, gymId);
        return ApiResponse<GymPhotoDto>.Success(MapPhoto(photo));
    }

    public async Task<ApiResponse<bool>> DeletePhoto(Guid gymId, Guid photoId, CancellationToken ct)
    {
        // Also matched on gymId, so a photo id belonging to another gym returns 404.
        var photo = await _db.GymPhotos.FirstOrDefaultAsync(p => p.Id == photoId && p.GymId == gymId && !p.IsDeleted, ct);
        if (photo == null) return ApiResponse<bool>.Fail("Photo not found", 404);
        _db.GymPhotos.Remove(photo);
        await _db.SaveChangesAsync(ct);
        await _audit.Log("gym.photo.delete", "gym_photo", photoId, new { photo.Url }, null, gymId);
        return ApiResponse<bool>.Success(true);
    }

    public async Task<ApiResponse<List<GymHoursWriteDto>>> ReplaceHours(Guid gymId, List<GymHoursWriteDto> hours, CancellationToken ct)
    {
        if (!await GymExists(gymId, ct)) return ApiResponse<List<GymHoursWriteDto>>.Fail("Gym not found", 404);
        // Repeated days fail: two entries for DayOfWeek 1 give 2 items but 1 distinct day.
        if (hours.Select(h => h.DayOfWeek).Distinct().Count() != hours.Count)
            return ApiResponse<List<GymHoursWriteDto>>.Fail("Each day of the week may appear once");
        // Open days need both times parsing exactly as HH:mm in the invariant culture, e.g.
        // "06:00" and "22:30" pass while "6 PM" fails; closed days skip the check.
        static bool IsTime(string? s) => TimeOnly.TryParseExact(s, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        var bad = hours.FirstOrDefault(h => !h.IsClosed && !(IsTime(h.OpenLocal) && IsTime(h.CloseLocal)));
        if (bad != null)
            return ApiResponse<List<GymHoursWriteDto>>.Fail($"Day {bad.DayOfWeek}: an open day needs OpenLocal and CloseLocal as HH:mm");

        // One row per day (unique): update the days kept, add the new ones, remove the rest.
        var rows = await _db.GymWeeklyHours.Where(h => h.GymId == gymId).ToListAsync(ct);
        // Days missing from the new list are removed, so an empty list clears the whole week.
        _db.GymWeeklyHours.RemoveRange(rows.Where(r => hours.All(h => h.DayOfWeek != r.DayOfWeek)));
        foreach (var h in hours)
        {
            // rows includes deleted entries, so a day that returns reuses its old row and is
            // revived below instead of being added twice.
            var row = rows.FirstOrDefault(r => r.DayOfWeek == h.DayOfWeek);
            if (row == null) _db.GymWeeklyHours.Add(row = new GymWeeklyHours { GymId = gymId, DayOfWeek = h.DayOfWeek });
            else row.UpdatedAt = DateTime.UtcNow;
            row.IsClosed = h.IsClosed;
            // Closed days store null times whatever was sent.
            row.OpenLocal = h.IsClosed ? null : h.OpenLocal;
            row.CloseLocal = h.IsClosed ? null : h.CloseLocal;
            row.IsDeleted = false;
            row.DeletedAt = null;
        }
        await _db.SaveChangesAsync(ct);
        await _audit.Log("gym.hours.replace", "gym", gymId, null, hours, gymId);
        return ApiResponse<List<GymHoursWriteDto>>.Success(await HoursOf(gymId, ct));
    }
}
