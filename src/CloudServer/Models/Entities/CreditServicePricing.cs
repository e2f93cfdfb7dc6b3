/*
 * Links a per-session credit cost to one gym and one service code. Either nullable date may be
 * left empty, which leaves that side of the validity window open.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Credits a gym charges for an add-on service, optionally time-boxed.</summary>
public class CreditServicePricing : BaseEntity
{
    public Guid GymId { get; set; }
    public Gym Gym { get; set; } = null!;
    public string ServiceCode { get; set; } = string.Empty;
    public string? NameAr { get; set; }
    public string? NameEn { get; set; }
    public long CreditsPerSession { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
}
