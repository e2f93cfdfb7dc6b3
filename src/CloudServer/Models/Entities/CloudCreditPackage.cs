/*
 * Describes a purchasable credit package with paired Ar and En names, base and bonus credits kept
 * apart, a decimal price and catalogue flags. A new package is active and not featured, and
 * SortOrder sets its place.
 */
using CloudServer.Models.Common;

namespace CloudServer.Models.Entities;

/// <summary>A credit package members can buy (CreditPackages catalogue).</summary>
public class CloudCreditPackage : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string? DescriptionAr { get; set; }
    public string? DescriptionEn { get; set; }
    public long Credits { get; set; }
    public long BonusCredits { get; set; }
    public decimal PriceIqd { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsFeatured { get; set; }
    public int SortOrder { get; set; }
}
