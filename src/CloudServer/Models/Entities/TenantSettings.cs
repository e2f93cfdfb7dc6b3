/*
 * Holds a gym's branding (logo, colors, name override), contact details, open hours, a timezone
 * string and a CashControlEnabled switch that is false by default.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>Per-gym branding and operational settings.</summary>
public class TenantSettings : BaseEntity
{
    public Guid GymId { get; set; }
    public string? LogoUrl { get; set; }
    public string? PrimaryColor { get; set; }
    public string? AccentColor { get; set; }
    public string? NameOverride { get; set; }
    public string? AddressLine { get; set; }
    public string? PhoneNumber { get; set; }
    public string? WhatsApp { get; set; }
    public string? OpenHours { get; set; }
    public string? Timezone { get; set; }
    public bool CashControlEnabled { get; set; }
}
