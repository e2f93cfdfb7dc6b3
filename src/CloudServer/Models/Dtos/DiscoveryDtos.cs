using System.ComponentModel.DataAnnotations;
using CloudServer.Models.Entities;

namespace CloudServer.Models.Dtos;

/// <summary>A gym's public discovery profile as its owner writes it (the whole profile each time).</summary>
public class GymOwnerProfileWriteDto
{
    [Range(-90, 90)] public double? Latitude { get; set; }
    [Range(-180, 180)] public double? Longitude { get; set; }
    [MaxLength(512)] public string? AddressLine { get; set; }
    public GymGenderPolicy GenderPolicy { get; set; }
    /// <summary>Comma-separated, e.g. "crossfit,yoga".</summary>
    [MaxLength(256)] public string? Categories { get; set; }
    [MaxLength(1024), Url] public string? CoverPhotoUrl { get; set; }
    public string? ShortDescriptionAr { get; set; }
    public string? ShortDescriptionEn { get; set; }
}

/// <summary>The profile as the super admin writes it: the owner's fields and whether the gym is listed.</summary>
public class GymProfileWriteDto : GymOwnerProfileWriteDto
{
    public bool IsPubliclyListed { get; set; } = true;
}

public class GymPhotoWriteDto
{
    [Required, MaxLength(1024), Url] public string Url { get; set; } = string.Empty;
    public string? CaptionAr { get; set; }
    public string? CaptionEn { get; set; }
    /// <summary>Position among the gym's photos; null puts it last.</summary>
    public int? SortOrder { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>One day of the weekly hours (0 = Sunday .. 6), times "HH:mm" local; written and read in this shape.</summary>
public class GymHoursWriteDto
{
    [Range(0, 6)] public int DayOfWeek { get; set; }
    public string? OpenLocal { get; set; }
    public string? CloseLocal { get; set; }
    public bool IsClosed { get; set; }
}

public class GymPhotoDto : GymPhotoWriteDto
{
    public Guid Id { get; set; }
}

/// <summary>A gym in the discovery list.</summary>
public class GymDiscoveryCardDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? AddressLine { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? DistanceKm { get; set; }
    public GymGenderPolicy GenderPolicy { get; set; }
    public GymType GymType { get; set; }
    public string? Categories { get; set; }
    public string? CoverPhotoUrl { get; set; }
    public string? ShortDescriptionAr { get; set; }
    public string? ShortDescriptionEn { get; set; }
    public bool IsPubliclyListed { get; set; }
    public int ReviewCount { get; set; }
}

/// <summary>A gym's whole profile: the card, its photos and weekly hours.</summary>
public class GymProfileDto : GymDiscoveryCardDto
{
    public List<GymPhotoDto> Photos { get; set; } = new();
    public List<GymHoursWriteDto> Hours { get; set; } = new();
}

/// <summary>People in the gym now: check-ins less check-outs over the last hours, against its peak threshold.</summary>
public class GymOccupancyDto
{
    public Guid GymId { get; set; }
    public int CurrentCount { get; set; }
    public int WindowHours { get; set; }
    public int? Threshold { get; set; }
    public bool IsPeak { get; set; }
    public DateTime At { get; set; }
}

public class GymReviewDto
{
    public Guid Id { get; set; }
    public string? AuthorName { get; set; }
    public string? AuthorImageUrl { get; set; }
    public string? Comment { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A member's review of a gym they visited; writing again replaces their review.</summary>
public class GymReviewWriteDto
{
    [Required, MaxLength(1000)] public string Comment { get; set; } = string.Empty;
}
