/*
 * Most records in this namespace point back to this row through a GymId. It holds the gym's
 * identity, contact, public-listing and plan data. Navigation collections start as empty lists, so
 * children can be added without a null check. ActivePlanId is nullable, so a gym may have no plan
 * assigned.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A tenant gym registered on the cloud platform.</summary>
public class Gym : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string? GymCode { get; set; }
    public string? OwnerName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public string? AddressLine { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Starts true, so a newly created gym is active unless this is changed.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public GymType GymType { get; set; }
    /// <summary>
    /// Defaults to the string admin when no other registration source is given.
    /// </summary>
    public string RegistrationSource { get; set; } = "admin";

    public Guid? ActivePlanId { get; set; }
    public SubscriptionPlan? ActivePlan { get; set; }

    // Discovery profile.
    public double? Latitude { get; set; }
    /// <summary>
    /// Latitude and Longitude are separately nullable, so a gym may have no coordinates or only
    /// half of a pair.
    /// </summary>
    public double? Longitude { get; set; }
    public GymGenderPolicy GenderPolicy { get; set; }
    public string? Categories { get; set; }
    public string? CoverPhotoUrl { get; set; }
    public string? ShortDescriptionAr { get; set; }
    public string? ShortDescriptionEn { get; set; }
    /// <summary>
    /// Starts true, so a new gym appears in listings unless this flag is turned off.
    /// </summary>
    public bool IsPubliclyListed { get; set; } = true;

    public ICollection<GymBranch> Branches { get; set; } = new List<GymBranch>();
    public ICollection<GymPhoto> Photos { get; set; } = new List<GymPhoto>();
    public ICollection<GymWeeklyHours> Hours { get; set; } = new List<GymWeeklyHours>();
    public ICollection<GymReview> Reviews { get; set; } = new List<GymReview>();
    public ICollection<Subscription> Subscriptions { get; set; } = new List<Subscription>();
    public ICollection<SyncBatch> SyncBatches { get; set; } = new List<SyncBatch>();
    public ICollection<CloudMember> Members { get; set; } = new List<CloudMember>();
    public ICollection<TenantGymMember> GymMembers { get; set; } = new List<TenantGymMember>();
    public ICollection<TenantCommissionPolicy> CommissionPolicies { get; set; } = new List<TenantCommissionPolicy>();
}
